// Stand-in for the NDIR sensor's bootloader, which cannot be had here. It reads the upgrade frames
// that FirmwareUpgradeForm writes from its end of the virtual serial cable, answers each from what
// arrived, and writes the image to a file once every package of the announced length is in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace NDIRSensorUpgradeHost
{
    internal static class DeviceProgram
    {
        /// <summary>
        /// A data frame whose CRC never matches is answered with status 02 once the line has been
        /// quiet this long.
        /// </summary>
        private const int QuietMs = 200;

        private static readonly Crc32 crc32 = new Crc32();
        private static readonly List<byte> buffer = new List<byte>();
        private static Stream port;
        private static string imagePath;
        private static byte[] image;
        private static bool[] received;

        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono NDIRSensorDeviceStandIn.exe <serial port path> <image file>");
                return 2;
            }
            imagePath = args[1];
            port = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            Console.WriteLine("device: listening on {0}", args[0]);

            byte[] chunk = new byte[4096];
            Task<int> pending = port.ReadAsync(chunk, 0, chunk.Length);
            while (true)
            {
                try
                {
                    if (!pending.Wait(QuietMs))
                    {
                        AnswerBrokenFrame();
                        continue;
                    }
                }
                catch (AggregateException)
                {
                    // The cable's other end went away.
                }
                if (pending.IsFaulted || pending.Result <= 0)
                {
                    Console.WriteLine("device: cable closed");
                    return 0;
                }
                for (int i = 0; i < pending.Result; i++)
                {
                    buffer.Add(chunk[i]);
                }
                ParseFrames();
                pending = port.ReadAsync(chunk, 0, chunk.Length);
            }
        }

        private static void ParseFrames()
        {
            while (buffer.Count >= 2)
            {
                int head = buffer.IndexOf(0xF1);
                if (head != 0)
                {
                    buffer.RemoveRange(0, head < 0 ? buffer.Count : head);
                    continue;
                }

                int length = 0;
                if (buffer[1] == 0x01)
                {
                    if (buffer.Count < 12)
                    {
                        return;
                    }
                    length = IsValidFrame(12) ? 12 : 0;
                }
                else if (buffer[1] == 0x02)
                {
                    // The payload length is not sent, so the first length whose trailing CRC
                    // matches ends the frame; with none, the rest may still be arriving.
                    for (int candidate = 9; candidate <= buffer.Count && length == 0; candidate++)
                    {
                        length = IsValidFrame(candidate) ? candidate : 0;
                    }
                    if (length == 0)
                    {
                        return;
                    }
                }

                if (length == 0)
                {
                    buffer.RemoveAt(0);
                    continue;
                }
                byte[] frame = buffer.GetRange(0, length).ToArray();
                buffer.RemoveRange(0, length);
                if (frame[1] == 0x01)
                {
                    HandleStart(frame);
                }
                else
                {
                    HandleData(frame);
                }
            }
        }

        private static void HandleStart(byte[] frame)
        {
            int length = (frame[2] << 24) | (frame[3] << 16) | (frame[4] << 8) | frame[5];
            int count = (frame[6] << 8) | frame[7];
            image = new byte[length];
            received = new bool[count];
            Console.WriteLine("device: start, {0} bytes in {1} packages", length, count);
            Reply(0x81, frame[6], frame[7]);
        }

        private static void HandleData(byte[] frame)
        {
            int index = (frame[2] << 8) | frame[3];
            int payload = frame.Length - 8;
            // Every package but the last has the full size, so the last one's place is the image
            // length less its own size.
            int offset = received != null && index == received.Length - 1 ? image.Length - payload : index * payload;
            if (received == null || index >= received.Length || offset < 0 || offset + payload > image.Length)
            {
                Console.WriteLine("device: package {0} refused, {1} bytes outside the image", index + 1, payload);
                Reply(0x82, frame[2], frame[3], 0x03);
                return;
            }

            Buffer.BlockCopy(frame, 4, image, offset, payload);
            received[index] = true;
            Console.WriteLine("device: package {0}/{1} at 0x{2:X}, {3} bytes", index + 1, received.Length, offset, payload);
            if (Array.TrueForAll(received, done => done))
            {
                File.WriteAllBytes(imagePath, image);
                Console.WriteLine("device: image of {0} bytes written to {1}", image.Length, imagePath);
            }
            Reply(0x82, frame[2], frame[3], 0x01);
        }

        private static void AnswerBrokenFrame()
        {
            if (buffer.Count >= 4 && buffer[0] == 0xF1 && buffer[1] == 0x02)
            {
                Console.WriteLine("device: package {0} CRC error", ((buffer[2] << 8) | buffer[3]) + 1);
                Reply(0x82, buffer[2], buffer[3], 0x02);
            }
            buffer.Clear();
        }

        private static bool IsValidFrame(int length)
        {
            byte[] frame = buffer.GetRange(0, length).ToArray();
            byte[] crc = crc32.ComputeBytes(frame, length - 4);
            return frame[length - 4] == crc[0] && frame[length - 3] == crc[1] && frame[length - 2] == crc[2] && frame[length - 1] == crc[3];
        }

        private static void Reply(params byte[] body)
        {
            byte[] frame = new byte[body.Length + 5];
            frame[0] = 0xF1;
            Buffer.BlockCopy(body, 0, frame, 1, body.Length);
            if (frame.Length < 8)
            {
                Array.Resize(ref frame, 8);
            }
            byte[] crc = crc32.ComputeBytes(frame, frame.Length - 4);
            Buffer.BlockCopy(crc, 0, frame, frame.Length - 4, 4);
            port.Write(frame, 0, frame.Length);
            port.Flush();
        }
    }
}
