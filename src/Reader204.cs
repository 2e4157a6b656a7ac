using System;
using System.Runtime.InteropServices;
using CardReader_Interface;

namespace CardReader
{
    #region Class Reader204 - Implementation of ICardReader

    /// <summary>
    /// Entry point that the host calls, with the event handler passed as a native function pointer.
    /// PortNumber is not used, because the port is found by VID/PID.
    /// </summary>
    public class Reader204 : ICardReader
    {
        private NfcUidReader reader = null;

        public virtual void Init(string PortNumber, IntPtr CardReaderEventHandler)
        {
            reader = new NfcUidReader();
            // The function pointer must stay valid for as long as the polling thread can raise
            // events.
            reader.TagPresentChangedHandler += (CardReaderEvent)Marshal.GetDelegateForFunctionPointer(CardReaderEventHandler, typeof(CardReaderEvent));
            reader.StartReading();
        }

        /// <summary>
        /// Left empty on purpose: this reader has no LEDs that are driven from here.
        /// </summary>
        public void SetLeds(ulong Color,
                     ulong BlinkingLedOn,
                     ulong BlinkingLedOff)
        {
        }
    }
    #endregion
}
