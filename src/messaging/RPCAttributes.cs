using System;

namespace com.garrarel.snowstorm.rpc.messaging
{
	/// <summary>
	/// Marks a provider method as a handler for the named procedure; the subclass tells which
	/// message of the procedure it handles.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public abstract class RPCAttribute : Attribute
	{
		protected RPCAttribute(string procedureName)
		{
			ProcedureName = procedureName;
		}

		public string ProcedureName { get; private set; }
	}

	/// <summary>
	/// The method gets the values of the procedure's response.
	/// </summary>
	public class RPCResponseAttribute : RPCAttribute
	{
		public RPCResponseAttribute(string procedureName) : base(procedureName) { }
	}

	/// <summary>
	/// The method gets the values of the procedure's notification.
	/// </summary>
	public class RPCNotificationAttribute : RPCAttribute
	{
		public RPCNotificationAttribute(string procedureName) : base(procedureName) { }
	}

	/// <summary>
	/// The method gets the AppException answered for the procedure.
	/// </summary>
	public class RPCExceptionAttribute : RPCAttribute
	{
		public RPCExceptionAttribute(string procedureName) : base(procedureName) { }
	}
}
