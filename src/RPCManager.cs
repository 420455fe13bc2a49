/*
 * Turns provider calls into remote procedure requests sent over the main communication driver and
 * channel, and hands inbound notifications, responses and exceptions to an RPCRouter. SendRequest
 * builds a request from the provider's registered class name and a RequestInfo. If the main
 * channel is disconnected, the request is queued, turned into a synthetic exception routed
 * locally, or dropped; otherwise it is sent and response and exception handlers are attached.
 * Queued requests wait in RPCRequestQueue until SendQueuedRequest runs while connected. The
 * notification listener is attached at construction, or deferred until a main driver is set if
 * none exists yet.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Timers;

using com.garrarel.snowstorm.communication;
using com.garrarel.snowstorm.communication.driver;
using com.garrarel.snowstorm.communication.messaging.exceptions;
using com.garrarel.snowstorm.communication.task;

using com.garrarel.snowstorm.rpc.exception;
using com.garrarel.snowstorm.rpc.messaging;
using com.garrarel.snowstorm.rpc.request;
using com.garrarel.snowstorm.rpc.router;
using com.garrarel.snowstorm.rpc.utils;

using allalor.common.id;
using allalor.common.log;
using allalor.common.patterns;
using allalor.common.typeregistry;
using allalor.common.task.result;

using AppException = com.garrarel.snowstorm.communication.messaging.exceptions.AppException;
using allalor.common.utils;

namespace com.garrarel.snowstorm.rpc
{  
    public class RPCManager : Singleton<RPCManager>
    {
        #region Constructors

        public RPCManager()
        {
            this.rpcRouter = new RPCRouter();
            RPCRequestQueue = new RemoteProcedureRequestQueue();
            EnableLogging = true;
            HandleResponsesAndExceptions = true;
            // Runs after the router and flags are set, because when a main driver already exists
            // notifications can arrive as soon as the listener is added, and
            // OnRemoteProcedureNotification reads both.
            AddNotificationListener();
        }

        #endregion

        #region Public Properties

        public RemoteProcedureRequestQueue RPCRequestQueue { get; private set; }

        public bool EnableLogging { get; set; }

        /// <summary>
        /// The constructor leaves this false, so an offline request that is not queued is only
        /// logged, or silently dropped when logging is off.
        /// </summary>
        public bool DispatchExceptionsOnUnhandledOfflineRequest { get; set; }

        public bool HandleResponsesAndExceptions { get; set; }

        #endregion

        #region Private Fields

        private bool isNotificationListenerAdded;
        private RPCRouter rpcRouter;
        private Timer timer;

        #endregion

        #region Public Methods

        private void AddNotificationListener()
        {
            if (Communication.MainDriver == null)
            {
                // The lambda stays subscribed to OnMainDriverSet, so each driver passed through
                // that event receives the listener.
                Action<CommunicationDriverBase> setNotificationListener = driver =>
                    {
                        driver.AddNotificationListener<RemoteProcedureNotification>(OnRemoteProcedureNotification);
                    };
                Communication.OnMainDriverSet += setNotificationListener;
            }
            else
            {
                Communication.MainDriver.AddNotificationListener<RemoteProcedureNotification>(OnRemoteProcedureNotification);
            }
        }


        private void OnRemoteProcedureNotification(RemoteProcedureNotification notification)
        {
            if (EnableLogging)
                Log.Info("inbound notification:\n=> {0}", notification);
            rpcRouter.RouteNotification(notification);
        }


        public void Register(object provider)
        {
            rpcRouter.Register(provider);
        }


        /// <summary>
        /// Returns null whenever the channel is disconnected, whether the request was queued or
        /// not, and also when sending throws; callers must check for null.
        /// </summary>
        public RequestTask<RemoteProcedureRequest, RemoteProcedureResponse> SendRequest(object provider, RequestInfo requestInfo)
        {
            if (provider == null)
                throw new ArgumentNullException("provider");
            if (requestInfo == null)
                throw new ArgumentNullException("requestInfo");

            var request = new RemoteProcedureRequest();
            request.providerCName = TypeRegistry.GetRegisteredClassName(provider.GetType());
            request.procedureName = requestInfo.ProcedureName;
            // Copies the parameters into a new list, so a null ServerParameters yields an empty
            // list rather than a null one.
            request.parameters = new List<object>(requestInfo.ServerParameters ?? new object[0]);

            RequestTask<RemoteProcedureRequest, RemoteProcedureResponse> task = null;
            if (!Communication.MainChannel.Connected)
            {
                OfflineRequest(request, requestInfo.QueueOfflineRequest);
            }
            else
            {
                task = OnlineRequest(request);
            }
            return task;
        }


        /// <summary>
        /// this function is called when snowstorm is connected; if there is any queue any request
        /// from the queue are sent
        /// </summary>
        public void SendQueuedRequest()
        {
            if (!Communication.MainChannel.Connected)
                return;

            // Requests leave the queue only in FIFO order; the loop stops at the first one that
            // fails to send.
            while (!RPCRequestQueue.IsEmpty())
            {
                // Peek first, dequeue only after a successful send, so a failed request stays at
                // the head. Example: with A, B, C queued and B failing, A is removed and B, C
                // remain for the next call.
                var request = RPCRequestQueue.Peek();
                if (OnlineRequest(request) != null)
                    //request have been sucessfully handled so we dequeu
                    RPCRequestQueue.Dequeue();
                else
                    // failed to send request let's exit the function 
                    // it will be called again when a succesfull request is handled 
                    return;
            }
        }


        private void OfflineRequest(RemoteProcedureRequest request, bool queueOfflineRequest)
        {
            if (queueOfflineRequest)
            {
                if (EnableLogging)
                    Log.Info("offline request queued:\n=> {0}", request);
                RPCRequestQueue.Enqueue(request);
            }
            else
            {
                if (DispatchExceptionsOnUnhandledOfflineRequest)
                {
                    // Builds the same FakeExceptionResponse shape that SetupRequestTask produces
                    // for real client and server exceptions, so the router handles both paths
                    // alike.
                    var exception = new FakeExceptionResponse(request.providerCName, request.procedureName,
                                                              new UnhandledOfflineRequestException(request));
                    // This task is never sent; it exists only so RouteException has a task with a
                    // fresh id and the caller's stack trace to pair with the exception.
                    var task = new RequestTask<RemoteProcedureRequest, RemoteProcedureResponse>(request, UniqueId.Next,
                                                                                                new StackTrace(), null);
                    rpcRouter.RouteException(exception, task);
                }
                else if (EnableLogging)
                    Log.Info("offline request discarded:\n=> {0}", request);
            }
        }


        private RequestTask<RemoteProcedureRequest, RemoteProcedureResponse> OnlineRequest(RemoteProcedureRequest request)
        {
            if (EnableLogging)
                Log.Info("outbound request:\n=> {0}", request);
            RequestTask<RemoteProcedureRequest, RemoteProcedureResponse> task = null;
            try
            {
                // Any exception from sending or attaching handlers is logged and becomes a null
                // result, which SendQueuedRequest reads as a failed send.
                task = Communication.MainDriver.SendMessage<RemoteProcedureRequest, RemoteProcedureResponse>(request, Communication.MainChannel);
                SetupRequestTask(task);
            }
            catch (Exception e)
            {                
                Log.Error(e.ToString());
                task = null;
            }
            return task;
        }


        private void SetupRequestTask(RequestTask<RemoteProcedureRequest, RemoteProcedureResponse> task)
        {
            //see these two handlers as one, although they are used on two different places
            Action<ClientServerException> handleClientServerException = exception =>
                {
                    if (EnableLogging)
                        Log.Error("inbound exception:\n=> {0}", task.BuildExceptionErrorMessage(exception));
                    // Names are taken from the task's original request, so the routed exception
                    // carries the provider and procedure that were called.
                    var originalRequest = task.Request;
                    var exceptionResponse = new FakeExceptionResponse(originalRequest.providerCName,
                                                                          originalRequest.procedureName, exception);
                    rpcRouter.RouteException(exceptionResponse, task);
                };

            // The versioning provider always gets handlers, even when HandleResponsesAndExceptions
            // is false; other providers then get none, and their responses and exceptions never
            // reach the router.
            if (task.Request.providerCName == "com.garrarel.snowstorm.core.module.versioning.VersioningModule" || HandleResponsesAndExceptions)
            {
                task.AddResponseHandler(delegate(RemoteProcedureResponse response)
                        {
                            if (EnableLogging)
                                Log.Info("inbound response:\n=> {0}", response.ToString());
                            // Stamps the request's procedure and provider names onto the response
                            // before routing, so the router gets the names the request was sent
                            // with.
                            response.procedureName = task.Request.procedureName;
                            response.providerCName = task.Request.providerCName;
                            rpcRouter.RouteResponse(response, task);
                        });

                // Client and server exceptions share one handler, so both are logged and routed
                // the same way.
                task.AddClientExceptionHandler(delegate(ClientException exception)
                        {
                            handleClientServerException(exception);
                        });
                task.AddServerExceptionHandler(delegate(ServerException exception)
                        {
                            handleClientServerException(exception);
                        });
            }
        }


        public void DumpRoutes()
        {
            rpcRouter.Dump();
        }


        public void DumpRequestQueue()
        {
            RPCRequestQueue.Dump();
        }

        #endregion
    }
}
