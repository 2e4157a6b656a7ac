using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using CardReader;
using CardReader_Interface;
using Stubs;
using Xunit;

namespace CardReader.Tests
{
    /// <summary>
    /// The jobs run against the reader stand-in on a pty. These tests share one collection, so that
    /// they never run at once, and the run starts one Reader204 only: its thread never ends.
    /// </summary>
    [Collection("Reader on a pty")]
    public class ReaderDeviceTests
    {
        private static readonly BlockingCollection<Tuple<TYPE_CARD_EVENT, string, int>> events = new BlockingCollection<Tuple<TYPE_CARD_EVENT, string, int>>();
        /// <summary>
        /// The static field keeps the delegate reachable while the plug-in holds its native
        /// pointer.
        /// </summary>
        private static readonly CardReaderEvent handler = OnCardReaderEvent;
        private static ReaderDevice reader;

        /// <summary>
        /// Records each event with the number of presence polls the reader had answered by then.
        /// </summary>
        private static void OnCardReaderEvent(TYPE_CARD_EVENT eventCode, string UID, string dummy)
        {
            // The field is read once, so a null check and its use see the same reader.
            ReaderDevice current = reader;
            events.Add(Tuple.Create(eventCode, UID, current == null ? 0 : current.Polls));
        }

        private static Tuple<TYPE_CARD_EVENT, string, int> NextEvent(TYPE_CARD_EVENT expected)
        {
            Tuple<TYPE_CARD_EVENT, string, int> next;
            Assert.True(events.TryTake(out next, 15000), "no event, expected " + expected);
            Assert.Equal(expected, next.Item1);
            return next;
        }

        private static void SetCardAfterPoll(int poll, string hexUid)
        {
            // The card changes after poll polls have been answered, so the change is meant to show
            // from poll number poll+1 on.
            while (reader.Polls < poll)
                Thread.Sleep(1);
            reader.SetCard(hexUid);
        }

        [Fact]
        public void InitFindsTheReaderAndReportsTheCardToTheHostCallback()
        {
            // Registry reads this variable on every lookup. A fresh folder keeps keys left by
            // other runs out of the port search.
            Environment.SetEnvironmentVariable("CARDREADER_REGISTRY", Path.Combine(Path.GetTempPath(), "CardReader-test-" + Guid.NewGuid()));
            // This key points at a port with no reader behind it, and the first event is still
            // DISCONNECTED.
            ReaderDevice.WriteRegistryEntry("VID_1A86&PID_7523", "unplugged", "COM9");
            ICardReader host = new Reader204();
            host.Init("COM1", Marshal.GetFunctionPointerForDelegate(handler));
            NextEvent(TYPE_CARD_EVENT.EVENT_CARD_READER_DISCONNECTED);

            // The reader is plugged in after Init. The plug-in's thread finds the new key, then
            // reports COMMAND_OK and CONNECTED.
            using (reader = new ReaderDevice("VID_10C4&PID_EA60"))
            {
                NextEvent(TYPE_CARD_EVENT.EVENT_READER_COMMAND_OK);
                NextEvent(TYPE_CARD_EVENT.EVENT_CARD_READER_CONNECTED);

                int pollsBefore;
                // Holding the reader's lock makes placing the card and counting polls one step, so
                // no poll can fall between them.
                lock (reader)
                {
                    reader.SetCard("04A1B2C3");
                    pollsBefore = reader.Polls;
                }
                NextEvent(TYPE_CARD_EVENT.EVENT_NFC_CARD_INSERTED);
                Tuple<TYPE_CARD_EVENT, string, int> present = NextEvent(TYPE_CARD_EVENT.EVENT_NFC_CARD_PRESENT);
                Assert.Equal("04A1B2C3", present.Item2);
                // PRESENT comes on the third poll that sees the card: with pollsBefore 10, on poll
                // 13.
                Assert.Equal(pollsBefore + 3, present.Item3);

                // The next four polls read present, absent, present, absent.
                SetCardAfterPoll(present.Item3 + 1, null);
                SetCardAfterPoll(present.Item3 + 2, "04A1B2C3");
                SetCardAfterPoll(present.Item3 + 3, null);
                int removed = NextEvent(TYPE_CARD_EVENT.EVENT_NFC_CARD_REMOVED).Item3;

                // A card read for one poll only is not reported; one held for four polls is
                // reported, and taking it away is a removal.
                SetCardAfterPoll(removed, "04A1B2C3");
                SetCardAfterPoll(removed + 1, null);
                SetCardAfterPoll(removed + 4, "04A1B2C3");
                Assert.Equal(removed + 7, NextEvent(TYPE_CARD_EVENT.EVENT_NFC_CARD_INSERTED).Item3);
                NextEvent(TYPE_CARD_EVENT.EVENT_NFC_CARD_PRESENT);
                // The card is gone from poll removed+12, and the removal is reported on that first
                // absent poll.
                SetCardAfterPoll(removed + 11, null);
                Assert.Equal(removed + 12, NextEvent(TYPE_CARD_EVENT.EVENT_NFC_CARD_REMOVED).Item3);
            }
        }

        [Fact]
        public void CardCommandsRunAgainstTheReader()
        {
            // With no registry key, the Reader204 started by the other test passes this reader by,
            // while the commands here drive its port directly.
            using (ReaderDevice unlisted = new ReaderDevice(null))
            {
                unlisted.SetCard("11223344");
                PRINEMEX_Port port = new PRINEMEX_Port(unlisted.PortName);
                try
                {
                    PRINEMEX_Device device = new PRINEMEX_Device(port);
                    byte[] uid;
                    ushort atqa;
                    byte sak;
                    Assert.True(device.IsTagPresent());
                    Assert.True(device.GetUID(out uid, out atqa, out sak));
                    Assert.True(device.Authenticate(uid, 4, 'A', device.KEY("FF-FF-FF-FF-FF-FF")));
                    byte[] written = new byte[16];
                    new Random().NextBytes(written);
                    Assert.True(device.WriteBlock(4, written));
                    byte[] read = new byte[16];
                    Assert.True(device.ReadBlock(4, read));
                    Assert.Equal(written, read);

                    Assert.False(device.Authenticate(uid, 4, 'A', device.KEY("A0A1A2A3A4A5")));

                    Assert.True(device.SetUID(new byte[] { 0xAB, 0xCD, 0xEF }));
                    Assert.True(device.IsTagPresent());
                    // SetUID replaces only the first three bytes and the fourth stays 0x44, hence
                    // StartsWith.
                    Assert.StartsWith("ABCDEF", device.TagUIDstring);
                }
                finally
                {
                    // Closing in finally means a failed assert does not leave the port open when
                    // the reader is disposed.
                    port.Close();
                }
            }
        }
    }
}
