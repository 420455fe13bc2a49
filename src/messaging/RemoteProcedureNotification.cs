using System;

namespace com.garrarel.snowstorm.rpc.messaging
{
	/// <summary>
	/// A call that the server pushes unasked; it carries values as a response does and goes to the
	/// provider's notification handler.
	/// </summary>
	public class RemoteProcedureNotification : RemoteProcedureResponse
	{
		public override Type RPCAttributeType { get { return typeof(RPCNotificationAttribute); } }
	}
}
