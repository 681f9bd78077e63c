/*
 * Information about one task, as the service answers it and sends it in its callbacks.
 */
using System.Runtime.Serialization;
using BraroTec.ProcessingService.TaskDefinitions.Enums;

namespace BraroTec.ProcessingService.TaskDefinitions.DataStructures
{
    [DataContract]
    public class TaskInfo
    {
        /// <summary>
        /// Gets or sets the id that the service gave the task.
        /// </summary>
        [DataMember]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the state of the task.
        /// </summary>
        [DataMember]
        public TaskState State { get; set; }

        /// <summary>
        /// Gets or sets the progress of the task, in percent.
        /// </summary>
        [DataMember]
        public int Progress { get; set; }

        /// <summary>
        /// Gets or sets the parameters that the task was enqueued with.
        /// </summary>
        [DataMember]
        public TaskParameters Parameters { get; set; }
    }
}
