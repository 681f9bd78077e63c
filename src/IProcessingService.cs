namespace BraroTec.ProcessingService.Service
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using DataContracts;
    using FaultContracts;
    using TaskDefinitions;
    using TaskDefinitions.Events;
    using TaskDefinitions.DataStructures;

    /// <summary>
    ///     Service interface for the processing service.
    /// </summary>
    [ServiceContract(CallbackContract =typeof(IProcessingServiceCallback))]
    public interface IProcessingService
    {
        #region Events
        event EventHandler<TaskEventArgs> TaskStateChanged;
        event EventHandler<TaskEventArgs> TaskProgressChanged;
        event EventHandler<AvailabilityEventArgs> AvailabilityChanged;
        #endregion

        #region Common - TryEnqueueTask, GetAllTasksInQueue, GetAllRunningTasks, GetTaskInfo, ClearQueue, RegisterClient, UnregisterClient, AbortAndRemoveTasksFromQueue

        /// <summary>
        ///     Enqueues the task.
        /// </summary>
        /// <param name="taskCreation">
        ///     The task creation.
        /// </param>
        /// <param name="taskGroupCreation">
        ///     The task group.
        /// </param>
        /// <param name="applicationId">
        ///     Identity of the application that is requesting the test and is enqueueing the task.
        /// </param>
        /// <returns>
        ///     The TaskId associated with the enqueued task.
        /// </returns>
        [OperationContract]
        [FaultContract(typeof(TasksNotFoundFaultContract))]
        int TryEnqueueTask(TaskCreationContract taskCreation, GroupCreationContract taskGroupCreation, string applicationId);

        /// <summary>
        ///     Retrieves all the tasks currently in the queue by their id.
        /// </summary>
        [OperationContract]
        List<int> GetAllTasksInQueue();

        /// <summary>
        ///     Retrieves all the tasks that are currently being executed by their id.
        /// </summary>
        [OperationContract]
        List<int> GetAllRunningTasks();

        /// <summary>
        ///     Retrieves task'es information (execution, what has been run, etc ...).
        /// </summary>
        /// <param name="taskId">
        ///     The task Id.
        /// </param>
        [OperationContract]
        TaskInfo GetTaskInfo(int taskId);

        /// <summary>
        ///     Clears the queue of all tasks that are currently waiting to be executed.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ClearQueue();

        /// <summary>
        ///     Registers the current clients.
        /// </summary>
        [OperationContract]
        string RegisterClient();

        /// <summary>
        ///     Unregisters the current clients.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void UnregisterClient();

        /// <summary>
        /// Remove the tasks that are queried and not yet started.
        /// </summary>
        /// <param name="taskIds">The list of task ids.</param>
        [OperationContract(IsOneWay = true)]
        void AbortAndRemoveTasksFromQueue(List<int> taskIds);
        #endregion

        #region Tasks API - 

        /// <summary>
        ///     Retrieves all application ids known to the service.
        /// </summary>
        [OperationContract]
        List<string> GetAllApplicationsIds();

        /// <summary>
        ///     Return all tags that exist for given application id.
        /// </summary>
        [OperationContract]
        List<string> GetAllTagsForApplicationId(string applicationId);

        /// <summary>
        ///     Retrieves Task ids for given application id.
        /// </summary>
        /// <param name="applicationId">The application id.</param>
        [OperationContract]
        List<int> GetAllTasksForApplicationId(string applicationId);

        /// <summary>
        ///     Retrieves Task ids for given task group tag.
        /// </summary>
        /// <param name="tag">The tag.</param>
        [OperationContract]
        List<int> GetAllTasksForTag(string tag);

        /// <summary>
        ///     Retrieves Task ids for given application id and tag.
        /// </summary>
        /// <param name="applicationId">The application id.</param>
        /// <param name="tag">The tag.</param>
        [OperationContract]
        List<int> GetAllTasksForApplicationIdTag(string applicationId, string tag);


        /// <summary>
        ///     Update all tasks associated with provided application and group tag, with given values.
        ///     If the task parameters allow it, then the task is updated. Otherwise, the task is not updated.
        /// </summary>
        /// <param name="applicationId">The application id.</param>
        /// <param name="tag">The tag.</param>
        /// <param name="taskParametersNames">The task parameters names.</param>
        /// <param name="values">The values.</param>
        /// <returns>
        ///     The <see cref="Dictionary{TKey, TValue}" />.
        /// </returns>
        [OperationContract]
        Dictionary<int, bool> UpdateAllTasksForApplicationIdTag(string applicationId, string tag, List<string> taskParametersNames, Dictionary<string, object> values);
        #endregion

        #region Internal (IsAvailable)

        /// <summary>
        ///     Check if the service is available. If not, client will not be able to call other functions on the service.
        /// </summary>
        [OperationContract]
        bool IsAvailable();
        #endregion
    }
}
