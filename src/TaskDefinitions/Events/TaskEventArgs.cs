/*
 * Carries the information of the task that a state or progress event is about.
 */
using System;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;

namespace BraroTec.ProcessingService.TaskDefinitions.Events
{
    public class TaskEventArgs : EventArgs
    {
        public TaskEventArgs(TaskInfo taskInfo)
        {
            this.TaskInfo = taskInfo;
        }

        /// <summary>
        /// Gets the task's information as the service sent it.
        /// </summary>
        public TaskInfo TaskInfo { get; }
    }
}
