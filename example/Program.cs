// Example host: makes the stand-in driver of stubs/ the main driver, with a small server stand-in,
// and calls a provider's procedures through RPCManager online, failing, notified and offline.
using System;

using com.garrarel.snowstorm.communication;
using com.garrarel.snowstorm.communication.driver;
using com.garrarel.snowstorm.communication.messaging.exceptions;
using com.garrarel.snowstorm.rpc;
using com.garrarel.snowstorm.rpc.messaging;
using com.garrarel.snowstorm.rpc.request;

namespace example
{
    /// <summary>
    /// Provider whose attributed methods become routes when it is registered. The router looks up
    /// instance methods, public or not, and keys them by the type's full name,
    /// "example.Calculator".
    /// </summary>
    public class Calculator
    {
        [RPCResponse("add")]
        private void OnAdd(int sum) { Console.WriteLine("add => {0}", sum); }

        [RPCResponse("divide")]
        private void OnDivide(int quotient) { Console.WriteLine("divide => {0}", quotient); }

        /// <summary>
        /// The attribute allows several uses, so this one method gets an exception route for "add"
        /// and one for "divide". The exception is passed as its only argument.
        /// </summary>
        [RPCException("add"), RPCException("divide")]
        private void OnError(AppException exception) { Console.WriteLine("error => {0}: {1}", exception.GetType().Name, exception.Message); }

        /// <summary>
        /// A notification is routed by the provider name it carries, so the pushed notification has
        /// to name this type's full name.
        /// </summary>
        [RPCNotification("tick")]
        private void OnTick(string message) { Console.WriteLine("tick => {0}", message); }
    }

    public static class Program
    {
        // The server stand-in: "add" and "divide" on two numbers; a division by zero fails.
        private static object Serve(object message)
        {
            var request = (RemoteProcedureRequest) message;
            // Convert.ToInt64 accepts the ints from Call. The reply therefore holds a long, which
            // is converted to the handlers' int parameter before the call.
            var a = Convert.ToInt64(request.parameters[0]);
            var b = Convert.ToInt64(request.parameters[1]);
            // SendMessage catches a ClientServerException and stores it on the task, so OnError
            // gets this failure rather than the caller.
            if (request.procedureName == "divide" && b == 0)
                throw new ServerException("division by zero");
            // For "add" the result is a + b. Any other name divides as integers, so 20 and 4 give
            // 5.
            return new RemoteProcedureResponse { result = { request.procedureName == "add" ? a + b : a / b } };
        }

        /// <summary>
        /// With queueOfflineRequest left false, a call made offline is not kept for later.
        /// </summary>
        private static RequestInfo Call(string procedureName, int a, int b, bool queueOfflineRequest = false)
        {
            return new RequestInfo { ProcedureName = procedureName, ServerParameters = new object[] { a, b }, QueueOfflineRequest = queueOfflineRequest };
        }

        public static void Main()
        {
            // SendMessage runs Serve at once, so each SendRequest below prints its handler's line
            // before it returns.
            var driver = new CommunicationDriverBase(Serve);
            Communication.MainDriver = driver;
            // While the channel is not connected, SendMessage throws instead of calling Serve.
            Communication.MainChannel.Connected = true;
            // The instance is made here, on first use.
            var rpc = RPCManager.Instance;
            rpc.EnableLogging = false;
            var calculator = new Calculator();
            // Registration has to come before the sends, or each reply is logged as having no
            // handler.
            rpc.Register(calculator);

            rpc.SendRequest(calculator, Call("add", 2, 3));
            rpc.SendRequest(calculator, Call("divide", 20, 4));
            // Serve throws for a zero divisor, so this call prints "error => ServerException:
            // division by zero".
            rpc.SendRequest(calculator, Call("divide", 1, 0));
            driver.PushNotification(new RemoteProcedureNotification
                {
                    providerCName = typeof(Calculator).FullName, procedureName = "tick", result = { "the server is up" }
                });

            Console.WriteLine("offline:");
            Communication.MainChannel.Connected = false;
            // With this set, a request that is neither sent nor queued reaches OnError as an
            // UnhandledOfflineRequestException.
            rpc.DispatchExceptionsOnUnhandledOfflineRequest = true;
            // Queued because the flag is true, so nothing is printed yet.
            rpc.SendRequest(calculator, Call("add", 1, 1, true));
            // Not queued, so this call is dropped and reported through OnError.
            rpc.SendRequest(calculator, Call("divide", 9, 3));
            Console.WriteLine("reconnected:");
            Communication.MainChannel.Connected = true;
            // The queued add(1, 1) is sent only by this call and prints "add => 2".
            rpc.SendQueuedRequest();

            rpc.DumpRoutes();
            rpc.DumpRequestQueue();
        }
    }
}
