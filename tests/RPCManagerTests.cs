/*
 * Drives RPCManager from end to end. Each test gets a fresh manager, a provider and a driver whose
 * Serve records every request and answers it. The tests then check what reached the provider's
 * handlers, the request queue or the console output. Communication, its channel and Console are
 * static and shared, so the tests run one at a time. The constructor resets the channel and sends
 * output into the instance's own writer.
 */
using System;
using System.Collections.Generic;
using System.IO;

using com.garrarel.snowstorm.communication;
using com.garrarel.snowstorm.communication.driver;
using com.garrarel.snowstorm.communication.messaging.exceptions;
using com.garrarel.snowstorm.rpc;
using com.garrarel.snowstorm.rpc.exception;
using com.garrarel.snowstorm.rpc.messaging;
using com.garrarel.snowstorm.rpc.request;
using Xunit;

// RPCManager, Communication and the console log are shared, static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace com.garrarel.snowstorm.core.module.versioning
{
    /// <summary>
    /// It sits in its own namespace, so its full name, which routes are keyed by, carries that
    /// namespace. Its replies are expected to reach it even when response handling is off.
    /// </summary>
    public class VersioningModule
    {
        public readonly List<object> Calls = new List<object>();

        [RPCResponse("sum")]
        private void OnSum(int total, List<int> values) { Calls.Add(total); }
    }
}

namespace com.garrarel.snowstorm.rpc.tests
{
    public class RPCManagerTests
    {
        /// <summary>
        /// Calls records each handler argument in arrival order, and the tests compare the list
        /// whole.
        /// </summary>
        private class Provider
        {
            public readonly List<object> Calls = new List<object>();

            [RPCResponse("sum")]
            private void OnSum(int total, List<int> values) { Calls.Add(total); Calls.Add(values); }

            /// <summary>
            /// Three attributes on one method give three exception routes.
            /// </summary>
            [RPCException("sum"), RPCException("fail"), RPCException("refuse")]
            private void OnError(AppException exception) { Calls.Add(exception); }

            [RPCNotification("news")]
            public void OnNews(string text) { Calls.Add(text); }
        }

        /// <summary>
        /// Log writes to Console, and Console is redirected here, so the tests can search what was
        /// logged.
        /// </summary>
        private readonly StringWriter log = new StringWriter();
        private readonly List<RemoteProcedureRequest> received = new List<RemoteProcedureRequest>();
        private readonly Provider provider = new Provider();
        private readonly CommunicationDriverBase driver;
        private readonly RPCManager manager;
        /// <summary>
        /// When true, Serve marks the channel as disconnected after taking a request, so that
        /// request is still answered but the next send finds the channel offline.
        /// </summary>
        private bool dropConnection;

        public RPCManagerTests()
        {
            Console.SetOut(log);
            // Set again because an earlier test may have left the shared channel offline.
            Communication.MainChannel.Connected = true;
            driver = new CommunicationDriverBase(Serve);
            Communication.MainDriver = driver;
            // A new manager, rather than the shared instance, keeps routes and the queue apart for
            // each test. It is made after the driver is set, and the first notification test still
            // expects it to receive that driver's pushes.
            manager = new RPCManager();
            manager.Register(provider);
        }

        // The server stand-in: "sum" returns the sum of the parameters and the parameters as a list
        // of longs, "fail" and "refuse" answer errors.
        private object Serve(object message)
        {
            var request = (RemoteProcedureRequest) message;
            received.Add(request);
            if (dropConnection)
                Communication.MainChannel.Connected = false;
            if (request.procedureName == "fail")
                throw new ServerException("server failed");
            if (request.procedureName == "refuse")
                throw new ClientException("request refused");
            var values = new List<object>();
            long sum = 0;
            foreach (var parameter in request.parameters)
            {
                // Convert.ToInt64 accepts both int and long parameters. The sum and the list hold
                // longs, which the handler must narrow.
                values.Add(Convert.ToInt64(parameter));
                sum += Convert.ToInt64(parameter);
            }
            // Two values come back, the sum and the list, and they become OnSum's two arguments.
            // For parameters 2 and 3L that is {5L, [2L, 3L]}.
            return new RemoteProcedureResponse { result = { sum, values } };
        }

