/*
 * The base of the parameters that a task is enqueued with. Each kind of task has its own subclass,
 * marked with TaskValueAttribute, so that the shared resolver types it on the wire.
 */
using System.Runtime.Serialization;

namespace BraroTec.ProcessingService.TaskDefinitions
{
    [DataContract]
    public abstract class TaskParameters
    {
    }
}
