namespace BraroTec.ProcessingService.Service.Proxy
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.ServiceModel;
    using System.Threading;
    using Client;
    using DataContracts;
    using FaultContracts;
    using TaskDefinitions;
    using TaskDefinitions.DataStructures;
    using TaskDefinitions.Enums;
    using TaskDefinitions.Events;

    /// <summary>
    ///     The processing service client.
    /// </summary>
    public class ProcessingServiceClient : IProcessingService, IDisposable
    {
        private static readonly TimeSpan TimeoutIncrease4Debug = new TimeSpan(0, 30, 0);
        private static readonly TimeSpan ExitEventCheckTimeout = new TimeSpan(0, 0, 2);
        private static readonly TimeSpan WaitTimeBeforeMakingNextTestingCall = TimeSpan.FromMinutes(3);

        /// <summary>
        ///     Watchdog thread is being used to monitor the connection and reconnect when needed.
        ///     In addition, it checks that the server part of the application is alive, by calling IsAvailable.
        /// </summary>
        private Thread watchdogThread;

        /// <summary>
        ///     Exit event is used to signal to the watchdog thread that it needs to stop execution.
        /// </summary>
        private readonly ManualResetEvent exitEvent;

        /// <summary>
        ///     Callback client is used to stream back events from the service, when they are available.
        /// </summary>
        private readonly ProcessingServiceCallbackClient callbackInstance;

        /// <summary>
        ///     Channel factory is kept around so that after disposal of a channel
        ///     a new channel can be created using the channel factory.
        /// </summary>
        private readonly ProcessingServiceClientChannelFactory channelFactory;

        /// <summary>
        ///     Last time server communication was attempted and successful against the server.
        /// </summary>
        private DateTime lastSuccessfulCall = DateTime.MinValue;

        /// <summary>
        ///     The channel lock guards any access to <see cref="channel"/> object and any variable or resource that accesses it.
        /// </summary>
        private readonly object channelLock = new object();

        /// <summary>
        ///     Channel corresponds to the active communication channel with the service.
        /// </summary>
        private IProcessingService channel;

        /// <summary>
        ///     Gets the active channel as a context channel.
        /// </summary>
        private IContextChannel ContextChannel => channel as IContextChannel;

        /// <summary>
        ///     Holds the last known availability state of the server.
        /// </summary>
        private volatile AvailabilityState state = AvailabilityState.Unavailable;

        /// <summary>
        ///     The task state changed.
        /// </summary>
        public event EventHandler<TaskEventArgs> TaskStateChanged
        {
            add => this.callbackInstance.TaskStateChanged += value;
            remove => this.callbackInstance.TaskStateChanged -= value;
        }

        /// <summary>
        ///     The task progress changed.
        /// </summary>
        public event EventHandler<TaskEventArgs> TaskProgressChanged
        {
            add => this.callbackInstance.TaskProgressChanged += value;
            remove => this.callbackInstance.TaskProgressChanged -= value;
        }

        /// <summary>
        ///     Raised when the availability of the server changes.
        /// </summary>
        public event EventHandler<AvailabilityEventArgs> AvailabilityChanged;

        /// <inheritdoc />
        public ProcessingServiceClient(string configurationPath)
            : this(configurationPath, host: null, port: -1)
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="ProcessingServiceClient"/> class.
        /// </summary>
        /// <param name="configurationPath">
        ///     Path to the configuration file.
        /// </param>
        /// <param name="host">
        ///     When != null, will replace the host value in the configuration with the value provided here.
        /// </param>
        /// <param name="port">
        ///     When > 1023, will replace the host port value in the configuration with the value provided here.
        /// </param>
        public ProcessingServiceClient(string configurationPath, string host, int port)
        {
            if (!File.Exists(configurationPath))
            {
                throw new FileNotFoundException($"The configuration file {configurationPath} is missing.", configurationPath);
            }

            this.callbackInstance = new ProcessingServiceCallbackClient(this);
            this.channelFactory = new ProcessingServiceClientChannelFactory(this.callbackInstance, configurationPath, host, port);
            this.exitEvent = new ManualResetEvent(initialState: false);

            // Initialize the connection (must happen before the usage loop starts).
            this.EnsureConnectionIsInUsableState();

            // Start the usage loop
            this.watchdogThread = new Thread(this.ConnectionWatchdog)
            {
                Name = "WatchdogThread",
                Priority = ThreadPriority.BelowNormal,
                IsBackground = true
            };
            this.watchdogThread.SetApartmentState(ApartmentState.MTA);
            this.watchdogThread.Start();
        }

        /// <summary>
        /// Updates last usage every time it's successfully used.
        /// </summary>
        private void UpdateLastUsage()
        {
            this.lastSuccessfulCall = DateTime.Now;
        }

        /// <summary>
        ///     Increases the binding timeouts in debug builds.
        /// </summary>
        [Conditional("DEBUG")]
        private void IncreaseTimeoutsIfInDebug()
        {
            this.channelFactory.Endpoint.Binding.OpenTimeout += TimeoutIncrease4Debug;
            this.channelFactory.Endpoint.Binding.CloseTimeout += TimeoutIncrease4Debug;
            this.channelFactory.Endpoint.Binding.SendTimeout += TimeoutIncrease4Debug;
            this.channelFactory.Endpoint.Binding.ReceiveTimeout += TimeoutIncrease4Debug;

            if (this.channelFactory.Endpoint.Binding is NetTcpBinding tcpBinding)
            {
                tcpBinding.ReliableSession.InactivityTimeout += TimeoutIncrease4Debug;
            }
        }

        /// <summary>
        ///     Increases the operation timeout of the channel in debug builds.
        /// </summary>
        [Conditional("DEBUG")]
        private void IncreaseOperationTimeoutIfInDebug()
        {
            ContextChannel.OperationTimeout += TimeoutIncrease4Debug;
        }

        #region Common Interface - TryEnqueueTask, GetAllTasksInQueue, GetAllRunningTasks, ClearQueue, GetTaskInfo, RegisterClient, UnregisterClient, AbortAndRemoveTasksFromQueue

        /// <summary>
        ///     Enqueue new task at the processing service.
        /// </summary>
        /// <param name="taskCreation">
        ///     Contains information about the task
        /// </param>
        /// <param name="groupCreation">
        ///     Contains information about the task group.
        /// </param>
        /// <param name="applicationId">
        ///     Identity of the application that is requesting the test and is enqueueing the task.
        /// </param>
        /// <returns>
        ///     Identifier of the task.
        /// </returns>
        /// <exception cref="ArgumentException">
        ///     Thrown when <paramref name="taskCreation"/> or <paramref name="groupCreation"/> validation fails.
        /// </exception>
        public int TryEnqueueTask(TaskCreationContract taskCreation, GroupCreationContract groupCreation, string applicationId)
        {
            if (taskCreation is null)
            {
                throw new ArgumentNullException($"{nameof(taskCreation)} cannot be empty.");
            }

            if (groupCreation is null)
            {
                throw new ArgumentNullException($"{nameof(groupCreation)} cannot be empty.");
            }

            if (string.IsNullOrWhiteSpace(applicationId))
            {
                throw new ArgumentException($"{nameof(applicationId)} cannot be empty.");
            }

            if (!taskCreation.Validate(out var errorMessages))
            {
                throw new ArgumentException($"{nameof(taskCreation)} is not valid. Validation errors: {errorMessages}");
            }

            if (!groupCreation.Validate(out var groupErrorMessages))
            {
                throw new ArgumentException($"{nameof(groupCreation)} is not valid. Validation errors: {groupErrorMessages}");
            }

            try
            {
                return this.MakeCall(c => c.TryEnqueueTask(taskCreation, groupCreation, applicationId));
            }
            catch (FaultException<TasksNotFoundFaultContract> faultException)
            {
                throw new ArgumentException($"Processing service did not find tasks with IDs: '{string.Join(",", faultException.Detail.MissingTaskIds)}'");
            }
        }

        /// <summary>
        ///     Get all the tasks contained in the queue.
        /// </summary>
        public List<int> GetAllTasksInQueue()
        {
            return this.MakeCall(c => c.GetAllTasksInQueue());
        }

        /// <summary>
        ///     Get all tasks that are currently being executed.
        /// </summary>
        public List<int> GetAllRunningTasks()
        {
            return this.MakeCall(c => c.GetAllRunningTasks());
        }

        /// <summary>
        ///     Clear the list of tasks that are currently in the queue.
        /// </summary>
        public void ClearQueue()
        {
            this.MakeCall(c => c.ClearQueue());
        }

        /// <summary>
        ///     Return all information about a given task, when it's available.
        /// </summary>
        /// <param name="taskId">
        ///     Task id.
        /// </param>
        public TaskInfo GetTaskInfo(int taskId)
        {
            return this.MakeCall(c => c.GetTaskInfo(taskId));
        }

        /// <summary>
        ///     Registers the current client. The service might not keep track of connected clients.
        ///     Note: This is also called when the object is constructed.
        /// </summary>
        [Obsolete("This is done internally when constructing the object")]
        public string RegisterClient()
        {
            lock (this.channelLock)
            {
                this.CheckServerAvailability();
                return this.channel.RegisterClient();
            }
        }

        /// <summary>
        ///     Unregisters the current client. The service might not keep track of connected clients.
        /// </summary>
        [Obsolete("Client does registration automatically so unregistration might not work as expected.")]
        public void UnregisterClient()
        {
            lock (this.channelLock)
            {
                this.CheckServerAvailability();
                this.channel.UnregisterClient();
            }
        }

        /// <summary>
        ///     Abort the give list of tasks.
        /// </summary>
        /// <param name="taskIds">
        ///     The list of tasks.
        /// </param>
        public void AbortAndRemoveTasksFromQueue(List<int> taskIds)
        {
            this.MakeCall(c => c.AbortAndRemoveTasksFromQueue(taskIds));
        }
        #endregion

        #region Tasks API - GetAllApplicationIds, GetAllTagsForApplicationId, GetAllTasksForApplicationId, GetAllTasksForTag, GetAllTasksForApplicationIdTag, UpdateAllTasksForApplicationIdTag
        /// <summary>
        ///     Retrieves all application ids known to the service.
        /// </summary>
        public List<string> GetAllApplicationsIds()
        {
            return this.MakeCall(c => c.GetAllApplicationsIds());
        }

        /// <summary>
        ///     Return all tags that exist for given application id.
        /// </summary>
        public List<string> GetAllTagsForApplicationId(string applicationId)
        {
            return this.MakeCall(c => c.GetAllTagsForApplicationId(applicationId));
        }

        /// <summary>
        ///     Retrieves Task ids for given application id.
        /// </summary>
        public List<int> GetAllTasksForApplicationId(string applicationId)
        {
            return this.MakeCall(c => c.GetAllTasksForApplicationId(applicationId));
        }
        /// <summary>
        ///     Retrieves Task ids for given task group tag.
        /// </summary>
        public List<int> GetAllTasksForTag(string tag)
        {
            return this.MakeCall(c => c.GetAllTasksForTag(tag));
        }

        /// <summary>
        ///     Retrieves Task ids for given application id and tag.
        /// </summary>
        public List<int> GetAllTasksForApplicationIdTag(string applicationId, string tag)
        {
            return this.MakeCall(c => c.GetAllTasksForApplicationIdTag(applicationId, tag));
        }

        /// <summary>
        ///     Update all tasks associated with provided application and group tag, with given parameter name and new value.
        ///     If the task parameters allow it, then the task is updated. Otherwise, the task is not updated.
        /// </summary>
        /// <param name="applicationId">
        ///     The application identifier.
        /// </param>
        /// <param name="tag">
        ///     The tag.
        /// </param>
        /// <param name="taskParametersNames">
        ///     The task parameters names.
        /// </param>
        /// <param name="values">
        ///     The values.
        /// </param>
        /// <returns>
        ///     The <see cref="Dictionary"/>.
        /// </returns>
        public Dictionary<int, bool> UpdateAllTasksForApplicationIdTag(string applicationId, string tag, List<string> taskParametersNames, Dictionary<string, object> values)
        {
            return this.MakeCall(c => c.UpdateAllTasksForApplicationIdTag(applicationId, tag, taskParametersNames, values));
        }
        #endregion

        #region Internal (IsAvailable), channel management and communication

        /// <summary>
        ///     Returns the last known availability of the service, which requires an existing channel.
        /// </summary>
        public bool IsAvailable()
        {
            return this.state != AvailabilityState.Unavailable && this.channel != null;
        }

        /// <summary>
        ///     This watchdog thread is responsible for re-establishing the connection if required, as well as checking the
        ///     current service state.
        /// </summary>
        private void ConnectionWatchdog()
        {
            while (true)
            {
                // Wait for the move - either to shut down the connection or test the connection.
                bool stop = this.exitEvent.WaitOne(ExitEventCheckTimeout);
                if (stop)
                {
                    break;
                }

                lock (this.channelLock)
                {
                    this.EnsureConnectionIsInUsableState();
                }

                lock (this.channelLock)
                {
                    this.MakeTestingCallIfNeeded();
                }
            }
        }

        /// <summary>
        ///     Make sure the client'es connection is in a usable state, if it's is not in such a state,
        ///     new connection is established.
        /// </summary>
        private void EnsureConnectionIsInUsableState()
        {
            try
            {
                bool isChannelUsable = this.IsChannelInUsableState();
                if (!isChannelUsable)
                {
                    this.CloseAndDisposeChannel();
                    this.CreateNewChannelAndRegister();
                }
                else
                {
                    this.OnStateChanged();
                }
            }
            catch (Exception)
            {
                this.CloseAndDisposeChannel();
                this.OnStateChanged(AvailabilityState.Unavailable);
            }
        }

        /// <summary>
        ///  Wait for the channel to reach the set state for the given time. Reaching the state is not guaranteed.
        /// </summary>
        private void WaitForChannelState(CommunicationState desiredState, TimeSpan timeout)
        {
            DateTime waitUntil = DateTime.Now.Add(timeout);
            while (this.ContextChannel.State != desiredState
                   && DateTime.Now <= waitUntil)
            {
                Thread.Sleep(200);
            }
        }

        /// <summary>
        ///     Invoke a call that returns a result.
        /// </summary>
        private TResult MakeCall<TResult>(Func<IProcessingService, TResult> callAction)
        {
            lock (this.channelLock)
            {
                this.CheckServerAvailability();

                var result = callAction.Invoke(this.channel);

                // Update last call only in case of success.
                this.UpdateLastUsage();
                return result;
            }
        }

        /// <summary>
        ///     Call we know will not return any result.
        /// </summary>
        /// <param name="callAction">The call to make.</param>
        private void MakeCall(Action<IProcessingService> callAction)
        {
            lock (this.channelLock)
            {
                this.CheckServerAvailability();
                callAction.Invoke(this.channel);

                // Update last call only in case of success.
                this.UpdateLastUsage();
            }
        }

        /// <summary>
        ///     Make the IsAvailable call only if the service'es state might have changed and if it's really necessary
        ///     between two given successful calls.
        /// </summary>
        private void MakeTestingCallIfNeeded()
        {
            if (this.ContextChannel == null)
            {
                return;
            }

            if (this.ContextChannel.State != CommunicationState.Opened)
            {
                return;
            }

            if (this.IsAvailable() && this.lastSuccessfulCall.Add(WaitTimeBeforeMakingNextTestingCall) > DateTime.Now)
            {
                return;
            }

            bool available = false;
            try
            {
                available = this.channel.IsAvailable();
            }
            catch (Exception)
            {
                this.OnStateChanged(AvailabilityState.Unavailable);
            }

            if (available)
            {
                // Only update the information in case of success.
                this.UpdateLastUsage();
                this.OnStateChanged(AvailabilityState.Available);
            }
            else
            {
                this.OnStateChanged(AvailabilityState.Unavailable);
            }
        }

        /// <summary>
        ///     Checks whether the channel is usable, opening it when it has only been created.
        /// </summary>
        private bool IsChannelInUsableState()
        {
            if (this.ContextChannel == null)
            {
                return false;
            }

            switch (this.ContextChannel.State)
            {
                case CommunicationState.Created:
                    {
                        this.OpenExistingChannelAndRegister();
                        return this.ContextChannel.State == CommunicationState.Opened;
                    }

                case CommunicationState.Opening:
                    {
                        this.WaitForChannelState(CommunicationState.Opened, this.channelFactory.Endpoint.Binding.OpenTimeout);
                        return this.ContextChannel.State == CommunicationState.Opened;
                    }

                case CommunicationState.Opened:
                    {
                        return true;
                    }

                case CommunicationState.Closing:
                case CommunicationState.Closed:
                case CommunicationState.Faulted:
                default:
                    return false;
            }
        }

        /// <summary>
        ///     Call to create a new new channel.
        /// </summary>
        private void CreateNewChannelAndRegister()
        {
            try
            {
                this.channel = this.channelFactory.CreateChannel();

                this.ContextChannel.Closed += this.ServiceChannel_Closed;
                this.ContextChannel.Faulted += this.ServiceChannel_Faulted;

                this.OpenExistingChannelAndRegister();
            }
            catch (Exception)
            {
                this.channel = null;
                this.OnStateChanged(AvailabilityState.Unavailable);
                throw;
            }
        }

        /// <summary>
        ///     Open the existing channel and register with the server.
        /// </summary>
        /// <exception cref="Exception">
        ///     Thrown when connection fails.
        /// </exception>
        private void OpenExistingChannelAndRegister()
        {
            this.ContextChannel.Open();
            this.channel.RegisterClient();
            this.OnStateChanged(AvailabilityState.Available);
        }

        /// <summary>
        ///     Channel has closed happened.
        /// </summary>
        private void ServiceChannel_Closed(object sender, EventArgs e)
        {
            bool lockObtained = false;
            try
            {
                Monitor.TryEnter(this.channelLock, ref lockObtained);

                if (lockObtained)
                {
                    this.CloseAndDisposeChannel();
                }
            }
            finally
            {
                if (lockObtained)
                {
                    Monitor.Exit(this.channelLock);
                }
            }
        }

        /// <summary>
        ///     Channel has gone faulted.
        /// </summary>
        private void ServiceChannel_Faulted(object sender, EventArgs e)
        {
            this.ServiceChannel_Closed(sender, e);
        }

        /// <summary>
        ///     Ensures the contextChannel is really closed.
        /// </summary>
        private void EnsureChannelIsClosed()
        {
            if (this.ContextChannel == null)
            {
                this.OnStateChanged(AvailabilityState.Unavailable);
                return;
            }

            switch (this.ContextChannel.State)
            {
                case CommunicationState.Opening:
                    {
                        try
                        {
                            this.ContextChannel.Abort();
                        }
                        catch
                        {
                        }

                        goto case CommunicationState.Closed;
                    }

                case CommunicationState.Opened:
                    {
                        try
                        {
                            this.channel.UnregisterClient();
                        }
                        catch
                        {
                        }

                        try
                        {
                            this.ContextChannel.Close();
                        }
                        catch
                        {
                        }
                        goto case CommunicationState.Closed;
                    }

                case CommunicationState.Closing:
                    {
                        this.WaitForChannelState(CommunicationState.Closed, this.channelFactory.Endpoint.Binding.CloseTimeout);

                        if (this.ContextChannel.State == CommunicationState.Closed)
                        {
                            goto case CommunicationState.Closed;
                        }

                        try
                        {
                            this.ContextChannel.Abort();
                        }
                        catch
                        {
                        }

                        goto case CommunicationState.Closed;
                    }

                case CommunicationState.Faulted:
                default:
                    {
                        try
                        {
                            this.ContextChannel.Abort();
                        }
                        catch
                        {
                        }

                        goto case CommunicationState.Closed;
                    }

                case CommunicationState.Closed:
                    {
                        this.OnStateChanged(AvailabilityState.Unavailable);
                        return;
                    }
            }
        }

        /// <summary>
        ///     Needs to be called only from within locks.
        /// </summary>
        private void OnStateChanged()
        {
            this.OnStateChanged(this.state);
        }

        /// <summary>
        ///     Needs to be called only from within locks.
        /// </summary>
        /// <param name="newState">The new availability state.</param>
        private void OnStateChanged(AvailabilityState newState)
        {
            if (this.state != newState)
            {
                this.state = newState;
                this.AvailabilityChanged?.Invoke(this, new AvailabilityEventArgs(newState));
            }
        }

        /// <summary>
        ///     Check if the server is available and in such a state to be used.
        /// </summary>
        /// <exception cref="TimeoutException">
        ///     Thrown when communication timeout happens.
        /// </exception>
        /// <exception cref="CommunicationException">
        ///     Thrown when communication error happens.
        /// </exception>
        /// <exception cref="Exception">
        ///     Thrown when any other exception happens.
        /// </exception>
        private void CheckServerAvailability()
        {
            bool isAvailable = false;
            try
            {
                this.EnsureConnectionIsInUsableState();
                isAvailable = this.IsAvailable();
            }
            catch (TimeoutException e)
            {
                throw new TimeoutException($"Operation to the server timed out. Error: {e}", e);
            }
            catch (CommunicationException e)
            {
                throw new CommunicationException($"Server is not available: {e.Message}. Error: {e}", e);
            }
            catch (Exception e)
            {
                throw new Exception($"Server is not available: {e.Message}. Error: {e}", e);
            }

            if (!isAvailable)
            {
                throw new CommunicationException("Server returned unavailable status.");
            }
        }

        #endregion

        #region Dispose pattern

        /// <summary>
        ///     Client can be disposed, hence the connection will be closed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.exitEvent?.Set();
                this.watchdogThread?.Join();
                this.exitEvent?.Dispose();

                lock (this.channelLock)
                {
                    this.CloseAndDisposeChannel();
                }
            }
            catch
            {
                // Ignored. Object might be in partially disposed state, which could lead to corruption.
            }
            finally
            {
                this.watchdogThread = null;
            }

            GC.SuppressFinalize(this); // No finalizer is required.
        }

        /// <summary>
        ///     Closes and disposes the current channel.
        /// </summary>
        protected virtual void CloseAndDisposeChannel()
        {
            if (this.ContextChannel == null)
            {
                return;
            }

            this.ContextChannel.Faulted -= this.ServiceChannel_Faulted;
            this.ContextChannel.Closed -= this.ServiceChannel_Closed;

            try
            {
                this.EnsureChannelIsClosed();
            }
            catch
            {
            }

            try
            {
                (this.channel as IDisposable)?.Dispose();
            }
            catch (Exception)
            {
            }

            this.channel = null;
            this.OnStateChanged(AvailabilityState.Unavailable);
        }

        /// <summary>
        ///     Finalize when left in that state.
        /// </summary>
        ~ProcessingServiceClient()
        {
            this.Dispose();
        }

        #endregion
    }
}
