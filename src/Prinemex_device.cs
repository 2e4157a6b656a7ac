using System;

using System.IO.Ports;
using System.Threading;

namespace CardReader
{
    public class PRINEMEX_Device
    {
        /// <summary>
        /// These values are the speed codes sent in the set-speed command, not baud rates.
        /// </summary>
        public enum NFC_BAUDRATE : byte
        {
            BAUDRATE_115200 = 0,
            BAUDRATE__57600 = 1,
            BAUDRATE__38400 = 2,
            BAUDRATE__19200 = 3,
            BAUDRATE___9600 = 4
        }

        /// <summary>
        /// Parses a hex string and ignores the separators '-', ' ' and ':'. For example, "A0-B1"
        /// gives { 0xA0, 0xB1 }. An odd final character is dropped.
        /// </summary>
        internal byte[] KEY(string hex)
        {
            hex = hex.Replace("-", "");
            hex = hex.Replace(" ", "");
            hex = hex.Replace(":", "");
            int n = hex.Length / 2;

            byte[] key = new byte[n];

            for (int i = 0; i < n; i++)
            {
                key[i] = byte.Parse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            }

            return key;
        }

        /// <summary>
        /// Used only for debug output, to look up a NAK code by its leading "0xNN" prefix.
        /// </summary>
        private string errorDescription = @"
0xF1 LRC error
0xF2 NO THIS CMD
0xF3 SET_ERROR
0xF4 PARA_ERROR
0xB1 NO_CARD
0xB2 ANTICOLL_ERROR
0xB3 SELECT_ERROR
0xB4 HALT_ERROR
0xB6 AUTH_ERROR
0xB7 READ_ERROR
0xB8 WRITE_ERROR
0xB9 VALUEOPER_ERROR
0xBA VALUEBAK_ERROR
0xBC RATS_ERROR
0xBE TPCL_ERROR
0xD1 POWERUP_ERROR
0xD2 POWEROFF_ERROR
0xD3 APDU_ERROR
0xD4 PTS_ERROR
0xD5 NO_SLOT
0xD6 CHACK_ERROR

0x10 TIMEOUT_RECEIVE No input data is received within given time, time defined
0x11 LRC_ERR Verification of input Package checksum is failed
0x12 RX_BUFFER_FULL Interface buffer is already full
0x30 WRITE_HARDWARE_PARAM_ FAIL Writing hardware parameter in IC’s EEPROM Fail
0x31 CHECKSUM_HARDWARE_PARAM_FAIL Checksum hardware parameter failed
0x32 HARDWARE_PARAM Communication Protocol Err

0x20 UNKNOWN_CMD_TYPE Input command category is undefined
0x21 UNKNOWN_CMD Input command is undefined
0x22 PARAMETER_NOT_CORRECT Parameter is incomplete or invalid

0xA0 A_HALT_ERR Error if there is a response after sending Halt command
0xA1 AUTHENT_ERR Error if Crytol bit in Control register(Reg 0x09)is not set after preforming AUTHENT command
0xA2 NOT_AUTHENT Error from Operating MIFARE command, i.e. Increment when cryptol bit is not set
0xA3 MIFARE_ERR NACK (0x04 or 0x05) from MIFARE card is received

0xE0 NO_RESPONSE No card response within given time indicating by timeout from ASIC Timer
0xE1 FRAMING_ERR Format of receive frame errors indicating by FramingErr bit in SIC9xx’s ErrorFlag register (Reg 0x0A)
0XE2 COLLISION_ERR Bit collision is detected indicating by CollErr bit in IC’s ErrorFlag register (Reg 0x0A)
0xE3 PARITY_ERR Parity Bit Check is invalid indicating by ParityErr bit in IC’s ErrorFlag register (Reg 0x0A)
0xE4 CRC_ERR CRC Check is invalid indicating by CRCErr bit in IC’s ErrorFlag register (Reg 0x0A)
0xE5 INVALID_RESP Response is invalid or unexpected from operation protocol
0xE6 SUBC_DET_ERR Subcarrier from card is detected indicating by SubC_Det bit in IC’s Status register (Reg 0x05); but cannot recognized following standard(available only x410)
";
        private IPrinemexPort mPort;
        private ArraySegment<byte> mLastTagPresent;


        /// <summary>
        /// A default ArraySegment has Count 0, so GetUID rejects it and TagUIDstring returns an
        /// empty string.
        /// </summary>
        private ArraySegment<byte> NoTagPresent = new ArraySegment<byte>();

        internal PRINEMEX_Device(IPrinemexPort prinemexPort)
        {
            mPort = prinemexPort;
        }

