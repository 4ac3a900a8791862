/*
 * Forwards each trace Write or WriteLine call to subscribers as an event carrying the message, the
 * local time it arrived, and whether it ends a line; nothing is stored or printed here.
 */
using System;
using System.Diagnostics;

namespace TORRELIO.Common
{
    public class TimeStampTraceMessageEventArgs : EventArgs
    {
        public DateTime TimeStamp { get; private set; }
        public String Message { get; private set; }
        public Boolean TerminatesLine { get; private set; }


        public TimeStampTraceMessageEventArgs(String message, Boolean terminatesLine)
        {
            // Local time, taken when the listener builds the args, which is when the trace call
            // arrives.
            TimeStamp = DateTime.Now;
            Message = message;
            TerminatesLine = terminatesLine;
        }
    }


    public class TimeStampEventRaisingTraceListener : TraceListener
    {
        public event EventHandler<TimeStampTraceMessageEventArgs>? TraceMessageReceived;

        public void OnTraceMessageReceived(TimeStampTraceMessageEventArgs e)
        {
            // With no subscribers the message is dropped.
            TraceMessageReceived?.Invoke(this, e);
        }

        public override void Write(string? message)
        {
            // False tells subscribers more text may follow on the same line.
            OnTraceMessageReceived(new TimeStampTraceMessageEventArgs(message, false));
        }

        public override void WriteLine(string? message)
        {
            OnTraceMessageReceived(new TimeStampTraceMessageEventArgs(message, true));
        }
    }
}
