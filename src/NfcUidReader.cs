using System;
using System.Threading;
using CardReader_Interface;
using System.Diagnostics;

namespace CardReader
{
    /// <summary>
    /// Polls one card reader on a background thread and turns the per-cycle tag-present bit into
    /// connect, disconnect, insert, present and remove events for the host.
    /// </summary>
    public class NfcUidReader
    {
        protected PRINEMEX_Port port = null;
        protected PRINEMEX_Device device = null;

        public event CardReaderEvent TagPresentChangedHandler = null;

        /// <summary>
        /// Exceptions thrown by the host callback are swallowed so that they cannot stop the
        /// polling thread. The third argument is never forwarded, and string.Empty is always passed
        /// in its place.
        /// </summary>
        protected void RaiseEvent(TYPE_CARD_EVENT eventCode, string UID, string dummy)
        {
            if (TagPresentChangedHandler != null)
            {
                try
                {
                    TagPresentChangedHandler(eventCode, UID, string.Empty);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Tries two VID/PID pairs in a fixed order and returns the first active COM port found. It
        /// returns an empty string when neither pair matches.
        /// </summary>
        private string GetPortName()
        {
            string portName = string.Empty;

            // Prova a cercare la prima variante
            string VID = "1A86";
            string PID = "7523";
            portName = PortSeeker.GetUsbToSerialPortName(VID, PID, "COMx");         // Restituisce stringa vuota se non riesce a trovare la COM
            if (!String.IsNullOrEmpty(portName))
                return portName;

            // Prova a cercare la seconda variante
            VID = "10C4";
            PID = "EA60";
            portName = PortSeeker.GetUsbToSerialPortName(VID, PID, "COMx");         // Restituisce stringa vuota se non riesce a trovare la COM        
            if (!String.IsNullOrEmpty(portName))
                return portName;

            return string.Empty;
        }

        /// <summary>
        /// The thread is started as a foreground thread and MainLoop never returns, so this thread
        /// keeps the process alive until the process is killed.
        /// </summary>
        public void StartReading()
        {
            Thread tt = new Thread(new ThreadStart(MainLoop));
            tt.Start();
        }

        /// <summary>
        /// Outer retry loop. Each pass waits, looks for the port, checks the line speed and then
        /// runs InnerLoop until the port closes.
        /// </summary>
        private void MainLoop()
        {
            int waitTime = 1000;
            bool firstPass = true;

            while (true)
            {
                try
                {
                    // The first pass skips the disconnect event, so a disconnect is reported only
                    // after a previous attempt has ended.
                    if (firstPass)
                        firstPass = false;
                    else
                        RaiseEvent(TYPE_CARD_EVENT.EVENT_CARD_READER_DISCONNECTED, string.Empty, string.Empty);
                    // The first wait is 1 s, later waits are 5 s, and after an exception the wait
                    // is 10 s.
                    Thread.Sleep(waitTime);
                    waitTime = 5000;

                    string portName = GetPortName();
                    if (string.IsNullOrEmpty(portName))
                        continue;

                    // Only a port that answers the set-speed command is treated as a reader.
                    if (!PRINEMEX_Device.TestSpeed(portName))
                        continue;
                    RaiseEvent(TYPE_CARD_EVENT.EVENT_READER_COMMAND_OK, string.Empty, string.Empty);

                    RaiseEvent(TYPE_CARD_EVENT.EVENT_CARD_READER_CONNECTED, string.Empty, string.Empty);
                    InnerLoop(portName);        // Termina nel momento in cui la porta viene chiusa: si riprova tutto = MainLoop
                }
                catch
                {
                    waitTime = 10000;
                }
            }
        }

        /// <summary>
        /// Runs one session on an open port, polling the reader about every 100 ms. It returns when
        /// the port can no longer be opened or when any exception is thrown.
        /// </summary>
        private void InnerLoop(string portName)
        {
            try
            {
                port = new PRINEMEX_Port(portName);
                device = new PRINEMEX_Device(port);

                Stopwatch timer1 = Stopwatch.StartNew();
                Stopwatch timerCard = Stopwatch.StartNew();
                string binario = "";
                string uid = "";
                string lastUID = "";
                string lastCardDetected = "";

                while (port.IsOpen)
                {
                    // The stopwatch is restarted only after the wait, so each poll starts about
                    // 100 ms after the previous one, plus the time the request itself takes.
                    int loopTime = 100;
                    while (timer1.ElapsedMilliseconds < loopTime)
                        Thread.Sleep(20);
                    timer1.Stop();
                    timer1.Reset();
                    timer1.Start();

                    bool isPresent = device.IsTagPresent();
                    bool cardDetected = false;

                    // binario holds the last four presence bits, oldest first. For example, "0011"
                    // means absent, absent, present, present.
                    binario += (isPresent ? "1" : "0");
                    while (binario.Length > 4)
                        binario = binario.Substring(1);

                    if (isPresent)
                    {
                        uid = device.TagUIDstring;
                        // A different UID restarts the history at "0001". A new card therefore
                        // needs two more present polls before it reaches "0111".
                        if (lastUID != uid)
                        {
                            binario = "0001";
                        }
                        lastUID = uid;
                    }


                    if (isPresent)
                    {
                        // A card counts as inserted only after three or four consecutive present
                        // polls, which filters out brief reads.
                        if (binario == "1111" || binario == "0111")
                        {
                            uid = device.TagUIDstring;

                            // Un attimo di pausa imposto da specifiche per 5 secondi in caso di TAG intrusi.
                            cardDetected = true;
                            // The same UID is reported again only after 5 s have passed since its
                            // last report. A removal event resets this timer.
                            if (lastCardDetected == uid)
                            {
                                if (timerCard.IsRunning && timerCard.ElapsedMilliseconds < 5000)
                                {
                                    cardDetected = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        // On an absent poll, the three older bits decide whether a card has gone.
                        // "101" is taken as a removal, and so is any other run with a present bit
                        // once a card has been reported. A removal clears the history.
                        if (binario.Length == 4)
                        {
                            string val = binario.Substring(0, 3);
                            switch (val)
                            {
                                case "000": break;
                                case "001": break;
                                case "010": break;
                                case "011":
                                case "100":
                                case "110":
                                case "111":
                                    if (!string.IsNullOrEmpty(lastCardDetected))
                                        goto case "101";
                                    break;
                                case "101": 
                                    RaiseEvent(TYPE_CARD_EVENT.EVENT_NFC_CARD_REMOVED, string.Empty, string.Empty);
                                    timerCard.Stop();       // Azzera il timer di definizione tempo tra inserimenti di card.
                                    timerCard.Reset();
                                    lastCardDetected = string.Empty;
                                    // Five characters are trimmed back to the last four on the
                                    // next poll, which leaves "0000" plus the new bit.
                                    binario = "00000";
                                    break;
                                default: break;
                            }
                        }
                    }

                    // Controlla se c'é stato rilevamento di card VALIDA
                    if (cardDetected)
                    {
                        timerCard.Stop();
                        timerCard.Reset();
                        timerCard.Start();    // Passo tempi tra Card Inserite
                        RaiseEvent(TYPE_CARD_EVENT.EVENT_NFC_CARD_INSERTED, string.Empty, string.Empty);
                        RaiseEvent(TYPE_CARD_EVENT.EVENT_NFC_CARD_PRESENT, uid, string.Empty);
                        lastCardDetected = uid;
                        // Resetting the history means the next report of the same card needs a
                        // fresh run of present polls.
                        binario = "00000";
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // The port is closed so that MainLoop's next TestSpeed and open can use it again.
                if (port != null)
                {
                    port.Close();
                    port = null;
                }
                if (device != null)
                {
                    device = null;
                }
            }
        }

    }
}
