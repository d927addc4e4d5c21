/*
 * Checks the receive loop that Program.ThreadReciveUDP.RcvStart starts on a given socket.
 * Console.Out is redirected to a StringWriter so the whole printed text can be compared. Then a
 * text line comes in from an ephemeral port, and an empty datagram and a three-byte reply come in
 * from port 3054. Thread ids taken before and after RcvStart mark the threads it started, and
 * closing the socket must make one of them exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ConsoleApplication1;
using Xunit;

namespace Tests
{
    public class ReceiveTests
    {
        private static int[] ThreadIds() =>
            Process.GetCurrentProcess().Threads.Cast<ProcessThread>().Select(t => t.Id).ToArray();

        private static void WaitFor(Func<bool> done)
        {
            // Polls up to 300 times at 10 ms, about three seconds, then asserts once more so a
            // timeout fails the test instead of hanging.
            for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(10);
            Assert.True(done());
        }

        [Fact]
        public void PrintsTextAndAtRepliesSkipsEmptyAndEndsWhenClosed()
        {
            var output = new StringWriter();
            TextWriter before = Console.Out;
            Console.SetOut(output);
            try
            {
                var serial = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                var to = (IPEndPoint)serial.Client.LocalEndPoint;
                int[] threadsBefore = ThreadIds();
                new Program.ThreadReciveUDP().RcvStart(serial);
                // Other process threads may appear in the same window, so the exit check below
                // only needs any one of these to end.
                int[] started = ThreadIds().Except(threadsBefore).ToArray();

                using (var other = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                using (var at = new UdpClient(new IPEndPoint(IPAddress.Loopback, 3054)))
                {
                    other.Send(Encoding.ASCII.GetBytes("hello\n"), 6, to);
                    WaitFor(() => output.ToString() == "hello\n");
                    // The empty datagram must print nothing: the exact comparison below allows
                    // only the hello line and one reply line.
                    at.Send(new byte[0], 0, to);
                    at.Send(new byte[] { 0x82, 0x00, 0x05 }, 3, to);
                    WaitFor(() => output.ToString().Contains("3054"));
                }
                Assert.Equal("hello\n受信したデータ:82 00 05  送信元アドレス:127.0.0.1/ポート番号:3054\n",
                    output.ToString().Replace("\r\n", "\n"));

                serial.Close();
                WaitFor(() => started.Except(ThreadIds()).Any());
            }
            finally
            {
                // Restored in finally so a failed assert does not leave later tests writing into
                // the StringWriter.
                Console.SetOut(before);
            }
        }
    }
}
