/*
 * Builds duplex channels to the processing service and sends the service's callbacks to the given
 * callback client. Before any channel is made, it registers the task types with the shared
 * resolver and attaches that resolver to this factory's endpoint.
 */
using System.ServiceModel;
using BraroTec.ProcessingService.Service.Proxy;
using BraroTec.ProcessingService.TaskDefinitions;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;
using BraroTec.ProcessingService.TaskDefinitions.Utils;

namespace BraroTec.ProcessingService.Service.Client
{
    public class ProcessingServiceClientChannelFactory : ConfigurableDuplexChannelFactory<IProcessingService>
    {
        public ProcessingServiceClientChannelFactory(ProcessingServiceCallbackClient callbackInstance,
            string configurationPath) : this(callbackInstance, configurationPath, null, -1)
        {
        }

        /// <summary>
        /// The base constructor runs first and builds the endpoint description, so SetUp can reach
        /// Endpoint.
        /// </summary>
        public ProcessingServiceClientChannelFactory(ProcessingServiceCallbackClient callbackInstance, string configurationPath, string host, int port)
        : base(callbackInstance, configurationPath, host, port)
        {
            SetUp();
        }

        private void SetUp()
        {
            // On first use, registering the assembly before the attribute means this call maps
            // nothing. The next call then maps every type in that assembly that is marked with
            // TaskValueAttribute, and Stack is added on its own.
            ManualDataContractResolver.RegisterAssembly(typeof(ResizingTaskParameters).Assembly);
            ManualDataContractResolver.RegisterAttribute(new TaskValueAttribute());
            ManualDataContractResolver.RegisterType(typeof(Stack));
            Helpers.AttachDataContractResolver(Endpoint, ManualDataContractResolver.Instance);
        }
    }
}
