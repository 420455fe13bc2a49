// Stand-in for the communication library's request task. The stand-in driver answers a request
// before it returns its task, so the task keeps that answer and hands it to each handler of its
// kind as the handler is added.
using System;
using System.Diagnostics;

using com.garrarel.snowstorm.communication.messaging.exceptions;

namespace com.garrarel.snowstorm.communication.task
{
    public class RequestTask<TRequest, TResponse>
    {
        private readonly StackTrace sentFrom;
        private bool answered;
        private TResponse response;
        private ClientServerException exception;

        /// <param name="channel">the channel the request goes out on; not kept by this stand-in</param>
        public RequestTask(TRequest request, long id, StackTrace sentFrom, CommunicationChannel channel)
        {
            Request = request;
            this.sentFrom = sentFrom;
        }

        public TRequest Request { get; private set; }

        public void AddResponseHandler(Action<TResponse> handler)
        {
            if (answered && exception == null)
                handler(response);
        }

        public void AddClientExceptionHandler(Action<ClientException> handler)
        {
            if (exception is ClientException)
                handler((ClientException) exception);
        }

        public void AddServerExceptionHandler(Action<ServerException> handler)
        {
            if (exception is ServerException)
                handler((ServerException) exception);
        }

        public string BuildExceptionErrorMessage(ClientServerException exception)
        {
            return string.Format("{0}\nrequest: {1}\nsent from:\n{2}", exception.Message, Request, sentFrom);
        }

        internal void Answer(TResponse response, ClientServerException exception)
        {
            this.response = response;
            this.exception = exception;
            answered = true;
        }
    }
}
