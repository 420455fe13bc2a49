using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using com.garrarel.snowstorm.rpc.messaging;
using allalor.common.log;

namespace com.garrarel.snowstorm.rpc.utils
{
	/// <summary>
	/// This method gets triggered whenever a <c>RemoteProcedureRequest</c> object is going to be
	/// added to the request queue. This allows us to optionally replace already queued 
	/// <c>RemoteProcedureRequest</c> objects.
	/// </summary>
	public delegate void CompressionMethod(RemoteProcedureRequest request, 
		                                   Queue<RemoteProcedureRequest> requestQueue);
	
	/// <summary>
	/// This method gets called whenever a new <c>RemoteProcedureRequest</c> was added to the request queue.
	/// </summary>
	public delegate void OnRequestEnqueuedEventHandler(string providerCName, string procedureName);
	
	/// <summary>
	/// Requests are kept in one FIFO queue per provider name and procedure name, so ordering holds
	/// only within a single procedure and never across procedures or providers.
	/// </summary>
	public class RemoteProcedureRequestQueue
	{
		#region "Classes for simplifying Dictionary type declarations"
		private class RequestQueueDictionary : Dictionary<string,Queue<RemoteProcedureRequest>>
		{	
		}
		
		private class CompressionMethodDictionary : Dictionary<string,CompressionMethod>
		{	
		}
		#endregion
		
		#region "Class members"
		
		//ProviderCName -> ProcedureName -> Queue
		private Dictionary<string,RequestQueueDictionary> requestQueueByProviderCName;
		
		//ProviderCName -> ProcedureName -> CompressionMethod
		private Dictionary<string,CompressionMethodDictionary> compressionMethodByProviderCName;
		
		/// <summary>
		/// Occurs on each enqueue.
		/// </summary>
		public event OnRequestEnqueuedEventHandler OnRequestEnqueued;
		
		private bool isDirty;
		#endregion

		#region "Constructor / Destructor / Dispose"
		/// <summary>
		/// Constructor for RemoteProcedureRequestQueue().
		/// </summary>
		public RemoteProcedureRequestQueue()
		{
			IsDirty = false;
			this.requestQueueByProviderCName = new Dictionary<string,RequestQueueDictionary>();
			this.compressionMethodByProviderCName = new Dictionary<string,CompressionMethodDictionary>();
		}
		#endregion

		#region "Properties"
		/// <summary>
		/// Gets or sets a value indicating whether this instance is dirty.
		/// </summary>
		/// <value><c>true</c> if this instance is dirty; otherwise, <c>false</c>.</value>
		public bool IsDirty
		{
			get { return isDirty; }
		    set { this.isDirty = value; }
		}
		#endregion
		
		#region "Methods"

        /// <summary>
        /// Clears all methods inside this instance.
        /// </summary>
        public void Clear()
        {
            // Compression methods are left registered; only queued requests and their per-provider
            // dictionaries are dropped.
            foreach (RequestQueueDictionary rqd in requestQueueByProviderCName.Values)
            {
                foreach (Queue<RemoteProcedureRequest> q in rqd.Values)
                {
                    q.Clear();
                }

                rqd.Clear();
            }

            requestQueueByProviderCName.Clear();
        }
		
		/// <summary>
		/// Adds a <c>CompressionMethod</c> method that is called whenever the the specified module gets enqueued.
		/// </summary>
		public void AddCompressionMethod(object provider, string procedureName, CompressionMethod compressionMethod)
		{
			// The key is the provider's full type name, so requests must carry that same string in
			// providerCName for the method to be found.
			AddCompressionMethod(provider.GetType().FullName, procedureName, compressionMethod);
		}
		
