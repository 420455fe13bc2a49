/*
 * Declares read-only properties for a remote procedure: its provider and procedure names, its
 * result, an exception, and an attribute type.
 */
using System;
using com.garrarel.snowstorm.communication.messaging.exceptions;

namespace com.garrarel.snowstorm.rpc.messaging
{
	interface IRemoteProcedure
	{
		// Properties

		//Identity
		string ProviderCName { get; }
		string ProcedureName { get; }
		RemoteProcedureResult Result { get; }
		AppException Exception { get; }
		
		//metadata
		Type RPCAttributeType { get; }
	}
}
