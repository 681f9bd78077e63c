/*
 * Hands each produced item to one consumer, away from the producer's thread: the items are
 * consumed one at a time, in the order they were produced. An item whose consumer throws does not
 * stop the items after it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BraroTec.ProcessingService.TaskDefinitions.Utils
{
    public class AsyncProducerConsumerQueue<T>
    {
        private readonly Action<T> consumer;
        private readonly SynchronizationContext synchronizationContext;
        private readonly object tailLock = new object();

        /// <summary>
        /// The consumption of the last item produced; each item is consumed after it.
        /// </summary>
        private Task tail = Task.CompletedTask;

        /// <param name="consumer">Called with each item.</param>
        /// <param name="useSynchronizationContext">
        /// When true, the consumer is called through the synchronization context of the thread that
        /// creates the queue, where it has one; otherwise on a thread-pool thread.
        /// </param>
        public AsyncProducerConsumerQueue(Action<T> consumer, bool useSynchronizationContext)
        {
            this.consumer = consumer;
            this.synchronizationContext = useSynchronizationContext ? SynchronizationContext.Current : null;
        }

        public void Produce(T item)
        {
            lock (this.tailLock)
            {
                this.tail = this.tail.ContinueWith(previous => this.Consume(item), TaskScheduler.Default);
            }
        }

        private void Consume(T item)
        {
            if (this.synchronizationContext == null)
            {
                this.consumer(item);
            }
            else
            {
                this.synchronizationContext.Send(state => this.consumer(item), null);
            }
        }
    }
}
