/*
 * Carries the availability that the service has changed to.
 */
using System;
using BraroTec.ProcessingService.TaskDefinitions.Enums;

namespace BraroTec.ProcessingService.TaskDefinitions.Events
{
    public class AvailabilityEventArgs : EventArgs
    {
        public AvailabilityEventArgs(AvailabilityState state)
        {
            this.State = state;
        }

        /// <summary>
        /// Gets the new availability state.
        /// </summary>
        public AvailabilityState State { get; }
    }
}
