// Stand-in for the phone and its app (a device these machines lack). It listens for the PC's
// Bluetooth link where BlueToothDevices.txt points and answers the hello as its last argument says: as a
// phone that accepts (the default), with its address, command, file and video ports and codec, or that
// refuses, cancels, is busy with another PC, or never answers. It serves the command channel, confirming
// each file the PC offers and keeping the file that then arrives on its file port in a folder, and stops
// a transfer that the PC cancels; on a line typed at it, it offers a file to the PC, cancels the transfer
// under way, or sends the navbar setting or game mode message. It shows no video: the video port is only told.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Communication.BlueTooth;
using Communication.Model;
using Communication.Util;
using Newtonsoft.Json.Linq;

namespace PhoneStandIn
{
    internal static class Program
    {
        private static IPEndPoint bluetooth;
        private static int commandPort, filePort, videoPort, codec;
        private static string saveFolder;
        private static Stream command;
        private static IPAddress pcAddress;
        private static int pcFilePort;
        private static readonly ConcurrentDictionary<string, string> offers = new ConcurrentDictionary<string, string>();
        private static readonly ConcurrentDictionary<string, bool> cancelled = new ConcurrentDictionary<string, bool>();
        private static readonly Dictionary<string, EmBlueStateType> answers = new Dictionary<string, EmBlueStateType>
        {
            ["accept"] = EmBlueStateType.ACCEPTED,
            ["refuse"] = EmBlueStateType.REJECTED,
            ["cancel"] = EmBlueStateType.CANCELED,
            ["busy"] = EmBlueStateType.INUSED,
        };
        private static string answer;
        /// <summary>The uuid of the transfer under way, either way; a typed cancel tells the PC, which then closes its file channel.</summary>
        private static string current;

