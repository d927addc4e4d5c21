// Stand-in for the robot's Wi-Fi module, a device that is not here. It is not the module's
// firmware: it only answers the remote AT frames that ConsoleApplication1 sends, shows the
// settings they apply, and sends the lines typed on its standard input as the module's serial
// output.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Module
{
    class Program
    {
        private const int ATCMD_PORT = 3054;
        private const int SERIAL_PORT = 9750;

        private static readonly Dictionary<string, byte[]> pending = new Dictionary<string, byte[]>();
        private static readonly Dictionary<string, byte[]> applied = new Dictionary<string, byte[]>();

        static void Main(string[] args)
        {
            UdpClient udpAT = new UdpClient(ATCMD_PORT);
            UdpClient udpSerial = new UdpClient(SERIAL_PORT);
            new Thread(() => SendSerial(udpSerial)).Start();

            while (true)
            {
                IPEndPoint remoteEP = null;
                byte[] frame = udpAT.Receive(ref remoteEP);
                if (frame.Length < 6 || frame[0] != 0x02) continue;

                string cmd = Encoding.ASCII.GetString(frame, 4, 2);
                lock (applied)
                {
                    pending[cmd] = frame[6..];
                    // Options bit 0x02 applies what is pending; 0x00 only queues.
                    if ((frame[3] & 0x02) != 0)
                    {
                        foreach (var p in pending) applied[p.Key] = p.Value;
                        pending.Clear();
                        Console.WriteLine("applied:" + Show());
                    }
                }
                byte[] reply = { 0x82, 0x00, frame[2], frame[4], frame[5], 0x00 };
                udpAT.Send(reply, reply.Length, remoteEP);
            }
        }

        private static string Show()
        {
            StringBuilder line = new StringBuilder();
            foreach (string key in new[] { "D0", "D1", "D2", "D3", "D4", "DL", "DE", "IP", "BD" })
            {
                if (!applied.TryGetValue(key, out byte[] p) || p.Length == 0) continue;
                string value = key == "DL" ? Encoding.ASCII.GetString(p)
                    : key == "DE" && p.Length == 2 ? ((p[0] << 8) | p[1]).ToString()
                    : p[0].ToString();
                line.Append(' ').Append(key).Append('=').Append(value);
            }
            return line.ToString();
        }

        // Each line typed goes out as one datagram from port 9750 to the address in DL and the port
        // in DE: the module's serial output.
        private static void SendSerial(UdpClient udpSerial)
        {
            string text;
            while ((text = Console.ReadLine()) != null)
            {
                byte[] dl, de;
                lock (applied)
                {
                    if (!applied.TryGetValue("DL", out dl) || !applied.TryGetValue("DE", out de) || de.Length != 2) continue;
                }
                byte[] data = Encoding.ASCII.GetBytes(text + "\n");
                udpSerial.Send(data, data.Length, Encoding.ASCII.GetString(dl), (de[0] << 8) | de[1]);
            }
        }
    }
}
