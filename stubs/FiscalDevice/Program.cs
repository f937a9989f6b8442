// Stand-in for the fiscal signing device, which is not on these machines. It is not the device's
// firmware: it answers the UDP frames that lorbelio sends, on port 24222, keeps its own state, and
// computes every answer from what it received. Signs are SHA-1 hashes, upper-case hex; the status
// words carry only bit 3 of word 1, "CMOS reset", set by --reset or by typing reset and cleared by
// the next Z. Code "15" answers a signature or closure that is not there, "01" a request it cannot
// carry out; a letter it does not know gets no answer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace FiscalDevice
{
    public class Device : IDisposable
    {
        public const int Port = 24222;
        private const int MaxDailySignatures = 1000;
        // One byte a character, both ways, so texts in the device's code page come back unchanged.
        private static readonly Encoding Bytes = Encoding.GetEncoding(28591);

        public readonly string Serial;
        public int Status1, Status2;
        public TextWriter Log = Console.Out;
        private TimeSpan clockShift;
        private string[] header = { "1", "", "1", "", "1", "", "1", "", "1", "", "1", "" };
        private int headerWritten, headerRemaining = 100;
        private int lastZ, progressive;
        // Each signature and closure: sign, day's count, progressive number, ddMMyy, HHmmss,
        // serial, Z number.
        private readonly List<string[]> today = new List<string[]>();
        private readonly List<string[]> closures = new List<string[]>();
        private List<byte> block;
        private int blockLines;
        private readonly UdpClient socket;
        private volatile bool stopped;

        public Device(IPAddress address, string serial)
        {
            Serial = serial;
            socket = new UdpClient(new IPEndPoint(address, Port));
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public DateTime Now
        {
            get { return DateTime.Now + clockShift; }
        }

        public void Reset()
        {
            lock (this) Status1 |= 8;
        }

        public void Dispose()
        {
            stopped = true;
            socket.Close();
        }

        private void Serve()
        {
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            while (!stopped)
            {
                try
                {
                    byte[] frame = socket.Receive(ref from);
                    byte[] reply;
                    lock (this) reply = Answer(frame);
                    if (reply != null) socket.Send(reply, reply.Length, from);
                }
                catch (Exception e)
                {
                    if (!stopped) Log.WriteLine("error: " + e.Message);
                }
            }
        }

        private byte[] Answer(byte[] frame)
        {
            if (frame.Length < 12 || frame[0] != 0x8F || frame[1] != 0xE1) return null;
            byte[] payload = frame.Skip(12).ToArray();
            byte[] sum = CheckSum(payload);
            if (frame[6] + frame[7] * 256 != payload.Length || frame[8] != sum[0] || frame[9] != sum[1]) return null;
            // Query and sync: a bare header.
            if (payload.Length == 0) return Frame(frame, payload);
            string request = Bytes.GetString(payload);
            Log.WriteLine(request);
            string reply = Handle(request[0], request.Length > 2 ? request.Substring(2) : "", payload);
            return reply == null ? null : Frame(frame, Bytes.GetBytes(reply));
        }

        /// <summary>
        /// The reply's payload: the code, the two status words in hex, then the data fields.
        /// </summary>
        private string Handle(char letter, string args, byte[] payload)
        {
            string code = "00", data = "";
            switch (letter)
            {
                case '?': break;
                case 'a': data = Serial + "/0"; break;
                case 'Z':
                    data = lastZ + "/" + progressive + "/" + today.Count + "/" + blockLines + "/" + (MaxDailySignatures - today.Count);
                    break;
                case 't': data = Now.ToString("ddMMyy/HHmm"); break;
                case 'T': clockShift = DateTime.ParseExact(args, "ddMMyy/HHmm", CultureInfo.InvariantCulture) - DateTime.Now; break;
                case 'v': data = "FiscalDevice stand-in/1.0"; break;
                case '^': block = null; blockLines = 0; code = "11"; break;
                case '{': block = new List<byte>(payload); blockLines = 0; break;
                case '@':
                    if (block == null) { code = "01"; break; }
                    block.AddRange(payload);
                    blockLines++;
                    break;
                case '}':
                    if (block == null) { code = "01"; break; }
                    progressive++;
                    block.AddRange(Bytes.GetBytes(Serial + "/" + progressive + "/" + (today.Count + 1)));
                    today.Add(Record(Sign(block.ToArray()), today.Count + 1, lastZ + 1));
                    block = null;
                    blockLines = 0;
                    data = string.Join("/", today[today.Count - 1]);
                    break;
                case '$':
                    string[] signature = Pick(today, args);
                    if (signature == null) { code = "15"; break; }
                    data = string.Join("/", signature.Take(1).Concat(new[] { today.Count.ToString() }).Concat(signature.Skip(2)));
                    break;
                case 'x':
                    if (args != "2/0") break;
                    lastZ++;
                    string signs = string.Concat(today.Select(s => s[0]));
                    closures.Add(Record(Sign(Bytes.GetBytes(signs + Serial + lastZ)), today.Count, lastZ));
                    today.Clear();
                    Status1 &= ~8;
                    break;
                case 'R':
                    string[] closure = Pick(closures, args);
                    if (closure == null) { code = "15"; break; }
                    data = string.Join("/", closure);
                    break;
                case 'h': data = string.Join("/", header) + "/" + headerWritten + "/" + headerRemaining; break;
                case 'H':
                    string[] fields = args.Split('/');
                    if (fields.Length != 12) { code = "01"; break; }
                    header = fields;
                    headerWritten++;
                    headerRemaining--;
                    break;
                default:
                    Log.WriteLine("unknown command, no answer");
                    return null;
            }
            return code + "/" + Status1.ToString("X2") + "/" + Status2.ToString("X2") + (data.Length > 0 ? "/" + data : "");
        }

        private string[] Record(string sign, int count, int z)
        {
            DateTime now = Now;
            return new[] { sign, count.ToString(), progressive.ToString(), now.ToString("ddMMyy"), now.ToString("HHmmss"), Serial, z.ToString() };
        }

        // "0" the last, else the n-th, counting from 1.
        private static string[] Pick(List<string[]> list, string args)
        {
            int n;
            if (!int.TryParse(args, out n) || n < 0 || n > list.Count || list.Count == 0) return null;
            return list[n == 0 ? list.Count - 1 : n - 1];
        }

        private static string Sign(byte[] data)
        {
            using (SHA1 sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        // Byte sum plus 0xAA55, low 16 bits, low byte first.
        private static byte[] CheckSum(byte[] data)
        {
            int total = data.Sum(b => (int)b) + 0xAA55;
            return new[] { (byte)total, (byte)(total >> 8) };
        }

        private static byte[] Frame(byte[] request, byte[] payload)
        {
            byte[] reply = new byte[12 + payload.Length];
            reply[0] = 0x2D; reply[1] = 0x7A;
            Array.Copy(request, 2, reply, 2, 4);
            reply[6] = (byte)payload.Length; reply[7] = (byte)(payload.Length >> 8);
            CheckSum(payload).CopyTo(reply, 8);
            CheckSum(reply.Take(10).ToArray()).CopyTo(reply, 10);
            payload.CopyTo(reply, 12);
            return reply;
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            string address = "127.0.0.1", serial = "ST00000001";
            bool reset = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--address") address = args[++i];
                else if (args[i] == "--serial") serial = args[++i];
                else if (args[i] == "--reset") reset = true;
                else { Console.WriteLine("usage: FiscalDevice [--address IP] [--serial SERIAL] [--reset]"); return; }
            }
            Device device = new Device(IPAddress.Parse(address), serial);
            if (reset) device.Reset();
            Console.WriteLine("fiscal device stand-in " + serial + " on " + address + ":" + Device.Port + "; type reset to report a CMOS reset");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "reset")
                {
                    device.Reset();
                    Console.WriteLine("status word 1 bit 3 (CMOS reset) set");
                }
            }
            // No console left (started in the background): serve until killed.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
