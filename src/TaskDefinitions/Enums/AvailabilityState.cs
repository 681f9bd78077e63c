/*
 * Whether the processing service can be used by a client.
 */
namespace BraroTec.ProcessingService.TaskDefinitions.Enums
{
    public enum AvailabilityState
    {
        Available,
        Unavailable
    }
}
