// Stand-in for the host program's contract assembly CardReader_Interface, which the program that
// loads the plug-in hands in. It holds only what the plug-in uses.
using System;

namespace CardReader_Interface
{
    /// <summary>
    /// Events that a card reader reports to the host.
    /// </summary>
    public enum TYPE_CARD_EVENT
    {
        EVENT_CARD_READER_CONNECTED,
        EVENT_CARD_READER_DISCONNECTED,
        EVENT_READER_COMMAND_OK,
        EVENT_NFC_CARD_INSERTED,
        EVENT_NFC_CARD_PRESENT,
        EVENT_NFC_CARD_REMOVED
    }

    /// <summary>
    /// The host's event handler, handed to the plug-in as a native function pointer.
    /// </summary>
    public delegate void CardReaderEvent(TYPE_CARD_EVENT eventCode, string UID, string dummy);

    /// <summary>
    /// What the host calls on a card-reader plug-in.
    /// </summary>
    public interface ICardReader
    {
        void Init(string PortNumber, IntPtr CardReaderEventHandler);

        void SetLeds(ulong Color, ulong BlinkingLedOn, ulong BlinkingLedOff);
    }
}
