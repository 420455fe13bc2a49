/*
 * Carries the values a server procedure returned and exposes them through IRemoteProcedure.
 * RPCRouter builds its route key from the provider name, the procedure name and RPCAttributeType.
 * Subclasses override Exception or RPCAttributeType, so the same lookup reaches a notification
 * handler or an exception handler.
 */
using System;

using com.garrarel.snowstorm.communication.messaging.exceptions;
using allalor.common.utils;

namespace com.garrarel.snowstorm.rpc.messaging
{
	/// <summary>
	/// The server's reply to a request: the values its procedure returned.
	/// </summary>
	public class RemoteProcedureResponse : IRemoteProcedure
	{
		public string providerCName;
		public string procedureName;
		public RemoteProcedureResult result = new RemoteProcedureResult();

		public string ProviderCName { get { return providerCName; } }
		public string ProcedureName { get { return procedureName; } }
		public RemoteProcedureResult Result { get { return result; } }
		/// <summary>
		/// While this is null, Route passes the Result values as the handler's arguments.
		/// </summary>
		public virtual AppException Exception { get { return null; } }
		public virtual Type RPCAttributeType { get { return typeof(RPCResponseAttribute); } }

		public override string ToString()
		{
			return string.Format("{0}.{1} => {2}", providerCName, procedureName, result.ToArray().ToStringElement());
		}
	}
}
