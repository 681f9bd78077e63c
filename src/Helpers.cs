/*
 * Gives every operation of an endpoint's contract a DataContractSerializer behavior that uses one
 * shared resolver, so every message body on that endpoint is typed through it. The call takes
 * effect only if it is made before that endpoint's channel is opened.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Xml;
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
                    operation.Behaviors.Find<DataContractSerializerOperationBehavior>();

                // The behavior found, or none, is replaced by one whose serializers are given the
                // resolver (Mono's own behavior leaves it out), so no operation keeps the
                // serializer's default type resolution.
                if (!(dataContractBehavior is ResolvingOperationBehavior))
                {
                    operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                    dataContractBehavior = new ResolvingOperationBehavior(operation,
                        dataContractBehavior?.DataContractFormatAttribute ?? new DataContractFormatAttribute());
                    operation.Behaviors.Add(dataContractBehavior);
                }

                // All operations share the same resolver object, so types registered with it later
                // are also seen by these operations.
                dataContractBehavior.DataContractResolver = dataContractResolver;
            }
        }

        private class ResolvingOperationBehavior : DataContractSerializerOperationBehavior
        {
            public ResolvingOperationBehavior(OperationDescription operation, DataContractFormatAttribute formatAttribute)
                : base(operation, formatAttribute)
            {
            }

            public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
            {
                return new DataContractSerializer(type, name, ns, knownTypes, this.MaxItemsInObjectGraph,
                    this.IgnoreExtensionDataObject, false, this.DataContractSurrogate, this.DataContractResolver);
            }

            public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes)
            {
                return new DataContractSerializer(type, name, ns, knownTypes, this.MaxItemsInObjectGraph,
                    this.IgnoreExtensionDataObject, false, this.DataContractSurrogate, this.DataContractResolver);
            }
        }
    }
}
