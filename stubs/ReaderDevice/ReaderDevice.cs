// Stand-in for the NFC reader on its USB serial adapter, for Linux (run as root). It makes a pty,
// links its slave as a free /dev/ttyUSB<n>, writes the registry stand-in's key for the adapter and
// answers the reader's frames with a simulated 1K card on it. As a program it reads card lines
// from standard input.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// A reader plugged in from construction until Dispose. Its card has 64 blocks of 16 bytes, and
    /// each sector's trailer holds the factory keys A and B (FF FF FF FF FF FF).
    /// </summary>
    public sealed class ReaderDevice : IDisposable
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string linkPath);

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);

        [DllImport("libc")]
        private static extern int close(int fd);

        private const int O_RDWR_NOCTTY = 0x102;

        /// <summary>
        /// A sector trailer as a card leaves the factory: key A, access bits, key B.
        /// </summary>
        private static readonly byte[] FactoryTrailer = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x07, 0x80, 0x69, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        private readonly FileStream master;
        private readonly int slave;
        private readonly string registryFolder;
        private byte[] uid;
        private byte[][] blocks;
        private int polls;

        /// <summary>
        /// Plugs the reader in. vidPid names its registry key, such as VID_1A86&amp;PID_7523; with
        /// null it gets no registry key, so that the plug-in's port search passes it by.
        /// </summary>
        public ReaderDevice(string vidPid)
        {
            master = new FileStream("/dev/ptmx", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            int fd = (int)master.SafeFileHandle.DangerousGetHandle();
            if (grantpt(fd) != 0 || unlockpt(fd) != 0)
                throw new IOException("pty: error " + Marshal.GetLastWin32Error());
            string slaveName = Marshal.PtrToStringAnsi(ptsname(fd));
            // An fd on the slave stays open, so that reads on the master do not fail while the
            // plug-in has the port closed.
            slave = open(slaveName, O_RDWR_NOCTTY);
            int number = 0;
            while (symlink(slaveName, "/dev/ttyUSB" + number) != 0)
            {
                if (++number > 255)
                    throw new IOException("no free /dev/ttyUSB<n>: error " + Marshal.GetLastWin32Error());
            }
            PortName = "/dev/ttyUSB" + number;
            if (vidPid != null)
                registryFolder = WriteRegistryEntry(vidPid, Path.GetFileName(PortName), PortName);

            Thread answering = new Thread(Answer);
            answering.IsBackground = true;
            answering.Start();
        }

        /// <summary>
        /// The /dev/ttyUSB&lt;n&gt; link to the reader's pty.
        /// </summary>
        public string PortName { get; private set; }

        /// <summary>
        /// How many presence polls (command 0x22) the reader has answered.
        /// </summary>
        public int Polls
        {
            get { lock (this) return polls; }
        }

        /// <summary>
        /// Writes the registry stand-in's key that Windows' USB enumeration makes for an adapter,
        /// with its PortName, and returns the instance's folder.
        /// </summary>
        public static string WriteRegistryEntry(string vidPid, string instance, string portName)
        {
            string root = Environment.GetEnvironmentVariable("CARDREADER_REGISTRY") ?? Path.Combine(Path.GetTempPath(), "CardReader-registry");
            string folder = Path.Combine(root, "HKEY_LOCAL_MACHINE", "SYSTEM", "CurrentControlSet", "Enum", "USB", vidPid, instance);
            Directory.CreateDirectory(Path.Combine(folder, "Device Parameters"));
            File.WriteAllText(Path.Combine(folder, "Device Parameters", "PortName"), portName);
            return folder;
        }

        /// <summary>
        /// Builds a reader frame: head (0x50 ACK, 0xF0 NAK), length high and low, command, data,
        /// then the XOR of all bytes before it.
        /// </summary>
        public static byte[] Frame(byte head, byte command, params byte[] data)
        {
            byte[] frame = new byte[5 + data.Length];
            frame[0] = head;
            frame[1] = (byte)(data.Length / 256);
            frame[2] = (byte)(data.Length % 256);
            frame[3] = command;
            data.CopyTo(frame, 4);
            for (int i = 0; i < frame.Length - 1; i++)
                frame[frame.Length - 1] ^= frame[i];
            return frame;
        }

        /// <summary>
        /// Puts a new card with this hex UID on the reader; null or empty takes the card away.
        /// </summary>
        public void SetCard(string hexUid)
        {
            lock (this)
            {
                uid = string.IsNullOrEmpty(hexUid) ? null : SoapHexBinary.Parse(hexUid).Value;
                blocks = new byte[64][];
                for (int i = 0; i < blocks.Length; i++)
                {
                    blocks[i] = new byte[16];
                    if (i % 4 == 3)
                        FactoryTrailer.CopyTo(blocks[i], 0);
                }
            }
        }

        /// <summary>
        /// Reads requests from the pty and answers each; ends when the reader is unplugged.
        /// </summary>
        private void Answer()
        {
            try
            {
                while (true)
                {
                    byte[] head = ReadBytes(4);
                    byte[] data = ReadBytes(head[1] * 256 + head[2] + 1);
                    lock (this)
                    {
                        if (head[3] == 0x22)
                            polls++;
                        byte[] reply = Reply(head[3], data);
                        master.Write(reply, 0, reply.Length);
                        master.Flush();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private byte[] ReadBytes(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = master.Read(buffer, read, count - read);
                if (n <= 0)
                    throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }

        /// <summary>
        /// The reader's answer to one request; data ends with the request's XOR byte.
        /// </summary>
        private byte[] Reply(byte command, byte[] data)
        {
            if (command == 0x01 || command == 0x02 || command == 0x03)
                return Frame(0x50, command);
            if (uid == null)
                return Frame(0xF0, command, 0xB1);
            switch (command)
            {
                case 0x22:
                    byte[] card = new byte[4 + uid.Length];
                    card[0] = 0x04;     // ATQA 0x0004, low byte first
                    card[2] = 0x08;     // SAK
                    card[3] = (byte)uid.Length;
                    uid.CopyTo(card, 4);
                    return Frame(0x50, command, card);
                case 0x16:
                    byte[] trailer = blocks[data[1] / 4 * 4 + 3];
                    int keyOffset = data[0] == 0x61 ? 10 : 0;
                    for (int i = 0; i < 6; i++)
                    {
                        if (trailer[keyOffset + i] != data[6 + i])
                            return Frame(0xF0, command, 0xB6);
                    }
                    return Frame(0x50, command);
                case 0x17:
                    return Frame(0x50, command, blocks[data[0]]);
                case 0x18:
                    Buffer.BlockCopy(data, 1, blocks[data[0]], 0, 16);
                    return Frame(0x50, command);
                case 0xC5:
                    if (data[1] == 0x79)
                        Buffer.BlockCopy(data, 2, uid, 0, 3);
                    return Frame(0x50, command);
            }
            return Frame(0xF0, command, 0xF2);
        }

        /// <summary>
        /// Unplugs the reader: its registry key and link go, and the pty closes.
        /// </summary>
        public void Dispose()
        {
            if (registryFolder != null)
                Directory.Delete(registryFolder, true);
            File.Delete(PortName);
            close(slave);
            master.Dispose();
        }

        /// <summary>
        /// Plugs a reader in as VID_1A86&amp;PID_7523 and reads lines: a hex UID puts that card on,
        /// an empty line takes it away, and the end of input unplugs the reader.
        /// </summary>
        public static void Main()
        {
            using (ReaderDevice device = new ReaderDevice("VID_1A86&PID_7523"))
            {
                Console.WriteLine("Reader on " + device.PortName + ": type a hex UID and Enter to put a card on, an empty line to take it away, Ctrl+D to unplug.");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    try
                    {
                        device.SetCard(line.Trim());
                    }
                    catch (RemotingException)
                    {
                        Console.WriteLine("Not a hex UID: " + line);
                    }
                }
            }
        }
    }
}
