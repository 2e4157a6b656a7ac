using System.IO.Ports;

namespace CardReader
{
    public interface IPrinemexPort
    {
        void Write(byte[] data, int offset, int count);
        int Read(byte[] data, int offset, int count);
    }

    public class PRINEMEX_Port : IPrinemexPort
    {
        private SerialPort port;

        /// <summary>
        /// Wraps a serial line for PRINEMEX_Device. Callers use IsOpen, which opens the port on
        /// first use.
        /// </summary>
        public PRINEMEX_Port(SerialPort serialPort)
        {
            port = serialPort;
        }
        public PRINEMEX_Port(string portName)
        {
            // 115200 8N1 matches the speed that TestSpeed asks the reader to switch to.
            port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
        }

        public void Close()
        {
            try
            {
                port.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The port is closed first because BaudRate is set while the port is closed. The next
        /// IsOpen check reopens it at the new speed.
        /// </summary>
        public void SetSpeed(int baudRate)
        {
            try
            {
                if (port.IsOpen)
                    port.Close();
            }
            catch
            {
            }
            port.BaudRate = baudRate;
        }

        /// <summary>
        /// This getter has a side effect: it opens the port when it is closed. It returns false on
        /// any failure, including when the device has been unplugged.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                try
                {
                    if (port == null)
                        return false;
                    if (port.IsOpen)
                        return true;

                    port.Open();
                    return port.IsOpen;
                }
                catch
                {
                }
                return false;
            }
        }

        public void Write(byte[] data, int offset, int count)
        {
            try
            {
                if (!IsOpen)
                    return;
                port.Write(data, offset, count);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads one frame. The length is taken from bytes 1 and 2, so a 3-byte payload gives 5 + 3
        /// = 8 bytes returned. On a timeout it returns whatever has been read so far, which is 0 if
        /// nothing arrived.
        /// </summary>
        public int Read(byte[] data, int offset, int count)
        {
            int totalRead = 0;
            int o = offset;
            try
            {
                if (IsOpen == true)
                {
                    // The 500 ms timeout applies to the first byte. After that the timeout drops
                    // to 50 ms, so the end of a truncated frame is detected quickly.
                    port.ReadTimeout = 500;   // delay tra un carattere ed il successivo: 500ms
                    while (count > 0)
                    {
                        int r = port.Read(data, o, count);
                        if (r > 0)
                        {
                            totalRead += r;
                            o += r;
                            count -= r;

                            // Abbiamo letto il messaggio e conosciamo la lunghezza
                            if (totalRead >= 5)
                            {
                                int messageLength = data[offset + 1] * 256 + data[offset + 2];
                                if (totalRead >= 5 + messageLength)
                                {
                                    return 5 + messageLength;
                                }
                            }
                            // Da quel momento fai al più presto
                            port.ReadTimeout = 50;
                        }
                    }
                }
            }
            catch
            {
            }
            return totalRead;
        }
    }
}
