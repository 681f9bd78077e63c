/*
 * The priority that a task is enqueued with; a task of higher priority runs first.
 */
namespace BraroTec.ProcessingService.TaskDefinitions.Enums
{
    public enum TaskPriority
    {
        Low,
        Normal,
        High
    }
}
