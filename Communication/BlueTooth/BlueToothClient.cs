/*
 * Frames JSON messages on one phone's Bluetooth stream. The constructor starts a reader thread
 * that hands each incoming frame to BlueToothDevice.OnMessage until the stream ends or fails. Send
 * writes whole frames under a lock on the link, so frames from different threads never interleave.
 * DisConnect marks the client as closing before it closes the link, so the reader, woken by the
 * closed link, does not report a lost link.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using BlueToothStack;
using Communication.Model;
using NLog;

namespace Communication.BlueTooth
{
    /// <summary>The Bluetooth link to one phone: one JSON message a frame (4-byte big-endian length, UTF-8) both ways.</summary>
    public class BlueToothClient
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly ShareEndUser user;
        private readonly BtLink link;
        /// <summary>
        /// DisConnect writes this on its own thread, and the reader thread reads it after its loop
        /// ends.
        /// </summary>
        private volatile bool closing;

        /// <summary>Set once the phone has answered the hello.</summary>
        internal bool Answered;

        internal BlueToothClient(ShareEndUser user, BtLink link)
        {
            this.user = user;
            this.link = link;
            // The thread is a background thread, so an open link does not keep the process alive.
            new Thread(ReadLoop) { IsBackground = true, Name = "bluetooth " + user }.Start();
        }

        internal void Send(string json)
        {
            lock (link)
            {
                WriteFrame(link.Stream, json);
            }
        }

        public void DisConnect()
        {
            closing = true;
            // The user's reference is cleared only while it still points at this client, so a
            // client from a later connect is kept.
            if (user.BlueClient == this)
            {
                user.BlueClient = null;
            }
            link.Close();
        }

        private void ReadLoop()
        {
            try
            {
                string json;
                // A null result means the stream ended during a header or a body.
                while ((json = ReadFrame(link.Stream)) != null)
                {
                    try
                    {
                        BlueToothDevice.GetInstance().OnMessage(this, user, json);
                    }
                    catch (Exception ex)
                    {
                        // A frame whose handling throws is only logged, and the loop goes on to
                        // the next frame.
                        _logger.Error(ex, json);
                    }
                }
            }
            catch (IOException ex)
            {
                _logger.Info(ex.Message);
            }
            catch (ObjectDisposedException)
            {
            }
            // When closing is false, the link ended without a DisConnect call.
            if (!closing)
            {
                BlueToothDevice.GetInstance().OnLinkLost(user);
            }
        }

        public static void WriteFrame(Stream stream, string json)
        {
            var body = Encoding.UTF8.GetBytes(json);
            WriteFrame(stream, body, body.Length);
        }

        public static void WriteFrame(Stream stream, byte[] body, int count)
        {
            // HostToNetworkOrder and then BitConverter give big-endian bytes on any host. For
            // example, a count of 300 is written as 00 00 01 2C.
            stream.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(count)), 0, 4);
            stream.Write(body, 0, count);
            stream.Flush();
        }

        /// <summary>Null once the stream has ended.</summary>
        public static string ReadFrame(Stream stream)
        {
            var body = ReadFrameBytes(stream);
            return body == null ? null : Encoding.UTF8.GetString(body);
        }

        public static byte[] ReadFrameBytes(Stream stream)
        {
            var head = ReadExactly(stream, 4);
            return head == null ? null : ReadExactly(stream, IPAddress.NetworkToHostOrder(BitConverter.ToInt32(head, 0)));
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var data = new byte[count];
            for (int got = 0, read; got < count; got += read)
            {
                // Read can return fewer bytes than asked, so the loop keeps reading into the rest
                // of the buffer. A return of 0 means end of stream, and any partial frame is
                // dropped.
                if ((read = stream.Read(data, got, count - got)) == 0)
                {
                    return null;
                }
            }
            return data;
        }
    }
}
