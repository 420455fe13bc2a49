using com.garrarel.snowstorm.communication.messaging.exceptions;
using com.garrarel.snowstorm.rpc.messaging;

namespace com.garrarel.snowstorm.rpc.exception
{
    /// <summary>
    /// A request made offline that was neither sent nor queued.
    /// </summary>
    public class UnhandledOfflineRequestException : AppException
    {
        public UnhandledOfflineRequestException(RemoteProcedureRequest request)
            : base(string.Format("offline request not queued: {0}", request))
        {
        }
    }
}
