// Stand-in for the communication library's driver, the link to the server. The server is not
// rebuilt: the caller hands in a delegate that answers each request with a response, or throws a
// ClientException or a ServerException, and pushes notifications itself.
using System;
using System.Collections.Generic;
using System.Diagnostics;

using com.garrarel.snowstorm.communication.messaging.exceptions;
using com.garrarel.snowstorm.communication.task;

using allalor.common.id;

namespace com.garrarel.snowstorm.communication.driver
{
    public class CommunicationDriverBase
    {
        private readonly Func<object, object> server;
        private readonly List<Action<object>> notificationListeners = new List<Action<object>>();

        public CommunicationDriverBase(Func<object, object> server)
        {
            this.server = server;
        }

        public void AddNotificationListener<T>(Action<T> listener)
        {
            notificationListeners.Add(notification =>
                {
                    if (notification is T)
                        listener((T) notification);
                });
        }

        /// <summary>
        /// Hands a notification from the server to the listeners of its type.
        /// </summary>
        public void PushNotification(object notification)
        {
            foreach (var listener in notificationListeners.ToArray())
                listener(notification);
        }

        /// <summary>
        /// Asks the server at once; the task keeps the answer for the handlers added to it.
        /// </summary>
        public RequestTask<TRequest, TResponse> SendMessage<TRequest, TResponse>(TRequest request, CommunicationChannel channel)
        {
            if (!channel.Connected)
                throw new InvalidOperationException("the channel is not connected");

            var task = new RequestTask<TRequest, TResponse>(request, UniqueId.Next, new StackTrace(true), channel);
            try
            {
                task.Answer((TResponse) server(request), null);
            }
            catch (ClientServerException exception)
            {
                task.Answer(default(TResponse), exception);
            }
            return task;
        }
    }
}
