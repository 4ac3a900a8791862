#nullable disable
using System;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using TORRELIO.Abcc.Host.bridge;

using TORRELIO.AnybusNetBridge.Communication;

namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// Represents a builder for the AnybusNetBridge.
    /// </summary>
    public class BridgeBuilder : BridgeBuilderBase
    {
        #region Private Members
        private readonly List<Tuple<string, SendMessageCollection, ReceiveMessageCollection>> listOfChannelMessages = new List<Tuple<string, SendMessageCollection, ReceiveMessageCollection>>();
        #endregion


        #region Internal Properties
        internal IEnumerable<Tuple<string, SendMessageCollection, ReceiveMessageCollection>> ChannelMessages => listOfChannelMessages.AsEnumerable();
        #endregion


        #region Public Properties
        /// <summary>
        /// Gets or sets the network message acknowledgment timeout.
        /// </summary>
        public int NetworkMessageAcknowledgmentTimeout { get; set; } = AbccBridgeBuilder.DefaultNetworkMessageAcknowledgmentTimeout;

        /// <summary>
        /// Gets or sets the alive counter update timeout.
        /// </summary>
        public int AliveCounterUpdateTimeout { get; set; } = AbccBridgeBuilder.DefaultAliveUpdateTimeout;
        #endregion


        #region Initializing
        /// <summary>
        /// Instantiates a new instance of the <see cref="BridgeBuilder"/> class.
        /// </summary>
        /// <param name="bridgeAddress">The bridge ip address.</param>
        public BridgeBuilder(IPAddress bridgeAddress) : base(bridgeAddress)
        { }
        #endregion


        #region Public Methods
        /// <summary>
        /// Adds a new messsage channel.
        /// </summary>
        /// <param name="name">The channel name.</param>
        /// <param name="sendMessages">The send messages.</param>
        /// <param name="receiveMessages">The receive messages.</param>
        public void AddMessageChannel(string name, SendMessageCollection sendMessages, ReceiveMessageCollection receiveMessages)
        {
            listOfChannelMessages.Add(Tuple.Create(name, sendMessages, receiveMessages));
        }

        /// <summary>
        /// Builds a new instance of the <see cref="Bridge"/> class.
        /// </summary>
        /// <returns>Returns the instance <see cref="Bridge"/> class.</returns>
        public IBridge ToBridge()
        {
            return new Bridge(this);
        }
        #endregion
    }
}