		/// <summary>
		/// Adds a <c>CompressionMethod</c> method that is called whenever the the specified module gets enqueued.
		/// </summary>
		public void AddCompressionMethod(string providerCName, string procedureName, CompressionMethod compressionMethod)
		{
			// An empty provider name passes here, but Enqueue rejects empty provider names, so a
			// method registered under one is never called.
			if(providerCName == null) throw new ArgumentNullException("module");
			if(string.IsNullOrEmpty(procedureName)) throw new ArgumentNullException("procedureName");
			if(compressionMethod == null) throw new ArgumentNullException("compressionMethod");
			
			//get the method per module per procedure
			CompressionMethodDictionary cmd = null;
			if(!compressionMethodByProviderCName.TryGetValue(providerCName, out cmd))
			{
				cmd = new CompressionMethodDictionary();
				compressionMethodByProviderCName.Add(providerCName,cmd);
			}
			// At most one compression method per provider and procedure; a second registration
			// throws instead of replacing the first.
			if(cmd.ContainsKey(procedureName))
				throw new ArgumentException("Another CompressionMethod has already been added for the specified procedure name.");
			
			
			//add the CompressionMethod
			cmd.Add(procedureName, compressionMethod);
		}
		
		
		/// <summary>
		/// Gets the compression method.
		/// </summary>
		private CompressionMethod GetCompressionMethod(string providerCName, string procedureName)
		{
			if(string.IsNullOrEmpty(providerCName)) throw new ArgumentNullException("providerCName");
			if(string.IsNullOrEmpty(procedureName)) throw new ArgumentNullException("procedureName");
			
			//get the method per module per procedure
			CompressionMethodDictionary cmd = null;
			CompressionMethod result = null;
			if(compressionMethodByProviderCName.TryGetValue(providerCName, out cmd))
			{
				cmd.TryGetValue(procedureName, out result);
			}
			return result;
		}
		
		/// <summary>
		/// Gets the request queue associated with the module+procedure name.
		/// <para/>
		/// Returns null if no queue exists yet.
		/// </summary>
		internal Queue<RemoteProcedureRequest> GetRequestQueue(string providerCName, string procedureName)
		{
			if(providerCName == null) throw new ArgumentNullException("module");
			if(string.IsNullOrEmpty(procedureName)) throw new ArgumentNullException("procedureName");
			
			//get the dictionary per module.
			RequestQueueDictionary rqd = null;
			Queue<RemoteProcedureRequest> result = null;
			if(requestQueueByProviderCName.TryGetValue(providerCName, out rqd))
			{
				rqd.TryGetValue(procedureName, out result);
			}
			return result;
		}
		
		/// <summary>
		/// Gets the queued procedure names.
		/// </summary>
		public List<string> GetQueuedProcedureNames(string providerCName)
		{
			if(providerCName == null) throw new ArgumentNullException("module");
			
			RequestQueueDictionary rqd = null;
			List<string> result = null;
			if(requestQueueByProviderCName.TryGetValue(providerCName, out rqd))
			{
				// A copy of the keys, so the caller can enqueue or dequeue while iterating it.
				result = new List<string>(rqd.Keys);
			}
			else
			{
				result = new List<string>();
			}
			
			return result;
		}
		
		/// <summary>
		/// Add a <c>RemoteProcedureRequest</c> to the queue.
		/// </summary>
		public void Enqueue(RemoteProcedureRequest request)
		{
			if(request == null) throw new ArgumentNullException("requestAttribute");
			// Each check throws before any dictionary is touched, so a rejected request leaves the
			// queue and dirty flag unchanged.
			if(string.IsNullOrEmpty(request.providerCName)) 
				throw new ArgumentException("Bad Format: InvokeModuleRequest.providerCName is null or empty.");
			if(string.IsNullOrEmpty(request.procedureName)) 
				throw new ArgumentException("Bad Format: InvokeModuleRequest.methodName is null or empty.");
			if(request.parameters == null) 
				throw new ArgumentException("Bad Format: InvokeModuleRequest.parameters is null.");
				
			//get the dictionary per module.
			string providerCName = request.providerCName;
			string procedureName = request.procedureName;
			RequestQueueDictionary rqd = null;
			Queue<RemoteProcedureRequest> requestQueue = null;
			// Provider and procedure entries are created on first enqueue and never removed when
			// their queue drains, so empty queues remain listed by GetQueuedProcedureNames.
			if(!requestQueueByProviderCName.TryGetValue(providerCName, out rqd))
			{
				rqd = new RequestQueueDictionary();
				requestQueueByProviderCName.Add(providerCName,rqd);
			}
			
			//check to see if we have a Queue associated with methodname.
			if(!rqd.TryGetValue(procedureName, out requestQueue))
			{
				requestQueue = new Queue<RemoteProcedureRequest>();
				rqd.Add(procedureName,requestQueue);
			}
			
			//check to see if this module uses a compression method.
			CompressionMethodDictionary cmd = null;
			CompressionMethod cm = null;
			if(compressionMethodByProviderCName.TryGetValue(providerCName, out cmd))
			{
				cmd.TryGetValue(procedureName, out cm);
			}
			
			//Add the request to the requestQueue.
			if(cm != null)
			{
				// A compression method replaces the plain enqueue entirely, so it alone decides
				// whether the request is added, merged with queued ones or dropped; the event and
				// the dirty flag fire either way.
				cm(request, requestQueue);
			}
			else
			{
				requestQueue.Enqueue(request);
			}
			
			//fire the onEnqueueEvent
			if(OnRequestEnqueued != null)
				OnRequestEnqueued(providerCName, procedureName);
			
			//Signal that there has been a change in the queue.
			IsDirty = true;
		}
		
