/*
 * Exercises Program.RemoteATWrite and RemoteATWriteQue against a fake module bound to a loopback
 * ephemeral port. Each call takes a six-byte frame (0x02, 0x00, frame id, options, two command
 * bytes) and an optional parameter. The tests check what reached the wire: a fresh frame id that
 * is also written back into the caller's array, options 0x00 from the queued form, and parameters
 * appended after the header. A reply counts only if it equals what Match builds. A wrong reply
 * makes the frame go out again, up to three frames in all, while no reply gives false after a
 * single frame.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ConsoleApplication1;
using Xunit;

namespace Tests
{
    // The frame id is a static shared by every send, so these tests stay in one class and do not
    // run in parallel with each other.
    public class RemoteATTests
    {
        /// <summary>
        /// Frame id 1 and options 0x02. Tests clone it because a write overwrites byte 2 in place.
        /// </summary>
        private static readonly byte[] AC = { 0x02, 0x00, 0x01, 0x02, 0x41, 0x43 };

        // Plays the module on an ephemeral port of its own: records each frame and sends back what
        // answer gives for it (the frame and how many frames came so far), or nothing for null.
        private sealed class Module : IDisposable
        {
            public readonly UdpClient Udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            public readonly List<byte[]> Frames = new List<byte[]>();
            public int Port => ((IPEndPoint)Udp.Client.LocalEndPoint).Port;

            public Module(Func<byte[], int, byte[]> answer)
            {
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            IPEndPoint from = null;
                            byte[] frame = Udp.Receive(ref from);
                            int count;
                            // Counting under the lock gives answer the 1-based index of this
                            // frame, which the retry test uses to fail only the first reply.
                            lock (Frames) { Frames.Add(frame); count = Frames.Count; }
                            byte[] reply = answer(frame, count);
                            if (reply != null) Udp.Send(reply, reply.Length, from);
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Closing the socket makes Receive throw, and the catch lets the background thread
            /// end.
            /// </summary>
            public void Dispose() => Udp.Close();
        }

        /// <summary>
        /// The only reply accepted: 0x82, 0x00, the frame id from byte 2, the two command bytes,
        /// and a trailing zero.
        /// </summary>
        private static byte[] Match(byte[] frame) => new byte[] { 0x82, 0x00, frame[2], frame[4], frame[5], 0x00 };

        private static bool Write(Module module, byte[] cmd)
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            byte[] result = new byte[256];
            // The 256-byte result buffer is passed but its contents are not checked by these
            // tests.
            return Program.RemoteATWrite(udp, "127.0.0.1", module.Port, cmd, ref result);
        }

        [Fact]
        public void WriteSendsCommandWithFreshFrameIdAndTakesMatchingReply()
        {
            using var module = new Module((frame, n) => Match(frame));
            byte[] cmd = (byte[])AC.Clone();

            Assert.True(Write(module, cmd));
            Assert.True(Write(module, cmd));

            Assert.Equal(2, module.Frames.Count);
            // The first id depends on the shared static counter, so it is read back from the frame
            // itself, and the other five bytes must match AC.
            Assert.Equal(new byte[] { 0x02, 0x00, module.Frames[0][2], 0x02, 0x41, 0x43 }, module.Frames[0]);
            Assert.Equal(cmd, module.Frames[1]);
            // Consecutive writes must not reuse an id.
            Assert.NotEqual(module.Frames[0][2], module.Frames[1][2]);
        }

        [Theory]
        [InlineData(0)] // not 0x82
        [InlineData(2)] // another frame id
        [InlineData(3)] // other command letters
        [InlineData(4)]
        public void NonMatchingReplySendsAgainUpToThreeTries(int wrongIndex)
        {
            Func<byte[], byte[]> wrong = frame =>
            {
                byte[] reply = Match(frame);
                // Raising one byte spoils one field: index 0 the 0x82, 2 the frame id, 3 and 4 the
                // command bytes.
                reply[wrongIndex]++;
                return reply;
            };
            using (var module = new Module((frame, n) => wrong(frame)))
            {
                Assert.False(Write(module, (byte[])AC.Clone()));
                // Three wrong replies mean three sends and false; below, one wrong reply and then
                // a matching one mean true after two sends.
                Assert.Equal(3, module.Frames.Count);
            }
            using (var module = new Module((frame, n) => n == 1 ? wrong(frame) : Match(frame)))
            {
                Assert.True(Write(module, (byte[])AC.Clone()));
                Assert.Equal(2, module.Frames.Count);
            }
        }

        [Fact]
        public void NoReplyWithinTimeoutReturnsFalse()
        {
            using var module = new Module((frame, n) => null);
            Assert.False(Write(module, (byte[])AC.Clone()));
            Assert.Single(module.Frames);
        }

        [Fact]
        public void FrameIdRunsTo255ThenOneAndNeverZero()
        {
            using var module = new Module((frame, n) => Match(frame));
            byte[] cmd = (byte[])AC.Clone();
            var ids = new List<int>();
            // 256 writes pass 255 whatever the starting id. For example, starting at 200 the ids
            // run up to 255 and then go to 1, skipping 0.
            for (int i = 0; i < 256; i++)
            {
                Assert.True(Write(module, cmd));
                ids.Add(cmd[2]);
            }
            Assert.DoesNotContain(0, ids);
            int at255 = ids.IndexOf(255);
            Assert.Equal(1, ids[at255 + 1]);
        }

        [Fact]
        public void ParameterFormsAppendTwoBytesHighFirstOrAsciiText()
        {
            using var module = new Module((frame, n) => Match(frame));
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            byte[] result = new byte[256];
            byte[] de = { 0x02, 0x00, 0x01, 0x02, 0x44, 0x45 };
            byte[] dl = { 0x02, 0x00, 0x01, 0x02, 0x44, 0x4c };

            Assert.True(Program.RemoteATWrite(udp, "127.0.0.1", module.Port, de, (ushort)9750, ref result));
            Assert.True(Program.RemoteATWrite(udp, "127.0.0.1", module.Port, dl, "10.0.0.5", ref result));

            // 9750 is 0x2616, so the ushort form appends 0x26 then 0x16; the string form appends
            // its ASCII bytes after the unchanged header.
            Assert.Equal(new byte[] { 0x02, 0x00, de[2], 0x02, 0x44, 0x45, 0x26, 0x16 }, module.Frames[0]);
            Assert.Equal(Encoding.ASCII.GetBytes("10.0.0.5"), module.Frames[1][6..]);
            Assert.Equal(dl, module.Frames[1][..6]);
        }

        [Fact]
        public void QueuedFormSendsOptionsByteZero()
        {
            using var module = new Module((frame, n) => Match(frame));
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            byte[] result = new byte[256];
            byte[] d0 = { 0x02, 0x00, 0x01, 0x02, 0x44, 0x30, 5 };

            Assert.True(Program.RemoteATWriteQue(udp, "127.0.0.1", module.Port, d0, ref result));

            // The queued form sends options 0x00 in place of the 0x02 in the given array and keeps
            // the parameter byte after the header.
            Assert.Equal(new byte[] { 0x02, 0x00, d0[2], 0x00, 0x44, 0x30, 5 }, module.Frames[0]);
        }
    }
}
