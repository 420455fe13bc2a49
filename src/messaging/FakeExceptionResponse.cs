using System;

using com.garrarel.snowstorm.communication.messaging.exceptions;

namespace com.garrarel.snowstorm.rpc.messaging
{
	/// <summary>
	/// An exception reply made on this side, so that an error goes to the provider's exception
	/// handler for the procedure.
	/// </summary>
	public class FakeExceptionResponse : RemoteProcedureResponse
	{
		private AppException exception;

		public FakeExceptionResponse(string providerCName, string procedureName, AppException exception)
		{
			this.providerCName = providerCName;
			this.procedureName = procedureName;
			this.exception = exception;
		}

		public override AppException Exception { get { return exception; } }
		public override Type RPCAttributeType { get { return typeof(RPCExceptionAttribute); } }

		public override string ToString()
		{
			return string.Format("{0}.{1} => {2}", providerCName, procedureName, exception.Message);
		}
	}
}