		/// <summary>
		/// Add a the specified array of <c>RemoteProcedureRequest</c> objects to the queue.
		/// <para/>
		/// Requests are added in a FIFO manner.
		/// </summary>
		public void Enqueue(IEnumerable<RemoteProcedureRequest> requests)
		{
			if(requests == null) throw new ArgumentNullException("requests");
			
			// Stops at the first invalid request; those before it stay queued and have already
			// raised the event.
			foreach(RemoteProcedureRequest pq in requests)
			{
				Enqueue(pq);
			}
		}
		
		/// <summary>
		/// Peek next available RemoteProcedureRequest object at the head of the queue, but does not dequeue it.
		/// </summary>
		public RemoteProcedureRequest Peek()
		{
			RemoteProcedureRequest req = null;

		    foreach (RequestQueueDictionary rqd in requestQueueByProviderCName.Values)
			{
				// Takes the first non-empty procedure queue of the first provider that has one;
				// which provider and procedure wins depends on dictionary enumeration order, not
				// on arrival time.
				Queue<RemoteProcedureRequest> rQueue = rqd.Values.FirstOrDefault(v => v.Count > 0);
				if(rQueue != null)
				{
					req = rQueue.Peek();
					break;
				}
			}
			return req;
		}
				
		/// <summary>
		/// Dequeue the next <c>RemoteProcedureRequest</c> in the queue.
		/// </summary>
		public RemoteProcedureRequest Dequeue()
		{
			RemoteProcedureRequest req = null;

		    foreach (RequestQueueDictionary rqd in requestQueueByProviderCName.Values)
			{
				// Same pick rule as Peek, so a Dequeue right after a Peek returns the request Peek
				// showed, as long as nothing was enqueued in between.
				Queue<RemoteProcedureRequest> rQueue = rqd.Values.FirstOrDefault(v => v.Count > 0);
				if(rQueue != null)
				{
					req = rQueue.Dequeue();
					break;
				}
			}
			return req;
		}
		
		/// <summary>
		/// Dequeue the next <c>RemoteProcedureRequest</c> in the queue, for the specified module.
		/// <para/>
		/// (returns null if queue is empty).
		/// </summary>
		public RemoteProcedureRequest Dequeue(string providerCName)
		{
			if(providerCName == null) throw new ArgumentNullException("module");
			RequestQueueDictionary rqd = null;
			Queue<RemoteProcedureRequest> rQueue = null;
			RemoteProcedureRequest req = null;
			if(requestQueueByProviderCName.TryGetValue(providerCName, out rqd))
			{
				// Only the provider is fixed here; the procedure is again whichever non-empty
				// queue enumerates first.
				rQueue = rqd.Values.FirstOrDefault(v => v.Count > 0);
				if(rQueue != null)
				{
					req = rQueue.Dequeue();
				}
			}
			return req;
		}
		
		/// <summary>
		/// Dequeue the next <c>RemoteProcedureRequest</c> in the queue, for the specified module and procedure.
		/// </summary>
		public RemoteProcedureRequest Dequeue(string providerCName, string procedureName)
		{
			if(providerCName == null) throw new ArgumentNullException("module");
			if(string.IsNullOrEmpty(procedureName)) throw new ArgumentNullException("procedureName");
			
			RemoteProcedureRequest request = null;
			Queue<RemoteProcedureRequest> requestQueue = GetRequestQueue(providerCName, procedureName);
			// An existing queue can be empty once drained, so Count is checked as well as null.
			if(requestQueue != null && requestQueue.Count > 0)
			{
				request = requestQueue.Dequeue();
			}
			
			return request;
		}
		
