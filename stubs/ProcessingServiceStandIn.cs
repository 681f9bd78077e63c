/*
 * Stand-in for the processing service, which can't be had here. It keeps its tasks in memory and
 * runs them one at a time on a worker thread: the queued task of highest priority, first come
 * among equals, whose dependencies are no longer queued or running. A task reports its progress in
 * a few steps of a set length and then completes; the resizing itself is not done. Registered
 * clients are told of every change of a task's state and progress through their callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using BraroTec.ProcessingService.Service;
using BraroTec.ProcessingService.Service.DataContracts;
using BraroTec.ProcessingService.Service.FaultContracts;
using BraroTec.ProcessingService.TaskDefinitions;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;
using BraroTec.ProcessingService.TaskDefinitions.Enums;
using BraroTec.ProcessingService.TaskDefinitions.Events;
using BraroTec.ProcessingService.TaskDefinitions.Utils;

namespace BraroTec.ProcessingService.StandIn
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single,
        UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
    public class ProcessingServiceStandIn : IProcessingService
    {
        private const int ProgressSteps = 4;

        private readonly TimeSpan stepLength;

        /// <summary>
        /// Guards the tasks and the clients; the worker waits on it for new tasks.
        /// </summary>
        private readonly object tasksLock = new object();
        private readonly List<StoredTask> tasks = new List<StoredTask>();
        private readonly Dictionary<string, IProcessingServiceCallback> clients = new Dictionary<string, IProcessingServiceCallback>();

        public ProcessingServiceStandIn(TimeSpan stepLength)
        {
            this.stepLength = stepLength;
            new Thread(this.RunTasks) { IsBackground = true, Name = "StandInWorker" }.Start();
        }

        /// <summary>
        /// The service keeps no events of its own: its clients are told through their callbacks.
        /// </summary>
        public event EventHandler<TaskEventArgs> TaskStateChanged { add { } remove { } }
        public event EventHandler<TaskEventArgs> TaskProgressChanged { add { } remove { } }
        public event EventHandler<AvailabilityEventArgs> AvailabilityChanged { add { } remove { } }

        /// <summary>
        /// Hosts the service at net.tcp://localhost:port/ProcessingService, typing task values through
        /// the shared resolver as the client does.
        /// </summary>
        public static ServiceHost Open(ProcessingServiceStandIn service, int port)
        {
            ManualDataContractResolver.RegisterAssembly(typeof(ResizingTaskParameters).Assembly);
            ManualDataContractResolver.RegisterAttribute(new TaskValueAttribute());
            ManualDataContractResolver.RegisterType(typeof(Stack));

            ServiceHost host = new ServiceHost(service);
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IProcessingService),
                new NetTcpBinding(SecurityMode.None), $"net.tcp://localhost:{port}/ProcessingService");
            Helpers.AttachDataContractResolver(endpoint, ManualDataContractResolver.Instance);
            host.Open();
            return host;
        }

        public int TryEnqueueTask(TaskCreationContract taskCreation, GroupCreationContract taskGroupCreation, string applicationId)
        {
            List<int> dependencies = taskCreation.Dependencies?.Tasks?.ToList() ?? new List<int>();
            lock (this.tasksLock)
            {
                int[] missing = dependencies.Where(id => this.Find(id) == null).ToArray();
                if (missing.Length > 0 && taskCreation.Dependencies.FailOnMissingDependencies)
                {
                    throw new FaultException<TasksNotFoundFaultContract>(new TasksNotFoundFaultContract(missing));
                }

                StoredTask task = new StoredTask
                {
                    Info = new TaskInfo { Id = this.tasks.Count + 1, State = TaskState.Queued, Parameters = taskCreation.Parameters },
                    ApplicationId = applicationId,
                    DisplayName = taskGroupCreation.DisplayName,
                    Tag = taskGroupCreation.Tag,
                    Priority = taskCreation.Priority,
                    Dependencies = dependencies
                };
                this.tasks.Add(task);
                this.Tell(client => client.OnTaskStateChanged(task.Info));
                Monitor.PulseAll(this.tasksLock);
                return task.Info.Id;
            }
        }

        public List<int> GetAllTasksInQueue()
        {
            lock (this.tasksLock)
            {
                return this.Queue().Select(task => task.Info.Id).ToList();
            }
        }

        public List<int> GetAllRunningTasks()
        {
            return this.IdsWhere(task => task.Info.State == TaskState.Running);
        }

        public TaskInfo GetTaskInfo(int taskId)
        {
            lock (this.tasksLock)
            {
                return this.Find(taskId)?.Info;
            }
        }

        public void ClearQueue()
        {
            this.AbortAndRemoveTasksFromQueue(this.GetAllTasksInQueue());
        }

        /// <summary>
        /// A client is known by the session of its channel, whose id the client gets.
        /// </summary>
        public string RegisterClient()
        {
            lock (this.tasksLock)
            {
                this.clients[OperationContext.Current.SessionId] = OperationContext.Current.GetCallbackChannel<IProcessingServiceCallback>();
                return OperationContext.Current.SessionId;
            }
        }

        public void UnregisterClient()
        {
            lock (this.tasksLock)
            {
                this.clients.Remove(OperationContext.Current.SessionId);
            }
        }

        public void AbortAndRemoveTasksFromQueue(List<int> taskIds)
        {
            lock (this.tasksLock)
            {
                foreach (StoredTask task in taskIds.Select(this.Find).Where(task => task?.Info.State == TaskState.Queued))
                {
                    task.Info.State = TaskState.Aborted;
                    this.Tell(client => client.OnTaskStateChanged(task.Info));
                }
            }
        }

        public List<string> GetAllApplicationsIds()
        {
            lock (this.tasksLock)
            {
                return this.tasks.Select(task => task.ApplicationId).Distinct().ToList();
            }
        }

        public List<string> GetAllTagsForApplicationId(string applicationId)
        {
            lock (this.tasksLock)
            {
                return this.tasks.Where(task => task.ApplicationId == applicationId).Select(task => task.Tag).Distinct().ToList();
            }
        }

        public List<int> GetAllTasksForApplicationId(string applicationId)
        {
            return this.IdsWhere(task => task.ApplicationId == applicationId);
        }

        public List<int> GetAllTasksForTag(string tag)
        {
            return this.IdsWhere(task => task.Tag == tag);
        }

        public List<int> GetAllTasksForApplicationIdTag(string applicationId, string tag)
        {
            return this.IdsWhere(task => task.ApplicationId == applicationId && task.Tag == tag);
        }

        /// <summary>
        /// A task is updated only while it is queued, and only when every name is a writable
        /// property of its parameters with a value given.
        /// </summary>
        public Dictionary<int, bool> UpdateAllTasksForApplicationIdTag(string applicationId, string tag, List<string> taskParametersNames, Dictionary<string, object> values)
        {
            lock (this.tasksLock)
            {
                Dictionary<int, bool> updated = new Dictionary<int, bool>();
                foreach (StoredTask task in this.tasks.Where(task => task.ApplicationId == applicationId && task.Tag == tag))
                {
                    List<PropertyInfo> properties = taskParametersNames.Select(name => task.Info.Parameters.GetType().GetProperty(name)).ToList();
                    bool canUpdate = task.Info.State == TaskState.Queued
                        && properties.All(property => property != null && property.CanWrite && values.ContainsKey(property.Name) && values[property.Name] != null);
                    if (canUpdate)
                    {
                        properties.ForEach(property => property.SetValue(task.Info.Parameters, values[property.Name]));
                    }
                    updated[task.Info.Id] = canUpdate;
                }
                return updated;
            }
        }

        /// <summary>
        /// What IsAvailable answers: false plays a service that is up but takes no work.
        /// </summary>
        public bool Available { get; set; } = true;

        public bool IsAvailable()
        {
            return this.Available;
        }

        private void RunTasks()
        {
            while (true)
            {
                StoredTask task;
                lock (this.tasksLock)
                {
                    while ((task = this.Queue().FirstOrDefault(this.DependenciesDone)) == null)
                    {
                        Monitor.Wait(this.tasksLock);
                    }
                    task.Info.State = TaskState.Running;
                    this.Tell(client => client.OnTaskStateChanged(task.Info));
                }

                for (int step = 1; step <= ProgressSteps; step++)
                {
                    Thread.Sleep(this.stepLength);
                    lock (this.tasksLock)
                    {
                        task.Info.Progress = 100 * step / ProgressSteps;
                        this.Tell(client => client.OnTaskProgressChanged(task.Info));
                    }
                }

                lock (this.tasksLock)
                {
                    task.Info.State = TaskState.Completed;
                    this.Tell(client => client.OnTaskStateChanged(task.Info));
                    // Tasks that depend on this one may run now.
                    Monitor.PulseAll(this.tasksLock);
                }
            }
        }

        /// <summary>
        /// The queued tasks, in the order they will run.
        /// </summary>
        private IEnumerable<StoredTask> Queue()
        {
            return this.tasks.Where(task => task.Info.State == TaskState.Queued)
                .OrderByDescending(task => task.Priority).ThenBy(task => task.Info.Id);
        }

        private bool DependenciesDone(StoredTask task)
        {
            return task.Dependencies.Select(this.Find)
                .All(dependency => dependency == null || (dependency.Info.State != TaskState.Queued && dependency.Info.State != TaskState.Running));
        }

        private StoredTask Find(int taskId)
        {
            return this.tasks.FirstOrDefault(task => task.Info.Id == taskId);
        }

        private List<int> IdsWhere(Func<StoredTask, bool> predicate)
        {
            lock (this.tasksLock)
            {
                return this.tasks.Where(predicate).Select(task => task.Info.Id).ToList();
            }
        }

        /// <summary>
        /// Called under the lock, so that every client gets the changes in the order they happen. A
        /// client that can't be reached is dropped.
        /// </summary>
        private void Tell(Action<IProcessingServiceCallback> callback)
        {
            foreach (KeyValuePair<string, IProcessingServiceCallback> client in this.clients.ToList())
            {
                try
                {
                    callback(client.Value);
                }
                catch (Exception)
                {
                    this.clients.Remove(client.Key);
                }
            }
        }

        private class StoredTask
        {
            public TaskInfo Info { get; set; }

            public string ApplicationId { get; set; }

            public string DisplayName { get; set; }

            public string Tag { get; set; }

            public TaskPriority Priority { get; set; }

            public List<int> Dependencies { get; set; }
        }
    }
}
