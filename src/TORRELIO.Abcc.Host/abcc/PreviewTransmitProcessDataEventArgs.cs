/*
 * Event data with settable Cancel and ProcessData members, so handlers can replace the bytes.
 */
using System;
using System.Collections.Generic;

namespace TORRELIO.Abcc.Host.abcc
{
    public class PreviewTransmitProcessDataEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
        public IList<byte> ProcessData { get; set; }
    }
}
