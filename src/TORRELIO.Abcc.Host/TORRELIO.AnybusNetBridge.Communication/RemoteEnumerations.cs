namespace TORRELIO.AnybusNetBridge.Communication
{
    using System;
    using System.ComponentModel;

    /// <summary>
    /// Defines the standard state values for an Anybus ABCC module.
    /// As specified in the Anybus NetBridge Protocol Specification (HM165 rev B).
    /// </summary>
    public enum AbccState : byte
    {
        /// <summary>
        /// Setup state.
        /// </summary>
        Setup = 0x00,

        /// <summary>
        /// Network Initialization state.
        /// </summary>
        NwInit = 0x01,

        /// <summary>
        /// Wait Process state.
        /// </summary>
        WaitProcess = 0x02,

        /// <summary>
        /// Idle state.
        /// </summary>
        Idle = 0x03,

        /// <summary>
        /// Process Active state.
        /// </summary>
        ProcessActive = 0x04,

        /// <summary>
        /// Error state.
        /// </summary>
        Error = 0x5,

        /// <summary>
        /// Exception.
        /// </summary>
        Exception = 0x7,
    }

    /// <summary>
    /// Defines the standard state values for an Anybus NetBridge.
    /// As specified in the Anybus NetBridge Protocol Specification (HM165 rev B).
    /// </summary>
    public enum BridgeState : byte
    {
        /// <summary>
        /// Anybus NetBridge is the initialized state.
        /// </summary>
        [Description("Setup")]
        Setup = 0x01,

        /// <summary>
        /// Anybus NetBridge is the communicating state.
        /// </summary>
        [Description("Running")]
        Running = 0x02,

        /// <summary>
        /// Anybus NetBridge is the error state.
        /// </summary>
        [Description("Error")]
        Error = 0x03,
    }

    /// <summary>
    /// Specifies which protocols are available to be used in the Anybus NetBridge IO Data channel.
    /// </summary>
    public enum IODataChannelTransferProtocol : byte
    {
        /// <summary>
        /// Use UDP in the Anybus NetBridge IO Data channel.
        /// </summary>
        Udp = 0x00,

        /// <summary>
        /// Use TCP in the Anybus NetBridge IO Data channel.
        /// </summary>
        Tcp = 0x01,
    }

    /// <summary>
    /// Defines the colors available for LED indicators.
    /// As specified in the Anybus NetBridge Protocol Specification (HM165 rev B).
    /// </summary>
    public enum LedColor : byte
    {
        /// <summary>
        /// LED is off.
        /// </summary>
        Off = 0x00,

        /// <summary>
        /// LED is is green.
        /// </summary>
        Green = 0x01,

        /// <summary>
        /// LED is is red.
        /// </summary>
        Red = 0x02,
    }

    /// <summary>
    /// Defines the blinking frequencies available for LED indicators.
    /// As specified in the Anybus NetBridge Protocol Specification (HM165 rev B).
    /// </summary>
    public enum LedFrequency : byte
    {
        /// <summary>
        /// Steadily lighted.
        /// </summary>
        Solid = 0x00,

        /// <summary>
        /// Blinking at 2Hz.
        /// </summary>
        Blinking = 0x01,

        /// <summary>
        /// Single flash.
        /// </summary>
        SingleFlash = 0x02,

        /// <summary>
        /// Double flash.
        /// </summary>
        DoubleFlash = 0x03,

        /// <summary>
        /// Triple flash.
        /// </summary>
        TripleFlash = 0x04,

        /// <summary>
        /// Blinking slowly.
        /// </summary>
        SlowBlinking = 0x05,

        /// <summary>
        /// Flickering.
        /// </summary>
        Flicker = 0x06,

        /// <summary>
        /// Not lighted.
        /// </summary>
        Off = 0x07,
    }
}
