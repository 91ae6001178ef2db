/*
 * Declares a one-way WCF operation carrying raw bytes; callers get no reply.
 */
using System.ServiceModel;
using Utils;

namespace Unet {
    [ServiceContract]
    public interface IRelay
    {
        [OperationContract(IsOneWay=true)]
        void OnMsg(byte[] data);
    }
} // namespace Unet
