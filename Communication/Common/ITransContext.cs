using Communication.Model;

namespace Communication.Common
{
    /// <summary>The messages of one kind of transfer session, which TransManager drives.</summary>
    public interface ITransContext
    {
        void SendAcceptPackage(TransferInfo trans);
        void SendRejectPackage(TransferInfo trans);
        void SendCancelPackage(TransferInfo trans);
        void StartPackageTrans(TransferInfo trInfo);
        void SendHelloWhenConntected(ShareEndUser btep, bool isretry);
        void OnMsgFileAccepted(TransferInfo trinfo);
    }
}
