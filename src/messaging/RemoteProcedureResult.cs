using System.Collections.Generic;

namespace com.garrarel.snowstorm.rpc.messaging
{
	/// <summary>
	/// The values a server procedure returned; they become the arguments of the handler method.
	/// </summary>
	public class RemoteProcedureResult : List<object>
	{
	}
}
