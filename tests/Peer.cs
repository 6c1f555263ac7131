/*
 * Plays the phone side in tests: it listens on a free loopback port, accepts one connection on
 * first use, and reads and writes frames with BlueToothClient's own framing helpers.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Communication.BlueTooth;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>A loopback listener that plays the phone's end of a channel, one frame at a time.</summary>
    public sealed class Peer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port, which is read back through Port.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private NetworkStream stream;

        public Peer()
        {
            listener.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public NetworkStream Accept()
        {
            // Only the first call accepts; later calls reuse the cached stream.
            if (stream == null)
            {
                var accept = listener.AcceptTcpClientAsync();
                Assert.True(accept.Wait(10000), "no connection");
                stream = accept.Result.GetStream();
                // Caps each blocking read at ten seconds so a silent client fails the test instead
                // of hanging it.
                stream.ReadTimeout = 10000;
            }
            return stream;
        }

        public byte[] ReadFrame()
        {
            return BlueToothClient.ReadFrameBytes(Accept());
        }

        public JObject Read()
        {
            return JObject.Parse(Encoding.UTF8.GetString(ReadFrame()));
        }

        public void Write(JObject message)
        {
            BlueToothClient.WriteFrame(Accept(), message.ToString());
        }

        public void Dispose()
        {
            stream?.Dispose();
            listener.Stop();
        }
    }
}