        private static ArraySegment<byte> Build(int Cmd, byte[] Data)
        {
            return Build(Cmd, Data, 0, (Data == null) ? 0 : Data.Length);
        }
        /// <summary>
        /// Frame layout: 0x50, length high byte, length low byte, command, data, then an XOR of all
        /// preceding bytes. For example, command 0x01 with data {0x00} gives 50 00 01 01 00 50.
        /// </summary>
        private static ArraySegment<byte> Build(int Cmd, byte[] Data, int Offset, int Count)
        {
            byte[] Buffer = new byte[5 + Count];

            Buffer[0] = 0x50;
            Buffer[1] = (byte)(Count / 256 % 256);
            Buffer[2] = (byte)(Count % 256);
            Buffer[3] = (byte)Cmd;
            if (Count > 0)
            {
                System.Buffer.BlockCopy(Data, Offset, Buffer, 4, Count);
            }

            byte lrc = 0;
            for (int i = 0; i < Buffer.Length - 1; i++)
            {
                lrc ^= Buffer[i];
            }
            Buffer[Buffer.Length - 1] = lrc;

            return new ArraySegment<byte>(Buffer);
        }

        public bool Request(byte Command, params byte[] Data)
        {
            ArraySegment<byte> resp;
            return this.Request(out resp, Command, Data);
        }

