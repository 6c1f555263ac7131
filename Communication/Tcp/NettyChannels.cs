/*
 * Builds DotNetty TCP channels, both outgoing connections and a listening server, on one shared
 * group of two event-loop threads. Each channel gets the same length framing in front of its
 * handler. CommandChannelHandler is one such handler: it passes each command frame to the
 * CommunicationLayer as UTF-8 text and reports the channel's end to WifiWraper.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using DotNetty.Buffers;
using DotNetty.Codecs;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;

namespace Communication.Tcp
{
    /// <summary>
    /// The TCP channels to the phone: one frame is a 4-byte big-endian length and its body, a JSON
    /// message in UTF-8 or a piece of a file.
    /// </summary>
    public static class NettyChannels
    {
        private static readonly IEventLoopGroup group = new MultithreadEventLoopGroup(2);

        public static Task<IChannel> ConnectAsync(string ip, int port, IChannelHandler handler)
        {
            // Nagle's delay is off, so small command frames go out at once; IPAddress.Parse throws
            // before any connect when ip is not an address.
            return new Bootstrap().Group(group).Channel<TcpSocketChannel>()
                .Option(ChannelOption.TcpNodelay, true)
                .Handler(new ActionChannelInitializer<ISocketChannel>(ch => AddFraming(ch.Pipeline, handler)))
                .ConnectAsync(new IPEndPoint(IPAddress.Parse(ip), port));
        }

        public static Task<IChannel> ListenAsync(int port, Func<IChannelHandler> handler)
        {
            return new ServerBootstrap().Group(group, group).Channel<TcpServerSocketChannel>()
                .ChildHandler(new ActionChannelInitializer<ISocketChannel>(ch => AddFraming(ch.Pipeline, handler())))
                .BindAsync(port);
        }

        public static IByteBuffer Frame(string json)
        {
            // Only the body is built here; LengthFieldPrepender adds the 4-byte length on write.
            return Unpooled.WrappedBuffer(Encoding.UTF8.GetBytes(json));
        }

        private static void AddFraming(IChannelPipeline pipeline, IChannelHandler handler)
        {
            // Reads the length from the first 4 bytes and then strips them, so handlers see only
            // the body; a frame over 16 MB fails to decode.
            pipeline.AddLast(new LengthFieldBasedFrameDecoder(16 * 1024 * 1024, 0, 4, 0, 4));
            pipeline.AddLast(new LengthFieldPrepender(4));
            pipeline.AddLast(handler);
        }
    }

    /// <summary>Hands each JSON message of a phone's command channel to the CommunicationLayer.</summary>
    public class CommandChannelHandler : SimpleChannelInboundHandler<IByteBuffer>
    {
        private readonly Model.ShareEndUser user;

        public CommandChannelHandler(Model.ShareEndUser user)
        {
            this.user = user;
        }

        protected override void ChannelRead0(IChannelHandlerContext ctx, IByteBuffer msg)
        {
            CommunicationLayer.Instance.OnCommandMessage(user, msg.ToString(Encoding.UTF8));
        }

        public override void ChannelInactive(IChannelHandlerContext context)
        {
            Wifi.WifiWraper.GetInstance().OnCommandChannelClosed(user, context.Channel);
            base.ChannelInactive(context);
        }
    }
}