        /// <summary>
        /// Because params follows the optional flag, a call that passes parameters must also pass
        /// the flag.
        /// </summary>
        private RequestInfo Info(string procedureName, bool queueOfflineRequest = false, params object[] parameters)
        {
            return new RequestInfo { ProcedureName = procedureName, ServerParameters = parameters, QueueOfflineRequest = queueOfflineRequest };
        }

        /// <summary>
        /// The provider name is FullName, the same name registration keys the routes by.
        /// </summary>
        private static RemoteProcedureNotification News(object provider, string text)
        {
            return new RemoteProcedureNotification
            {
                providerCName = provider.GetType().FullName, procedureName = "news", result = { text }
            };
        }

        [Fact]
        public void OnlineCallReachesServerAndResponseHandler()
        {
            Assert.NotNull(manager.SendRequest(provider, Info("sum", false, 2, 3L)));
            // With no ServerParameters, the server still receives an empty list, and the handler
            // gets 0 and an empty List<int>.
            Assert.NotNull(manager.SendRequest(provider, new RequestInfo { ProcedureName = "sum" }));

            Assert.Equal(typeof(Provider).FullName, received[0].providerCName);
            Assert.Equal("sum", received[0].procedureName);
            // The parameters reach the server with their own types: int 2 and long 3 stay
            // distinct.
            Assert.Equal(new List<object> { 2, 3L }, received[0].parameters);
            Assert.Empty(received[1].parameters);
            // The handler arguments come back narrowed: 5L becomes int 5 and the list of longs
            // becomes List<int>.
            Assert.Equal(new object[] { 5, new List<int> { 2, 3 }, 0, new List<int>() }, provider.Calls);
        }

        [Fact]
        public void ServerAndClientExceptionsReachExceptionHandler()
        {
            manager.SendRequest(provider, Info("fail"));
            manager.SendRequest(provider, Info("refuse"));

            Assert.IsType<ServerException>(provider.Calls[0]);
            Assert.IsType<ClientException>(provider.Calls[1]);
        }

        [Fact]
        public void NotificationReachesHandlerWhetherDriverIsSetBeforeOrAfter()
        {
            driver.PushNotification(News(provider, "before"));

            // With the main driver cleared, the late manager has no driver when it is made and is
            // expected to take lateDriver once that is set.
            Communication.MainDriver = null;
            var lateManager = new RPCManager();
            // It stays subscribed to OnMainDriverSet, so it must not log into the tests that follow.
            lateManager.EnableLogging = false;
            var lateProvider = new Provider();
            lateManager.Register(lateProvider);
            var lateDriver = new CommunicationDriverBase(Serve);
            Communication.MainDriver = lateDriver;
            lateDriver.PushNotification(News(lateProvider, "after"));

            Assert.Equal(new object[] { "before" }, provider.Calls);
            Assert.Equal(new object[] { "after" }, lateProvider.Calls);
        }

        [Fact]
        public void OfflineRequestIsQueuedAndSentOnceConnected()
        {
            Communication.MainChannel.Connected = false;
            // Offline with queueing asked for, SendRequest returns null and keeps the request.
            Assert.Null(manager.SendRequest(provider, Info("sum", true, 1)));
            Assert.Null(manager.SendRequest(provider, Info("sum", true, 2)));
            // While offline, this sends nothing and both requests stay queued.
            manager.SendQueuedRequest();

            Assert.Empty(received);
            // The queue is counted per provider name and procedure.
            Assert.Equal(2, manager.RPCRequestQueue.GetCount(typeof(Provider).FullName, "sum"));

            Communication.MainChannel.Connected = true;
            // The queued requests go out in order, so the handlers see 1 and then 2.
            manager.SendQueuedRequest();

            Assert.True(manager.RPCRequestQueue.IsEmpty());
            Assert.Equal(new object[] { 1, new List<int> { 1 }, 2, new List<int> { 2 } }, provider.Calls);
        }

