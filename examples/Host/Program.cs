// Example host: the part of the host program that loads the plug-in, and no more.
using System;
using System.Runtime.InteropServices;
using CardReader;
using CardReader_Interface;

namespace Host
{
    public static class Program
    {
        /// <summary>
        /// Kept in a field so that the function pointer handed to the plug-in stays valid.
        /// </summary>
        private static readonly CardReaderEvent handler = OnCardReaderEvent;

        private static void OnCardReaderEvent(TYPE_CARD_EVENT eventCode, string UID, string dummy)
        {
            Console.WriteLine(eventCode + " " + UID);
        }

        /// <summary>
        /// Starts the reader as a host does; its polling thread keeps the program running.
        /// </summary>
        public static void Main()
        {
            ICardReader reader = new Reader204();
            reader.Init("COM1", Marshal.GetFunctionPointerForDelegate(handler));
        }
    }
}
