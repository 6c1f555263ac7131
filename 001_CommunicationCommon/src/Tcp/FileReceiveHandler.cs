using System.IO;
using System.Text;
using Communication.Common;
using Communication.Model;
using DotNetty.Buffers;
using DotNetty.Transport.Channels;
using Newtonsoft.Json.Linq;
using NLog;

namespace Communication.Tcp
{
    /// <summary>
    /// One connection of the file server: a header frame {uuid, filename, filesize}, then that many
    /// bytes in frames, then the next file's header; the files are saved under the transfer's SavePath.
    /// </summary>
    public class FileReceiveHandler : SimpleChannelInboundHandler<IByteBuffer>
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private TransferInfo trans;
        private FileStream file;
        private long fileLeft;
        private long received;

        protected override void ChannelRead0(IChannelHandlerContext ctx, IByteBuffer msg)
        {
            if (file == null)
            {
                var header = JObject.Parse(msg.ToString(Encoding.UTF8));
                trans = TransManager.Queue.Find(header["uuid"].Value<string>());
                if (trans == null)
                {
                    _logger.Warn("no transfer for " + header);
                    ctx.CloseAsync();
                    return;
                }
                trans.TranState = EmTransState.Transmitting;
                Directory.CreateDirectory(trans.SavePath);
                file = File.Create(Path.Combine(trans.SavePath, Path.GetFileName(header["filename"].Value<string>())));
                fileLeft = header["filesize"].Value<long>();
            }
            else
            {
                int count = msg.ReadableBytes;
                msg.ReadBytes(file, count);
                fileLeft -= count;
                received += count;
            }
            if (file != null && fileLeft <= 0)
            {
                file.Dispose();
                file = null;
                if (received >= trans.Package.Size)
                {
                    TransManager.Instance.Finish(trans);
                    ctx.CloseAsync();
                }
            }
        }

        public override void ChannelInactive(IChannelHandlerContext context)
        {
            file?.Dispose();
            if (trans != null && trans.TranState == EmTransState.Transmitting)
            {
                _logger.Warn("file channel closed before the end " + trans);
                TransManager.Instance.Finish(trans, EmTransState.Failed);
            }
            base.ChannelInactive(context);
        }
    }
}
