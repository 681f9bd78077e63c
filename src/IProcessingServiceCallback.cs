namespace BraroTec.ProcessingService.Service
{
    using System.ServiceModel;
    using TaskDefinitions.DataStructures;

    public interface IProcessingServiceCallback
    {
        /// <summary>
        /// The on task state changed.
        /// </summary>
        /// <param name="info">The info.</param>
        [OperationContract(IsOneWay = true)]
        void OnTaskStateChanged(TaskInfo info);

        /// <summary>
        /// The on task progress changed.
        /// </summary>
        /// <param name="info">The info.</param>
        [OperationContract(IsOneWay = true)]
        void OnTaskProgressChanged(TaskInfo info);
    }
}