		/// <summary>
		/// Gets the number of <c>RemoteProcedureRequest</c> in the queue, for the specified module and procedure name.
		/// </summary>
		public int GetCount(string providerCName, string procedureName)
		{
			int requestsCount = 0;
			// Throws for a null provider or empty procedure name through GetRequestQueue instead
			// of returning zero.
			Queue<RemoteProcedureRequest> requestQueue = GetRequestQueue(providerCName, procedureName);
			if(requestQueue != null)
			{
				requestsCount = requestQueue.Count;
			}
			
			return requestsCount;
		}
		
		/// <summary>
		/// Returns true if there are no queued requests.
		/// </summary>
		public bool IsEmpty()
		{
			foreach(RequestQueueDictionary rqd in requestQueueByProviderCName.Values)
			{
				foreach(Queue<RemoteProcedureRequest> rQ in rqd.Values)
				{
					if(rQ.Count > 0)
					{
						return false;
					}
				}
			}
			return true;
		}
		
		/// <summary>
		/// Returns true if there are no queued requests available for the specified ProviderCName.
		/// </summary>
		public bool IsEmpty(string providerCName)
		{
			RequestQueueDictionary rqd = null;
			// A null provider name makes TryGetValue throw rather than report empty.
			if(requestQueueByProviderCName.TryGetValue(providerCName, out rqd))
			{
				foreach(Queue<RemoteProcedureRequest> rQ in rqd.Values)
				{
					if(rQ.Count > 0)
					{
						return false;
					}
				}
			}
			
			return true;
		}
		
		public bool IsEmpty(string providerCName, string procedureName)
		{
			bool result = true;
			Queue<RemoteProcedureRequest> requestQueue = GetRequestQueue(providerCName, procedureName);
			if(requestQueue != null)
			{
				result = requestQueue.Count == 0;
			}
			return result;
		}
		
		/// <summary>
		/// Calls are removed from non-DEBUG builds, so nothing may rely on its side effects.
		/// </summary>
		[Conditional("DEBUG")]
		public void Dump()
		{	
			foreach(string currentModule in requestQueueByProviderCName.Keys)
			{
				//process module level
				Log.Debug("ProviderCName=\"{0}\"", currentModule);
				
				//process each methodName within
				RequestQueueDictionary rqd = null;
				if(requestQueueByProviderCName.TryGetValue(currentModule, out rqd))
				{
					foreach(string currentProcedure in rqd.Keys)
					{
						Queue<RemoteProcedureRequest> requestQueue = rqd[currentProcedure];
						bool hasCompressionMethod = GetCompressionMethod(currentModule,currentProcedure) != null;
						
						Log.Debug("ProcedureName={0}, QueueCount={1}, hasCompressionMethod={2}", currentProcedure, requestQueue.Count, hasCompressionMethod);
						
						foreach(RemoteProcedureRequest queuedRequest in requestQueue)
						{
							Log.Debug("\t > {0}", queuedRequest);
							// Relies on Enqueue having rejected null parameters, so every stored
							// request has a list.
							for(int i=0; i<queuedRequest.parameters.Count; i++)
							{
								Log.Debug("\t\t >> parameters[{0}]={1}", i, queuedRequest.parameters[i]);
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Gets all queued RemoteProcedureRequest objects as an array.
		/// </summary>
		public RemoteProcedureRequest[] ToArray()
		{
			//create a master list of all requests
			List<RemoteProcedureRequest> allRequests = new List<RemoteProcedureRequest>();
			// Order is provider by provider and queue by queue, FIFO within each queue but not a
			// global arrival order.
			foreach(RequestQueueDictionary rqd in requestQueueByProviderCName.Values)
			{
				foreach(Queue<RemoteProcedureRequest> rQ in rqd.Values)
				{
					allRequests.AddRange(rQ);
				}
			}
			return allRequests.ToArray();
		}
		
		/// <summary>
		/// Returns the name of this class and whether it is empty.
		/// </summary>
		public override string ToString()
		{
			return string.Format("RPCRequestQueue IsEmpty={0}", IsEmpty());
		}
		#endregion
	}
}
