/*
 * Tests a KISS client against a fake TNC. Each test stands up a loopback TcpListener in place of
 * the TNC, connects a KISS_Client to it and checks the exact bytes sent, the frames handed to the
 * StartRX handler, or the booleans passed to the status callback. One test runs the built program
 * as a child process, typing lines on its standard input and reading its standard output. The last
 * test covers the assembly resolver. Every wait is bounded by the shared Timeout, so a stalled
 * client fails its assertion instead of hanging the run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Costura;
using Digipeater_interface_v0;
using Xunit;

namespace DigipeaterGUI.Tests
{
    /// <summary>
    /// Each test plays the TNC with a TcpListener on 127.0.0.1 and waits at most Timeout for
    /// anything.
    /// </summary>
    public class KISS_ClientTests
    {
        /// <summary>
        /// Bounds the accept in Accept, every stream read through ReadTimeout, and every TryTake in
        /// Take.
        /// </summary>
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        // Each StartRX holds two pool threads for good, and Connect waits for a pool thread to
        // complete its connect, so the clients of earlier tests must not starve the pool.
        static KISS_ClientTests()
        {
            ThreadPool.SetMinThreads(64, 64);
        }

        static TcpListener Listen(int port = 0)
        {
            // Port 0 lets the OS choose a free port, which PortOf reads back once Start has bound
            // it.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            return listener;
        }

        static int PortOf(TcpListener listener)
        {
            // LocalEndpoint holds the actually bound port only after Start, so PortOf must follow
            // Listen.
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static int FreePort()
        {
            // Stop releases the port again, so a Connect to it finds no listener, and Listen(port)
            // can bind it later.
            var listener = Listen();
            var port = PortOf(listener);
            listener.Stop();
            return port;
        }

        static NetworkStream Accept(TcpListener listener)
        {
            // Waiting on the async accept with Timeout turns a client that never connects into a
            // failed assertion instead of a blocked test.
            var accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(Timeout), "no connection came in time");
            var stream = accept.Result.GetStream();
            // With this set, a read that gets fewer bytes than expected throws once Timeout passes
            // instead of blocking.
            stream.ReadTimeout = (int)Timeout.TotalMilliseconds;
            return stream;
        }

        static byte[] ReadBytes(Stream stream, int count)
        {
            var buffer = new byte[count];
            // ReadExactly keeps reading until the buffer is full, so bytes split across TCP
            // segments are still joined.
            stream.ReadExactly(buffer);
            return buffer;
        }

        static T Take<T>(BlockingCollection<T> items)
        {
            Assert.True(items.TryTake(out var item, Timeout), "nothing came in time");
            return item;
        }

        [Fact]
        public void Program_SendsTypedHexLines_PrintsReceivedFrames_AndReportsNonHexLines()
        {
            var listener = Listen();
            // Runs the built DLL from the test output directory, passing host and port as the
            // program's two arguments.
            var start = new ProcessStartInfo("dotnet", "DigipeaterGUI.dll 127.0.0.1 " + PortOf(listener))
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using var program = Process.Start(start);
            var lines = new BlockingCollection<string>();
            // A null Data marks the end of the output stream and is not queued.
            program.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            program.BeginOutputReadLine();
            try
            {
                var tnc = Accept(listener);
                // zz goes first, so the first bytes at the TNC show that it was not sent.
                program.StandardInput.WriteLine("zz");
                program.StandardInput.WriteLine("4142");
                // Typing 4142 yields the data bytes 0x41 0x42, framed as FEND C0, type 00, data,
                // FEND C0.
                Assert.Equal(new byte[] { 0xC0, 0x00, 0x41, 0x42, 0xC0 }, ReadBytes(tnc, 5));
                tnc.Write(new byte[] { 0xC0, 0x00, 0x82, 0xA0, 0xC0 });
                var printed = new List<string>();
                string line;
                // Every line printed before the received frame is kept, so the non-hex message for
                // zz can appear anywhere ahead of it.
                while ((line = Take(lines)) != "Received 82A0")
                {
                    printed.Add(line);
                }
                Assert.Contains("Not a hex frame, nothing sent", printed);
            }
            finally
            {
                // Kill sits in finally so the child process never outlives a failed assertion.
                program.Kill();
                listener.Stop();
            }
        }

        [Fact]
        public void Send_WrapsEscapedDataInFendTypeFend_Exactly()
        {
            var listener = Listen();
            var client = new KISS_Client();
            Assert.True(client.Connect("127.0.0.1", PortOf(listener)));
            var tnc = Accept(listener);
            // Traced: 0xC0 becomes DB DC and 0xDB becomes DB DD, so 4 data bytes grow to 6. Adding
            // C0 00 and a closing C0 gives 9 bytes, and the second frame adds 4, for 13 in all.
            client.Send(new byte[] { 0x41, 0xC0, 0xDB, 0x42 });
            client.Send(new byte[] { 0x01 });
            Assert.Equal(new byte[] { 0xC0, 0x00, 0x41, 0xDB, 0xDC, 0xDB, 0xDD, 0x42, 0xC0, 0xC0, 0x00, 0x01, 0xC0 },
                ReadBytes(tnc, 13));
            listener.Stop();
        }

        [Fact]
        public void Receive_JoinsSplitFrames_SeparatesFrames_AndDropsOversizedFrames()
        {
            var listener = Listen();
            var client = new KISS_Client();
            var frames = new BlockingCollection<byte[]>();
            Assert.True(client.Connect("127.0.0.1", PortOf(listener)));
            var tnc = Accept(listener);
            client.StartRX(frame => { frames.Add(frame); return true; });

            // The write ends on the escape byte DB and its DC follows later, so the receiver must
            // keep escape state across reads.
            tnc.Write(new byte[] { 0xC0, 0x00, 0x41, 0xDB });
            // The pause makes it likely that the two writes reach the client as separate reads.
            Thread.Sleep(300);
            tnc.Write(new byte[] { 0xDC, 0xDB, 0xDD, 0x42, 0xC0 });
            Assert.Equal(new byte[] { 0x41, 0xC0, 0xDB, 0x42 }, Take(frames));

            // Two frames in one write, adjacent at C0 C0, must come out as two separate frames.
            tnc.Write(new byte[] { 0xC0, 0x00, 0x01, 0xC0, 0xC0, 0x00, 0x02, 0xC0 });
            Assert.Equal(new byte[] { 0x01 }, Take(frames));
            Assert.Equal(new byte[] { 0x02 }, Take(frames));

            // Type byte and 100000 data bytes: one more than the receive buffer holds.
            var oversized = new byte[100003];
            Array.Fill(oversized, (byte)0x41);
            oversized[0] = 0xC0;
            oversized[1] = 0x00;
            oversized[^1] = 0xC0;
            tnc.Write(oversized);
            // If the oversized frame were passed on, Take would return it and the assertion would
            // fail. Getting 0x03 next shows the big frame was dropped and the next frame still
            // parsed.
            tnc.Write(new byte[] { 0xC0, 0x00, 0x03, 0xC0 });
            Assert.Equal(new byte[] { 0x03 }, Take(frames));
            listener.Stop();
        }

        [Fact]
        public void Connect_ReportsTrueToListener_AndFalseWhereNothingListens()
        {
            var listener = Listen();
            var client = new KISS_Client();
            var statuses = new BlockingCollection<bool>();
            // Each Connect is expected to report exactly one bool through this callback.
            client.AssignStatusCallback(statuses.Add);
            Assert.True(client.Connect("127.0.0.1", PortOf(listener)));
            Assert.True(Take(statuses));
            // The same client connecting again, this time to a port nobody listens on, must both
            // return and report false.
            Assert.False(client.Connect("127.0.0.1", FreePort()));
            Assert.False(Take(statuses));
            listener.Stop();
        }

        [Fact]
        public void Reconnect_AfterTncClosesLink_SendsOnNewConnection()
        {
            var listener = Listen();
            var client = new KISS_Client();
            var statuses = new BlockingCollection<bool>();
            client.AssignStatusCallback(statuses.Add);
            Assert.True(client.Connect("127.0.0.1", PortOf(listener)));
            var first = Accept(listener);
            Assert.True(Take(statuses));
            client.StartRX(frame => true);
            // Half a second apart from the once-a-second reconnect poll.
            Thread.Sleep(500);
            // Closing the accepted stream ends the link from the TNC side; the next Accept waits
            // for the client to connect again.
            first.Close();

            var second = Accept(listener);
            Assert.True(Take(statuses));
            client.Send(new byte[] { 0x01 });
            Assert.Equal(new byte[] { 0xC0, 0x00, 0x01, 0xC0 }, ReadBytes(second, 4));
            listener.Stop();
        }

        [Fact]
        public void Send_WhileLinkIsDown_DropsFrame_AndReconnectsOnceTncListens()
        {
            var port = FreePort();
            var client = new KISS_Client();
            var statuses = new BlockingCollection<bool>();
            client.AssignStatusCallback(statuses.Add);
            // StartRX is still started after a failed Connect, and the test then expects the
            // client to reach the port once it listens.
            Assert.False(client.Connect("127.0.0.1", port));
            client.StartRX(frame => true);
            client.Send(new byte[] { 0x01 });

            var listener = Listen(port);
            var tnc = Accept(listener);
            // False statuses from reconnect attempts made before the listener started are skipped
            // until a true one arrives.
            while (!Take(statuses))
            {
            }
            client.Send(new byte[] { 0x02 });
            // Reading exactly 4 bytes that hold 0x02 shows that the frame 0x01, sent while the
            // link was down, never reached the TNC.
            Assert.Equal(new byte[] { 0xC0, 0x00, 0x02, 0xC0 }, ReadBytes(tnc, 4));
            listener.Stop();
        }

        [Fact]
        public void ResolveAssembly_ReturnsLoadedAssemblyOfAnyVersion_AndNullForUnknownName()
        {
            // The name matches while the version differs, and the already loaded assembly is still
            // returned.
            Assert.Same(typeof(KISS_Client).Assembly,
                AssemblyLoader.ResolveAssembly(null, new ResolveEventArgs("DigipeaterGUI, Version=9.9.9.9")));
            Assert.Null(AssemblyLoader.ResolveAssembly(null, new ResolveEventArgs("NoSuchAssembly, Version=1.0.0.0")));
        }
    }
}
