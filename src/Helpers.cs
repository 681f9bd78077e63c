/*
 * Gives every operation of an endpoint's contract a DataContractSerializer behavior that uses one
 * shared resolver, so every message body on that endpoint is typed through it. The call takes
 * effect only if it is made before that endpoint's channel is opened.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;
using BraroTec.ProcessingService.TaskDefinitions.Utils;

namespace BraroTec.ProcessingService.Service
{
    public static class Helpers
    {
        public static void AttachDataContractResolver(ServiceEndpoint endpoint, DataContractResolver dataContractResolver)
        {
            // Setup Endpoint
            ContractDescription contract = endpoint.Contract;
            foreach (OperationDescription operation in contract.Operations)
            {
                DataContractSerializerOperationBehavior dataContractBehavior =
                    operation.Behaviors.Find<DataContractSerializerOperationBehavior>()
                    as DataContractSerializerOperationBehavior;

                // An operation without this behavior gets a new one, so no operation keeps the
                // serializer's default type resolution.
                if (dataContractBehavior == null)
                {
                    dataContractBehavior = new DataContractSerializerOperationBehavior(operation);
                    operation.Behaviors.Add(dataContractBehavior);
                }

                // All operations share the same resolver object, so types registered with it later
                // are also seen by these operations.
                dataContractBehavior.DataContractResolver = dataContractResolver;
            }
        }
    }
}
