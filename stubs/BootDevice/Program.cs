// Stand-in for the device's boot loader, so that the program can be tried and tested with no
// device. It speaks the boot protocol (shared/NOTES.md) on one end of the socat pty pair that
// stands in for the serial cable, and writes the image it receives to a file.
// Usage: mono BootDevice.exe PORT PAUSE_MS IMAGE_FILE (PAUSE_MS: the flash write after a chunk).
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using A600_4G_01_debugger;

namespace BootDevice
{
    class Program
    {
        static SerialPort port;
        static App_string stringHandle = new App_string();
        static int pause;
        static string imageFile;
        static bool appOk = false;
        static bool appRuns = false;
        static byte[] deviceId = { 0x20, 0x26, 0x12, 0x13, 0xA6, 0x00, 0x4C, 0x01, 0x00, 0x00, 0x00, 0x01 };

        static void Main(string[] args)
        {
            port = new SerialPort(args[0], 115200);
            pause = int.Parse(args[1]);
            imageFile = args[2];
            port.Open();
            Console.WriteLine("BootDevice: waiting on " + args[0]);

            while (true)
            {
                byte[] msg = Read(SerialPort.InfiniteTimeout, 4096);
                string text = Text(msg);
                if (text == "boot_State") Send(appRuns ? "state app run" : "state wait loc boot");
                else if (text == "boot_Stop") Send("stop failed");
                else if (text == "boot_RunApp")
                {
                    appRuns = appOk;
                    Send(appOk ? "successful" : "App state is not OK");
                }
                else if (text.StartsWith("boot_Now"))
                {
                    // The search packet follows 20 ms later and may come in the same read.
                    appRuns = false;
                    byte[] packet = new byte[msg.Length - 8];
                    Array.Copy(msg, 8, packet, 0, packet.Length);
                    Search(packet.Length > 0 ? packet : Read(1000, 42));
                }
            }
        }

        /// <summary>
        /// One message: waits up to timeout ms for its first byte, then reads until a short
        /// silence or max bytes, leaving what follows for the next read. Returns null when
        /// nothing comes.
        /// </summary>
        static byte[] Read(int timeout, int max)
        {
            MemoryStream ms = new MemoryStream();
            byte[] buf = new byte[max];
            port.ReadTimeout = timeout;
            try
            {
                while (ms.Length < max)
                {
                    ms.Write(buf, 0, port.Read(buf, 0, max - (int)ms.Length));
                    port.ReadTimeout = 30;
                }
            }
            catch (TimeoutException) { }
            return ms.Length == 0 ? null : ms.ToArray();
        }

        static string Text(byte[] msg)
        {
            return msg == null ? "" : Encoding.ASCII.GetString(msg);
        }

        static void Send(string line)
        {
            byte[] bt = Encoding.ASCII.GetBytes(line + "\r\n");
            port.Write(bt, 0, bt.Length);
        }

        static void AddCrc(byte[] data, int len)
        {
            ushort crc = stringHandle.CRC16(data, (ushort)len);
            data[len] = (byte)crc;
            data[len + 1] = (byte)(crc >> 8);
        }

        /// <summary>
        /// Undoes the program's boot_encrypt in reverse order: XOR 0x24, rotate left by key % 8,
        /// rotate left by key's top octal digit, XOR 0x55.
        /// </summary>
        static void Unscramble(byte key, byte[] data, int len)
        {
            int kbot = key;
            do kbot /= 8; while (kbot > 7);
            for (int i = 0; i < len; i++) data[i] ^= 0x24;
            RotateLeft(data, len, key % 8);
            RotateLeft(data, len, kbot);
            for (int i = 0; i < len; i++) data[i] ^= 0x55;
        }

        static void RotateLeft(byte[] data, int len, int n)
        {
            if (n == 0) return;
            byte first = data[0];
            for (int i = 0; i < len; i++)
                data[i] = (byte)(data[i] << n | (i == len - 1 ? first : data[i + 1]) >> (8 - n));
        }

        static void Search(byte[] packet)
        {
            if (packet == null || packet.Length != 42)
            {
                Send("error search:len");
                return;
            }
            Unscramble(0x3F, packet, 42);
            if (packet[0] != 0x1A || packet[1] != 0xE5 || packet[2] != 1)
            {
                Send("error search:start");
                return;
            }
            if (stringHandle.CRC16(packet, 40) != (packet[40] | packet[41] << 8))
            {
                Send("error search:crc");
                return;
            }
            int total = BitConverter.ToInt32(packet, 36);
            if (total <= 0)
            {
                Send("error search:tSize");
                return;
            }

            byte[] reply = new byte[52];
            reply[0] = 0x1A;
            reply[1] = 0xE5;
            reply[2] = 2;
            stringHandle.bytesCopy(reply, 34, deviceId, 0, deviceId.Length);
            AddCrc(reply, 48);
            reply[50] = 0x0D;
            reply[51] = 0x0A;
            port.Write(reply, 0, reply.Length);

            if (Text(Read(2000, 2)) == "OK") Update(packet[3], total);
        }

        /// <summary>
        /// Asks for the image in chunks of at most 2048 bytes, asking again for a chunk that
        /// fails its checks, and gives up after three failures or when the program goes quiet.
        /// </summary>
        static void Update(byte key, int total)
        {
            byte[] image = new byte[total];
            int offset = 0;
            int failures = 0;
            appOk = false;

            while (offset < total)
            {
                int len = Math.Min(2048, total - offset);
                byte[] request = new byte[14];
                request[0] = 0x1A;
                request[1] = 0xE5;
                request[2] = 3;
                BitConverter.GetBytes(offset).CopyTo(request, 4);
                BitConverter.GetBytes((ushort)len).CopyTo(request, 8);
                AddCrc(request, 10);
                request[12] = 0x0D;
                request[13] = 0x0A;
                port.Write(request, 0, request.Length);

                byte[] chunk = Read(2000, len + 12);
                if (chunk == null) return;
                if (Text(chunk) == "boot_Stop")
                {
                    Send("stop successful");
                    return;
                }

                bool good = chunk.Length == len + 12;
                if (good)
                {
                    Unscramble(key, chunk, chunk.Length);
                    good = chunk[0] == 0x1A && chunk[1] == 0xE5 && chunk[2] == 4 && chunk[3] == 0
                           && stringHandle.CRC16(chunk, (ushort)(len + 10)) == (chunk[len + 10] | chunk[len + 11] << 8);
                    for (int i = 4; i < 10; i++) good &= chunk[i] == request[i];
                }
                if (!good)
                {
                    if (++failures == 3)
                    {
                        Send("error at:" + offset);
                        return;
                    }
                    continue;
                }

                failures = 0;
                Array.Copy(chunk, 10, image, offset, len);
                offset += len;

                // The flash write; a boot_Stop that comes meanwhile is answered at once.
                if (pause > 0 && Text(Read(pause, 9)) == "boot_Stop")
                {
                    Send("stop successful");
                    return;
                }
            }

            File.WriteAllBytes(imageFile, image);
            appOk = true;
            Send("appTotalSize:" + total);
            Read(2000, 2);
        }
    }
}
