/*
 * Exercises RemoteProcedureRequestQueue through xUnit facts, and each fact gets a fresh queue
 * because xUnit builds a new test class instance per test. The tests check that requests are
 * grouped by provider and procedure while global order is kept, that malformed requests are
 * rejected without changing state, and that a compression method registered for one procedure
 * reshapes only that procedure's queue.
 */
using System;
using System.Collections.Generic;

using com.garrarel.snowstorm.rpc.messaging;
using com.garrarel.snowstorm.rpc.utils;
using Xunit;

namespace com.garrarel.snowstorm.rpc.tests
{
    public class RemoteProcedureRequestQueueTests
    {
        private readonly RemoteProcedureRequestQueue queue = new RemoteProcedureRequestQueue();

        /// <summary>
        /// Builds a request with a new parameter list; calling it with no extra arguments yields an
        /// empty list rather than none.
        /// </summary>
        private static RemoteProcedureRequest Request(string providerCName, string procedureName, params object[] parameters)
        {
            return new RemoteProcedureRequest
            {
                providerCName = providerCName, procedureName = procedureName, parameters = new List<object>(parameters)
            };
        }

        [Fact]
        public void QueuesPerProviderAndProcedureInOrder()
        {
            var enqueued = new List<string>();
            queue.OnRequestEnqueued += (provider, procedure) => enqueued.Add(provider + "." + procedure);
            var a1 = Request("A", "p", 1);
            var a2 = Request("A", "p", 2);
            var aq = Request("A", "q");
            var b = Request("B", "p");
            queue.Enqueue(new[] { a1, a2, aq });
            queue.Enqueue(b);

            Assert.True(queue.IsDirty);
            // The event fires once per request, including each element of the batch, in enqueue
            // order.
            Assert.Equal(new[] { "A.p", "A.p", "A.q", "B.p" }, enqueued);
            Assert.Equal(2, queue.GetCount("A", "p"));
            Assert.Equal(0, queue.GetCount("C", "p"));
            Assert.Equal(new[] { "p", "q" }, queue.GetQueuedProcedureNames("A"));
            Assert.Empty(queue.GetQueuedProcedureNames("C"));
            // ToArray reflects global insertion order across all providers and procedures.
            Assert.Equal(new[] { a1, a2, aq, b }, queue.ToArray());

            Assert.Same(a1, queue.Peek());
            Assert.Same(a1, queue.Dequeue());
            // A targeted dequeue takes aq even though a2 comes before it globally, and a second
            // call on the emptied procedure returns null instead of throwing.
            Assert.Same(aq, queue.Dequeue("A", "q"));
            Assert.Null(queue.Dequeue("A", "q"));
            Assert.True(queue.IsEmpty("A", "q"));
            Assert.Same(b, queue.Dequeue("B"));
            Assert.True(queue.IsEmpty("B"));
            Assert.False(queue.IsEmpty("A"));
            // Once the targeted dequeues are done, a plain Dequeue returns the earliest remaining
            // request, a2.
            Assert.Same(a2, queue.Dequeue());
            Assert.True(queue.IsEmpty());
            Assert.Null(queue.Dequeue());
            Assert.Null(queue.Peek());

            queue.Enqueue(a1);
            queue.Clear();
            Assert.True(queue.IsEmpty());
            Assert.Empty(queue.GetQueuedProcedureNames("A"));
        }

        [Fact]
        public void EnqueueRejectsMalformedRequestsUntouched()
        {
            Assert.Throws<ArgumentNullException>(() => queue.Enqueue((RemoteProcedureRequest) null));
            Assert.Throws<ArgumentException>(() => queue.Enqueue(Request("", "p")));
            Assert.Throws<ArgumentException>(() => queue.Enqueue(Request("A", null)));
            // Parameters are left unset here, so a request without a parameter list is rejected as
            // well.
            Assert.Throws<ArgumentException>(() => queue.Enqueue(new RemoteProcedureRequest { providerCName = "A", procedureName = "p" }));

            // IsDirty staying false shows that none of the rejected calls touched the queue.
            Assert.False(queue.IsDirty);
            Assert.Empty(queue.GetQueuedProcedureNames("A"));
        }

        [Fact]
        public void CompressionMethodDecidesWhatIsQueuedForItsProcedureOnly()
        {
            // Keeps only the newest request of the procedure.
            CompressionMethod keepNewest = (request, requestQueue) =>
                {
                    // The method receives the procedure's queue, and clearing before enqueuing
                    // leaves only the incoming request, so after requests 1 and 2 only 2 remains.
                    requestQueue.Clear();
                    requestQueue.Enqueue(request);
                };
            var owner = new object();
            queue.AddCompressionMethod(owner, "p", keepNewest);
            // The requests below use "System.Object" as provider and are compressed, so the owner
            // object registers under its type's full name, and a second method for the same
            // provider and procedure throws.
            Assert.Throws<ArgumentException>(() => queue.AddCompressionMethod("System.Object", "p", keepNewest));

            queue.Enqueue(Request("System.Object", "p", 1));
            var newest = Request("System.Object", "p", 2);
            queue.Enqueue(newest);
            queue.Enqueue(Request("System.Object", "q", 1));
            queue.Enqueue(Request("System.Object", "q", 2));

            Assert.Same(newest, queue.Dequeue("System.Object", "p"));
            Assert.Equal(0, queue.GetCount("System.Object", "p"));
            // No compression method is registered for q, so both of its requests stay queued.
            Assert.Equal(2, queue.GetCount("System.Object", "q"));
        }
    }
}
