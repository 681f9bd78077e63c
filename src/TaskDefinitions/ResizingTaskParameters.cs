/*
 * The parameters of a resizing task: the size that the task resizes to.
 */
using System.Runtime.Serialization;
using BraroTec.ProcessingService.TaskDefinitions.Utils;

namespace BraroTec.ProcessingService.TaskDefinitions
{
    [DataContract]
    [TaskValue]
    public class ResizingTaskParameters : TaskParameters
    {
        /// <summary>
        /// Gets or sets the target width.
        /// </summary>
        [DataMember]
        public int Width { get; set; }

        /// <summary>
        /// Gets or sets the target height.
        /// </summary>
        [DataMember]
        public int Height { get; set; }
    }
}