        /// <summary>
        /// Returns true only for an ACK frame that echoes the command. A timeout, a NAK, a
        /// mismatched command or any other leading byte gives false.
        /// </summary>
        public bool Request(out ArraySegment<byte> resp, byte Command, params byte[] Data)
        {
            bool debug = false;
            // Costruisce 
            ArraySegment<byte> send = Build(Command, Data);
            if (debug)
            {
                string debugstr = BitConverter.ToString(send.Array, send.Offset, send.Count);
                debugstr = debugstr.Replace("-", " ");
                Console.WriteLine("> " + debugstr);
            }
            mPort.Write(send.Array, send.Offset, send.Count);

            ArraySegment<byte> buffer = new ArraySegment<byte>(new byte[1024]);
            int count = mPort.Read(buffer.Array, buffer.Offset, buffer.Count);
            resp = new ArraySegment<byte>(buffer.Array, buffer.Offset, count);

            if (resp.Count == 0)
            {
                if (debug)
                    Console.WriteLine("RESPONSE: TIMEOUT");
                return false;
            }
            else if (debug)
            {
                string debugstr = BitConverter.ToString(resp.Array, resp.Offset, resp.Count);
                debugstr = debugstr.Replace("-", " ");
                Console.WriteLine("< " + debugstr);
            }

            switch (resp.Array[resp.Offset])
            {
                case 0x50:  // ACK
                    if (debug)
                        Console.WriteLine("ACK");
                    // Index 3 is read without checking the length, so a short reply would throw an
                    // exception that the caller has to handle.
                    if (resp.Array[resp.Offset + 3] == Command)
                    {
                        return true;
                    }
                    if (debug)
                        Console.WriteLine("CMD Mismatch");
                    return false;

                case 0xF0:  // NAK
                    if (debug)
                    {
                        int errorCode = resp.Array[resp.Offset + 4];
                        string hexCode = "0x" + errorCode.ToString("X2");
                        Console.Write("NAK (" + hexCode + ")");

                        string[] lines = this.errorDescription.Split(new string[] { System.Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < lines.Length; i++)
                        {
                            if (lines[i].StartsWith(hexCode))
                            {
                                Console.Write(" => ");
                                Console.Write(lines[i]);
                                break;
                            }
                        }
                        Console.WriteLine();
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Tries each host speed from highest to lowest, asking the reader to switch to 115200 each
        /// time. The first ACK means the reader now runs at 115200, which is the speed InnerLoop
        /// opens at.
        /// </summary>
        public static bool TestSpeed(string portName)
        {
            PRINEMEX_Port port = null;
            PRINEMEX_Device device = null;
            try
            {

                port = new PRINEMEX_Port(portName);
                device = new PRINEMEX_Device(port);

                port.SetSpeed(115200);
                if (device.SetSpeed(PRINEMEX_Device.NFC_BAUDRATE.BAUDRATE_115200))
                    return true;
                port.SetSpeed(57600);
                if (device.SetSpeed(PRINEMEX_Device.NFC_BAUDRATE.BAUDRATE_115200))
                    return true;
                port.SetSpeed(38400);
                if (device.SetSpeed(PRINEMEX_Device.NFC_BAUDRATE.BAUDRATE_115200))
                    return true;
                port.SetSpeed(19200);
                if (device.SetSpeed(PRINEMEX_Device.NFC_BAUDRATE.BAUDRATE_115200))
                    return true;
                port.SetSpeed(9600);
                if (device.SetSpeed(PRINEMEX_Device.NFC_BAUDRATE.BAUDRATE_115200))
                    return true;
            }
            catch
            {
            }
            finally
            {
                // The port is always closed here, so InnerLoop can open it again.
                device = null;
                if (port != null)
                {
                    port.Close();
                    port = null;
                }
            }
            return false;
        }

        public bool SetSpeed(NFC_BAUDRATE portSpeed)
        {
            byte Command = 0x01;
            byte[] Data = new byte[] { (byte)portSpeed };

            return this.Request(Command, Data);
        }



        /// <summary>
        /// Data layout: the key-type command (0x60 for key A, 0x61 for key B), the block number, 4
        /// UID bytes, then 6 key bytes. The last two of the 12 bytes stay zero.
        /// </summary>
        public bool Authenticate(byte[] msbUID, int blockNumber, char keyType, byte[] key)
        {
            byte[] Data = new byte[12];
            int ix = 0;
            Data[ix++] = (byte)(0x60 + (keyType - 'A'));
            Data[ix++] = (byte)blockNumber;

            // Add UID
            for (int i = 0; i < 4; i++)
                Data[ix++] = msbUID[i];

            // Add KEY
            for (int i = 0; i < 6; i++)
                Data[ix++] = key[i];


            return this.Request(0x16, Data);
        }

        public bool ReadBlock(int blockNumber, byte[] blockData)
        {
            return this.ReadBlock(blockNumber, blockData, 0);
        }

        public bool ReadBlock(int blockNumber, byte[] blockData, int offset)
        {
            byte Command = 0x17;
            ArraySegment<byte> resp;
            byte[] Params = new byte[1];
            Params[0] = (byte)blockNumber;    // blocco da leggere

            if (this.Request(out resp, Command, Params))
            {
                int realLength = resp.Array[resp.Offset + 1] * 256 + resp.Array[resp.Offset + 2];      // Lunghezza risposta
                // A reply with fewer than 16 data bytes is a failed read; 16 bytes are copied
                // starting at payload offset 4.
                realLength = Math.Min(16, realLength);
                if (realLength == 16)
                {
                    System.Buffer.BlockCopy(resp.Array, resp.Offset + 4, blockData, offset, realLength);
                    return true;
                }
            }
            return false;
        }

        public bool WriteBlock(byte blockNumber, byte[] blockData)
        {
            return this.WriteBlock(blockNumber, blockData, 0);
        }
        
        public bool WriteBlock(byte blockNumber, byte[] blockData, int offset)
        {
            ArraySegment<byte> resp;
            byte[] writeData = new byte[17];
            writeData[0] = blockNumber;
            // blockData must hold at least offset + 16 bytes.
            System.Buffer.BlockCopy(blockData, offset, writeData, 1, 16);

            if (this.Request(out resp, 0x18, writeData))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Expected reply layout: ATQA little-endian at offsets 4–5, SAK at offset 6, UID length at
        /// offset 7 and the UID from offset 8. The length byte is not checked against Count.
        /// </summary>
        protected internal bool GetUID(ArraySegment<byte> response, out byte[] UID, out ushort ATQA, out byte SAK)
        {
            if (response.Count < 8)
            {
                UID = null;
                ATQA = 0;
                SAK = 0;
                return false;
            }

            byte[] buffer = response.Array;
            int index = response.Offset;

            ATQA = (ushort)(buffer[index + 5] * 256 + buffer[index + 4]);
            SAK = buffer[index + 6];

            int len = buffer[index + 7];
            UID = new byte[len];

            System.Buffer.BlockCopy(buffer, index + 8, UID, 0, len);

            return true;
        }

        public bool GetUID(out byte[] uid, out ushort atqa, out byte sak)
        {
            return this.GetUID(mLastTagPresent, out uid, out atqa, out sak);
        }

        /// <summary>
        /// Returns the UID from the most recent IsTagPresent poll as uppercase hex with no
        /// separators, or an empty string when no tag was present.
        /// </summary>
        public string TagUIDstring
        {
            get
            {
                byte[] uid;
                ushort atqa;
                byte sak;
                if (!this.GetUID(mLastTagPresent, out uid, out atqa, out sak))
                {
                    return string.Empty;
                }
                else
                {
                    string val = BitConverter.ToString(uid);
                    return val.Replace("-", "");
                }
            }
        }

        /// <summary>
        /// Sends two 0xC5 requests and only the first three UID bytes. It stops at the first
        /// request that fails.
        /// </summary>
        public bool SetUID(byte[] uid)
        {
            byte Command = 0xC5;
            ArraySegment<byte> resp;
            byte[] Params = new byte[4];
            Params[1] = 0x51;
            Params[3] = 0x02;
            if (!this.Request(out resp, Command, Params))
            {
                return false;
            }

            Params = new byte[5];
            Params[1] = 0x79;
            Params[2] = uid[0];
            Params[3] = uid[1];
            Params[4] = uid[2];
            if (!this.Request(out resp, Command, Params))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A failed request counts as "no tag" and clears the cached reply that TagUIDstring reads.
        /// </summary>
        public bool IsTagPresent()
        {
            byte Command = 0x22;
            ArraySegment<byte> resp;
            byte[] Params = new byte[2];
            Params[0] = 0x10;
            Params[1] = 0x26;     // 2 Byte ATQA
            if (!this.Request(out resp, Command, Params))
            {
                mLastTagPresent = NoTagPresent;
                return false;
            }
            mLastTagPresent = resp;
            return true;
        }

        public void Beep()
        {
            byte[] Data = new byte[2];
            Data[0] = 0x02;
            Data[1] = 0x10;
            this.Request(0x02, Data);

            Data[1] = 0x10;
            this.Request(0x03, Data);

            Data[1] = 0x10;
            this.Request(0x02, Data);
        }
    }
}
