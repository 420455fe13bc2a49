using System;
using System.Collections.Generic;
using System.Reflection;

using com.garrarel.snowstorm.communication.task;

using com.garrarel.snowstorm.rpc.messaging;
using com.garrarel.snowstorm.rpc.utils;

using allalor.common.log;
using allalor.common.typeregistry;
using allalor.common.utils;

namespace com.garrarel.snowstorm.rpc.router
{
    /// <summary>
    /// Hands responses, notifications and exceptions to the provider methods marked to handle them.
    /// </summary>
    public class RPCRouter
    {
        #region Private Fields

        //(ProviderCName, ProcedureName, attribute type) -> provider and its handler method
        private Dictionary<Tuple<string, string, Type>, KeyValuePair<object, MethodInfo>> routes =
            new Dictionary<Tuple<string, string, Type>, KeyValuePair<object, MethodInfo>>();

        #endregion

        #region Public Methods

        /// <summary>
        /// Makes a route of each method of the provider, public or not, that an RPC attribute marks;
        /// the provider is known by its registered class name, as on the requests sent for it.
        /// </summary>
        public void Register(object provider)
        {
            var providerCName = TypeRegistry.GetRegisteredClassName(provider.GetType());
            var methods = provider.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var method in methods)
            {
                foreach (RPCAttribute attribute in method.GetCustomAttributes(typeof(RPCAttribute), true))
                {
                    var key = Tuple.Create(providerCName, attribute.ProcedureName, attribute.GetType());
                    routes[key] = new KeyValuePair<object, MethodInfo>(provider, method);
                }
            }
        }


        public void RouteResponse(RemoteProcedureResponse response, RequestTask<RemoteProcedureRequest, RemoteProcedureResponse> task)
        {
            Route(response, task);
        }


        public void RouteNotification(RemoteProcedureNotification notification)
        {
            Route(notification, null);
        }


        public void RouteException(FakeExceptionResponse exceptionResponse, RequestTask<RemoteProcedureRequest, RemoteProcedureResponse> task)
        {
            Route(exceptionResponse, task);
        }


        public void Dump()
        {
            foreach (var route in routes)
            {
                Log.Debug("{0}.{1} [{2}] => {3}", route.Key.Item1, route.Key.Item2, route.Key.Item3.Name,
                          route.Value.Value.ToStringSignature());
            }
        }

        #endregion

        #region Private Methods

        private void Route(IRemoteProcedure message, RequestTask<RemoteProcedureRequest, RemoteProcedureResponse> task)
        {
            KeyValuePair<object, MethodInfo> route;
            var key = Tuple.Create(message.ProviderCName, message.ProcedureName, message.RPCAttributeType);
            if (!routes.TryGetValue(key, out route))
            {
                Log.Error("no {0} handler for:\n=> {1}{2}", message.RPCAttributeType.Name, message,
                          task == null ? "" : "\n=> request: " + task.Request);
                return;
            }

            // An exception is the handler's one argument; otherwise the returned values are its arguments.
            var parameters = message.Exception != null ? new object[] { message.Exception } : message.Result.ToArray();
            DynamicInvocationUtils.PrepareReflectiveInvokeParameters(route.Value, ref parameters);
            route.Value.Invoke(route.Key, parameters);
        }

        #endregion
    }
}
