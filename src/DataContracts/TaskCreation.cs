namespace BraroTec.ProcessingService.Service.DataContracts
{
    using System.Runtime.Serialization;
    using TaskDefinitions;
    using TaskDefinitions.Enums;

    /// <summary>
    /// Data contract class that describes all the information needed for the service to enqueue new task.
    /// </summary>
    [DataContract(Name = "TaskCreation")]
    public class TaskCreationContract
    {
        /// <summary>
        ///     Gets or sets the priority of the task being enqueued.
        /// </summary>
        [DataMember(Name = "Priority", IsRequired = true)]
        public TaskPriority Priority
        {
            get;
            set;
        }

        /// <summary>
        ///     Gets or sets the task dependencies creation contract.
        /// </summary>
        [DataMember(Name = "Dependencies", IsRequired = false)]
        public TaskDependencyCreationContract Dependencies
        {
            get;
            set;
        }

        /// <summary>
        ///     Gets or sets the task parameters..
        /// </summary>
        [DataMember(Name = "Parameters", IsRequired = true)]
        public TaskParameters Parameters
        {
            get;
            set;
        }

        /// <summary>
        ///     Validate the current object.
        /// </summary>
        /// <param name="errorMessage">Out parameter that contains the list of all error messages if any exist.</param>
        /// <returns>True if the current instance is valid, otherwise false.</returns>
        public bool Validate(out string errorMessage)
        {
            if (this.Parameters == null)
            {
                errorMessage = "Task parameters can not be null.";
                return false;
            }
            errorMessage = null;
            return true;
        }
    }

    /// <summary>
    ///     Data contract class the describes the task dependencies.
    /// </summary>
    [DataContract(Name = "TaskDependencies")]
    public class TaskDependencyCreationContract
    {
        /// <summary>
        ///     Gets or sets a value indicating whether due to unmet dependencies the given task should be marked as failed.
        /// </summary>
        [DataMember(Name = "FailOnMissingDependencies", IsRequired = false)]
        public bool FailOnMissingDependencies
        {
            get;
            set;
        }

        /// <summary>
        ///     Gets or sets the tasks representing set of dependecies. The tasks need to have been enqueued in the proccessing queue.
        /// </summary>
        [DataMember(Name = "Tasks", IsRequired = false)]
        public TaskIdCollectionContract Tasks
        {
            get;
            set;
        }

        public TaskDependencyCreationContract()
        {
            this.FailOnMissingDependencies = true;
            this.Tasks = new TaskIdCollectionContract();
        }

        public TaskDependencyCreationContract(bool failOnMissingDependencies, System.Collections.Generic.IEnumerable<int> idsOfParentTasks)
        {
            this.FailOnMissingDependencies = failOnMissingDependencies;
            this.Tasks = new TaskIdCollectionContract(idsOfParentTasks);
        }
    }

    /// <summary>
    ///     Data contract class that describes collection of <see cref="Task"/> ids, that the task has dependecies on.
    /// </summary>
    [CollectionDataContract(Name = "Tasks", ItemName = "Id")]
    public class TaskIdCollectionContract : System.Collections.ObjectModel.Collection<int>
    {
        public TaskIdCollectionContract()
        {
        }

        public TaskIdCollectionContract(System.Collections.Generic.IEnumerable<int> taskIds)
            : base(System.Linq.Enumerable.ToList(taskIds))
        {
        }

        public override string ToString()
        {
            return string.Join(", ", this);
        }
    }
}
