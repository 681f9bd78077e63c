/*
 * A channel factory whose endpoint comes from a WCF client configuration file given by its path,
 * not from the application's own configuration. The endpoint is the file's client endpoint for
 * TChannel's contract, with its binding configuration applied, and with the host and the port of
 * its address replaced where they are given.
 */
using System;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;

namespace BraroTec.ProcessingService.Service.Proxy
{
    public class ConfigurableChannelFactory<TChannel> : ChannelFactory<TChannel>
    {
        private readonly string configurationPath;
        private readonly string host;
        private readonly int port;

        /// <summary>
        /// Built on the first call of CreateDescription once the path is known, and returned by
        /// every call after it, so that factories built from it share one endpoint.
        /// </summary>
        private ServiceEndpoint configuredEndpoint;

        /// <param name="configurationPath">Path to the client configuration file.</param>
        /// <param name="host">When != null, replaces the host of the configured address.</param>
        /// <param name="port">When > 1023, replaces the port of the configured address.</param>
        public ConfigurableChannelFactory(string configurationPath, string host, int port) : base(typeof(TChannel))
        {
            this.configurationPath = configurationPath;
            this.host = host;
            this.port = port;
        }

        protected override ServiceEndpoint CreateDescription()
        {
            // Mono's base constructor calls this before the fields above are set: it then gets the
            // plain description, and a later call the configured endpoint.
            if (this.configurationPath == null)
            {
                return base.CreateDescription();
            }

            if (this.configuredEndpoint == null)
            {
                this.configuredEndpoint = this.ReadEndpoint();
            }
            return this.configuredEndpoint;
        }

        private ServiceEndpoint ReadEndpoint()
        {
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap { ExeConfigFilename = this.configurationPath };
            Configuration configuration = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            ServiceModelSectionGroup serviceModel = ServiceModelSectionGroup.GetSectionGroup(configuration);

            string contractName = typeof(TChannel).FullName;
            ChannelEndpointElement endpointElement = serviceModel.Client.Endpoints.Cast<ChannelEndpointElement>()
                .FirstOrDefault(element => element.Contract == contractName)
                ?? throw new InvalidOperationException($"{this.configurationPath} has no client endpoint for {contractName}.");

            BindingCollectionElement bindingCollection = serviceModel.Bindings[endpointElement.Binding];
            Binding binding = (Binding)Activator.CreateInstance(bindingCollection.BindingType);
            if (!string.IsNullOrEmpty(endpointElement.BindingConfiguration))
            {
                bindingCollection.ConfiguredBindings
                    .First(bindingElement => bindingElement.Name == endpointElement.BindingConfiguration)
                    .ApplyConfiguration(binding);
            }

            UriBuilder address = new UriBuilder(endpointElement.Address);
            if (this.host != null)
            {
                address.Host = this.host;
            }
            if (this.port > 1023)
            {
                address.Port = this.port;
            }

            ServiceEndpoint endpoint = base.CreateDescription();
            endpoint.Binding = binding;
            endpoint.Address = new EndpointAddress(address.Uri);
            return endpoint;
        }
    }
}
