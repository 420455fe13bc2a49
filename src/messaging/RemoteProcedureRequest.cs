using System.Collections.Generic;

using allalor.common.utils;

namespace com.garrarel.snowstorm.rpc.messaging
{
	/// <summary>
	/// A call of a server procedure: the provider it is made for, the procedure and its parameters.
	/// </summary>
	public class RemoteProcedureRequest
	{
		public string providerCName;
		public string procedureName;
		public List<object> parameters;

		public override string ToString()
		{
			return string.Format("{0}.{1}({2})", providerCName, procedureName,
			                     parameters == null ? "null" : parameters.ToArray().ToStringElement());
		}
	}
}
