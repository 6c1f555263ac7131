using System.Diagnostics;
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
    /// bytes in frames, then the next file's header; the files are saved under the transfer's SavePath, and the
    /// last one opened when the phone asked for SaveAndOpen. A cancelled transfer's connection is closed, and a
    /// file that the connection's end cuts short is not kept.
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
            if (trans != null && trans.TranState == EmTransState.Cancel)
            {
                ctx.CloseAsync();
                return;
            }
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
                trans.SaveAsFileName = Path.Combine(trans.SavePath, Path.GetFileName(header["filename"].Value<string>()));
                file = File.Create(trans.SaveAsFileName);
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
                    if (trans.TransAction == EmTransAction.SaveAndOpen)
                    {
                        Process.Start(trans.SaveAsFileName);
                    }
                }
            }
        }

        public override void ChannelInactive(IChannelHandlerContext context)
        {
            if (file != null)
            {
                file.Dispose();
                File.Delete(trans.SaveAsFileName);
            }
            if (trans != null && trans.TranState == EmTransState.Transmitting)
            {
                _logger.Warn("file channel closed before the end " + trans);
                TransManager.Instance.Finish(trans, EmTransState.Failed);
            }
            base.ChannelInactive(context);
        }
    }
}
