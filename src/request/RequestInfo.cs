namespace com.garrarel.snowstorm.rpc.request
{
    /// <summary>
    /// What RPCManager.SendRequest needs to call a procedure.
    /// </summary>
    public class RequestInfo
    {
        public string ProcedureName { get; set; }

        public object[] ServerParameters { get; set; }

        /// <summary>
        /// While offline, true queues the request for SendQueuedRequest and false drops it.
        /// </summary>
        public bool QueueOfflineRequest { get; set; }
    }
}
