namespace BraroTec.ProcessingService.Service.FaultContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    ///     The tasks not found fault contract.
    /// </summary>
    [DataContract]
    public class TasksNotFoundFaultContract
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="TasksNotFoundFaultContract"/> class.
        /// </summary>
        public TasksNotFoundFaultContract()
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="TasksNotFoundFaultContract"/> class.
        /// </summary>
        public TasksNotFoundFaultContract(int[] missingTaskIds)
        {
            this.MissingTaskIds = missingTaskIds;
        }

        /// <summary>
        ///     Gets the list of missing tasks.
        /// </summary>
        [DataMember]
        public int[] MissingTaskIds { get; set; }
    }
}
