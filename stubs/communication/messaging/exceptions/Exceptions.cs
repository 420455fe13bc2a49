// Stand-in for the communication library's exception types.
using System;

namespace com.garrarel.snowstorm.communication.messaging.exceptions
{
    public class AppException : Exception
    {
        public AppException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// An error answered for a request.
    /// </summary>
    public class ClientServerException : AppException
    {
        public ClientServerException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The request was refused as the client's fault.
    /// </summary>
    public class ClientException : ClientServerException
    {
        public ClientException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The server failed while running the request.
    /// </summary>
    public class ServerException : ClientServerException
    {
        public ServerException(string message) : base(message)
        {
        }
    }
}
