/*
 * Receives the service's progress and state callbacks and hands each update to its own
 * AsyncProducerConsumerQueue. Each queue's consumer delegate raises the matching public event. The
 * callback methods only enqueue, and raising the events is left to the queues.
 */
using System;
using System.ServiceModel;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;
using BraroTec.ProcessingService.TaskDefinitions.Events;
using BraroTec.ProcessingService.TaskDefinitions.Utils;

namespace BraroTec.ProcessingService.Service.Proxy
{
    /// <summary>
    /// Callbacks are dispatched reentrantly and not through a captured synchronization context, so
    /// handlers must not assume the thread that created this object. The binding must support
    /// ordered delivery.
    /// </summary>
    [DeliveryRequirements(RequireOrderedDelivery = true)]
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
    public class ProcessingServiceCallbackClient : IProcessingServiceCallback
    {
        private readonly IProcessingService instance;
        private AsyncProducerConsumerQueue<TaskInfo> progressChangedQueue;
        private AsyncProducerConsumerQueue<TaskInfo> stateChangedQueue;

        
        public event EventHandler<TaskEventArgs> TaskStateChanged;
        
        public event EventHandler<TaskEventArgs> TaskProgressChanged;
        
        public ProcessingServiceCallbackClient(IProcessingService instance)
        {
            this.instance = instance;
            // Handlers are read as each item is consumed, so a handler added later sees only later
            // updates, and an update with no handler is dropped. The sender is the service proxy
            // passed to the constructor, not this object.
            progressChangedQueue = new AsyncProducerConsumerQueue<TaskInfo>(taskInfo =>
            {
                TaskProgressChanged?.Invoke(instance, new TaskEventArgs(taskInfo));
            }, false);
            stateChangedQueue = new AsyncProducerConsumerQueue<TaskInfo>(taskInfo =>
            {
                TaskStateChanged?.Invoke(instance, new TaskEventArgs(taskInfo));
            }, false);
        }

        public void OnTaskProgressChanged(TaskInfo info)
        {
            progressChangedQueue.Produce(info);
        }

        public void OnTaskStateChanged(TaskInfo info)
        {
            stateChangedQueue.Produce(info);
        }
    }
}