        [Fact]
        public void QueuedRequestWhoseSendFailsStaysAtHead()
        {
            Communication.MainChannel.Connected = false;
            manager.SendRequest(provider, Info("sum", true, 1));
            manager.SendRequest(provider, Info("sum", true, 2));
            Communication.MainChannel.Connected = true;
            dropConnection = true;
            // The first queued send succeeds but drops the channel, so the second fails.
            manager.SendQueuedRequest();

            Assert.Single(received);
            // The request whose send failed stays at the head of the queue.
            Assert.Equal(new List<object> { 2 }, manager.RPCRequestQueue.Peek().parameters);
            // The driver's "not connected" message is logged.
            Assert.Contains("not connected", log.ToString());
        }

        [Fact]
        public void OfflineRequestNotQueuedIsDroppedOrDispatchedAsException()
        {
            Communication.MainChannel.Connected = false;
            // By default an offline request that is not queued is only logged: SendRequest returns
            // null, nothing is queued and no handler runs.
            Assert.Null(manager.SendRequest(provider, Info("sum")));

            Assert.True(manager.RPCRequestQueue.IsEmpty());
            Assert.Empty(provider.Calls);
            Assert.Contains("offline request discarded", log.ToString());

            // The same kind of request now reaches OnError as an UnhandledOfflineRequestException.
            manager.DispatchExceptionsOnUnhandledOfflineRequest = true;
            manager.SendRequest(provider, Info("sum"));

            Assert.IsType<UnhandledOfflineRequestException>(Assert.Single(provider.Calls));
        }

        [Fact]
        public void WithoutHandlingOnlyVersioningRepliesAreRouted()
        {
            var versioning = new core.module.versioning.VersioningModule();
            manager.Register(versioning);
            // With this off, the Provider's reply and its failure are expected to be dropped,
            // while the versioning module's reply still arrives.
            manager.HandleResponsesAndExceptions = false;

            manager.SendRequest(provider, Info("sum", false, 4));
            manager.SendRequest(provider, Info("fail"));
            manager.SendRequest(versioning, Info("sum", false, 4));

            Assert.Empty(provider.Calls);
            Assert.Equal(new object[] { 4 }, versioning.Calls);
        }

        [Fact]
        public void LoggingFollowsEnableLoggingAndDumpsListRoutesAndQueue()
        {
            manager.SendRequest(provider, Info("sum", false, 1));
            manager.SendRequest(provider, Info("fail"));
            driver.PushNotification(News(provider, "hi"));
            Communication.MainChannel.Connected = false;
            manager.SendRequest(provider, Info("sum", true, 7));
            manager.DumpRoutes();
            manager.DumpRequestQueue();

            // Each entry marks one kind of log line: the outbound and inbound traffic, the failure
            // message, the queued request, a route signature, and the queue dump with its count
            // and its typed parameter.
            foreach (var entry in new[] { "outbound request", "inbound response", "inbound exception", "server failed",
                                          "inbound notification", "offline request queued", "Void OnNews(String text)",
                                          "ProviderCName=\"" + typeof(Provider).FullName, "QueueCount=1", "Int32 7" })
                Assert.Contains(entry, log.ToString());

            // A new writer holds only what is written after logging is turned off. The handlers
            // here write nothing, so it must stay empty.
            var quiet = new StringWriter();
            Console.SetOut(quiet);
            manager.EnableLogging = false;
            Communication.MainChannel.Connected = true;
            manager.SendRequest(provider, Info("sum", false, 1));
            manager.SendRequest(provider, Info("fail"));
            driver.PushNotification(News(provider, "hi"));

            Assert.Equal("", quiet.ToString());
        }

        [Fact]
        public void UnroutedReplyIsLoggedWithItsRequest()
        {
            // A plain object has no routes, so the reply finds no handler and its error line
            // includes the request, printed as "System.Object.sum(Int32 1)".
            manager.SendRequest(new object(), Info("sum", false, 1));
            // A notification has no task, so its error line carries no request.
            driver.PushNotification(new RemoteProcedureNotification { providerCName = "nobody", procedureName = "news" });

            Assert.Contains("no RPCResponseAttribute handler", log.ToString());
            Assert.Contains("request: System.Object.sum(Int32 1)", log.ToString());
            Assert.Contains("no RPCNotificationAttribute handler", log.ToString());
        }
    }
}
