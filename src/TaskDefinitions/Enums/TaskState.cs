/*
 * The state of a task in the processing service.
 */
namespace BraroTec.ProcessingService.TaskDefinitions.Enums
{
    public enum TaskState
    {
        Queued,
        Running,
        Completed,
        Aborted
    }
}