        private static int Main(string[] args)
        {
            answer = args.Length == 7 ? args[6] : "accept";
            if (args.Length < 6 || args.Length > 7 || (answer != "none" && !answers.ContainsKey(answer)))
            {
                Console.WriteLine("usage: Phone <bluetooth host:port> <command port> <file port> <video port> <codec> <save folder> [accept|refuse|cancel|busy|none]");
                return 1;
            }
            int colon = args[0].LastIndexOf(':');
            bluetooth = new IPEndPoint(IPAddress.Parse(args[0].Substring(0, colon)), int.Parse(args[0].Substring(colon + 1)));
            commandPort = int.Parse(args[1]);
            filePort = int.Parse(args[2]);
            videoPort = int.Parse(args[3]);
            codec = int.Parse(args[4]);
            saveFolder = Directory.CreateDirectory(args[5]).FullName;
            Serve(bluetooth.Port, BluetoothLink);
            Serve(commandPort, CommandChannel);
            Serve(filePort, FileChannel);
            Console.WriteLine("ready; type: offer <file> open|desk, cancel, navbar 0|1, game on|off");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    Execute(line.Trim().Split(new[] { ' ' }, 2));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static void Serve(int port, Action<Stream, IPEndPoint> handler)
        {
            var listener = new TcpListener(bluetooth.Address, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() =>
                    {
                        try
                        {
                            handler(client.GetStream(), (IPEndPoint)client.Client.RemoteEndPoint);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                        }
                        client.Close();
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private static void BluetoothLink(Stream link, IPEndPoint pc)
        {
            string json;
            while ((json = BlueToothClient.ReadFrame(link)) != null)
            {
                Console.WriteLine("bluetooth: " + json);
                var hello = JObject.Parse(json);
                if ((int)hello["type"] == (int)EmPackageType.Send_Hello && answer != "none")
                {
                    pcFilePort = (int)hello["fileport"];
                    var reply = new JObject { ["type"] = (int)EmPackageType.Send_Hello, ["status"] = (int)answers[answer] };
                    if (answer == "busy")
                    {
                        reply["name"] = "another PC";
                    }
                    else if (answer == "accept")
                    {
                        reply["ip"] = bluetooth.Address.ToString();
                        reply["port"] = videoPort.ToString();
                        reply["commandport"] = commandPort.ToString();
                        reply["fileport"] = filePort;
                        reply["nettype"] = (int)EmWifiWay.LocalNetWork;
                        reply["codec"] = codec;
                    }
                    Send(link, reply);
                }
            }
        }

        private static void CommandChannel(Stream channel, IPEndPoint pc)
        {
            command = channel;
            pcAddress = pc.Address;
            string json;
            while ((json = BlueToothClient.ReadFrame(channel)) != null)
            {
                Console.WriteLine("command: " + json);
                var message = JObject.Parse(json);
                var type = (EmPackageType)(int)message["type"];
                if (type == EmPackageType.Enum_File)
                {
                    current = (string)message["uuid"];
                    Send(channel, new JObject { ["type"] = (int)EmPackageType.Trans_Confirm, ["status"] = (int)EmTransferAction.CONFIRM, ["uuid"] = message["uuid"], ["filename"] = message["filename"] });
                }
                else if (type == EmPackageType.Trans_Confirm && (int)message["status"] == (int)EmTransferAction.CONFIRM)
                {
                    string uuid = (string)message["uuid"];
                    new Thread(() =>
                    {
                        try
                        {
                            SendToPc(uuid);
                        }
                        catch (IOException)
                        {
                            Console.WriteLine("the PC closed the file channel, stopped " + uuid);
                        }
                    }) { IsBackground = true }.Start();
                }
                else if (type == EmPackageType.Trans_Notice && (int)message["status"] == (int)EmTransferAction.CANCEL)
                {
                    string path;
                    cancelled[(string)message["uuid"]] = true;
                    offers.TryRemove((string)message["uuid"], out path);
                }
            }
        }

        /// <summary>
        /// Each file: a header frame {uuid, filename, filesize}, then its bytes; kept in the save folder.
        /// A file that the PC's closing of the channel cuts short is not kept.
        /// </summary>
        private static void FileChannel(Stream channel, IPEndPoint pc)
        {
            byte[] frame;
            while ((frame = ReadOrEnd(channel)) != null)
            {
                var header = JObject.Parse(System.Text.Encoding.UTF8.GetString(frame));
                current = (string)header["uuid"];
                string path = Path.Combine(saveFolder, Path.GetFileName((string)header["filename"]));
                long left = (long)header["filesize"];
                using (var file = File.Create(path))
                {
                    while (left > 0 && (frame = ReadOrEnd(channel)) != null)
                    {
                        file.Write(frame, 0, frame.Length);
                        left -= frame.Length;
                    }
                }
                if (left > 0)
                {
                    File.Delete(path);
                    Console.WriteLine("file channel closed, dropped " + path);
                    return;
                }
                Console.WriteLine("saved " + path);
            }
        }

        /// <summary>The next frame; null once the PC has closed the channel, gently or not.</summary>
        private static byte[] ReadOrEnd(Stream channel)
        {
            try
            {
                return BlueToothClient.ReadFrameBytes(channel);
            }
            catch (IOException)
            {
                return null;
            }
        }

        private static void SendToPc(string uuid)
        {
            string path;
            if (!offers.TryRemove(uuid, out path))
            {
                return;
            }
            current = uuid;
            using (var client = new TcpClient())
            {
                client.Connect(pcAddress, pcFilePort);
                var channel = client.GetStream();
                Send(channel, new JObject { ["uuid"] = uuid, ["filename"] = Path.GetFileName(path), ["filesize"] = new FileInfo(path).Length });
                using (var file = File.OpenRead(path))
                {
                    var buffer = new byte[64 * 1024];
                    int read;
                    while (!cancelled.ContainsKey(uuid) && (read = file.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        BlueToothClient.WriteFrame(channel, buffer, read);
                    }
                }
            }
            Console.WriteLine((cancelled.ContainsKey(uuid) ? "stopped " : "sent ") + path);
        }

        private static void Execute(string[] words)
        {
            if (words[0] == "offer")
            {
                int space = words[1].LastIndexOf(' ');
                string path = Path.GetFullPath(words[1].Substring(0, space));
                string uuid = Guid.NewGuid().ToString("N");
                offers[uuid] = path;
                Send(command, new JObject
                {
                    ["type"] = (int)EmPackageType.Enum_File,
                    ["uuid"] = uuid,
                    ["filename"] = Path.GetFileName(path),
                    ["filesize"] = new FileInfo(path).Length,
                    ["count"] = 1,
                    ["action"] = (int)(words[1].Substring(space + 1) == "desk" ? EmTransAction.SaveToDesk : EmTransAction.SaveAndOpen),
                    ["md5"] = path.GetMd5FromFile(),
                });
            }
            else if (words[0] == "cancel")
            {
                Send(command, new JObject { ["type"] = (int)EmPackageType.Trans_Notice, ["status"] = (int)EmTransferAction.CANCEL, ["uuid"] = current });
            }
            else if (words[0] == "navbar")
            {
                Send(command, new JObject { ["type"] = (int)EmPackageType.Setting_Config, ["navbar"] = words[1] });
            }
            else if (words[0] == "game")
            {
                Send(command, new JObject { ["type"] = (int)EmPackageType.Game_Mode, ["mode"] = words[1] == "on" });
            }
        }

        private static void Send(Stream stream, JObject message)
        {
            lock (stream)
            {
                BlueToothClient.WriteFrame(stream, message.ToString(Newtonsoft.Json.Formatting.None));
            }
        }
    }
}
