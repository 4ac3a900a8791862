/*
 * Reports a heartbeat acknowledgment: when the heartbeat was sent and how much time elapsed.
 */
using System;

namespace TORRELIO.Abcc.Host.bridge
{
    public class HeartbeatAcknowledgedEventArgs : EventArgs
    {
        public DateTime SendTime { get; private set; }
        public TimeSpan ElapsedTime { get; private set; }

        /// <summary>
        /// Being internal, only this assembly creates instances.
        /// </summary>
        internal HeartbeatAcknowledgedEventArgs(DateTime sendTime, TimeSpan elapsedTime)
        {
            this.SendTime = sendTime;
            this.ElapsedTime = elapsedTime;
        }
    }
}
