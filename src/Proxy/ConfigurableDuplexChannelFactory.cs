/*
 * Wraps a duplex channel factory so that channels requested through the configurable base class
 * carry a callback instance context.
 */
using System;
using System.ServiceModel;

namespace BraroTec.ProcessingService.Service.Proxy
{
    public class ConfigurableDuplexChannelFactory<TChannel> : ConfigurableChannelFactory<TChannel>
    {
        private readonly DuplexChannelFactory<TChannel> factory;
        
        public ConfigurableDuplexChannelFactory(object callbackObject, string configurationPath, string host, int port) : base(configurationPath, host, port)
        {
            // The callback object is wrapped so that the service's calls on it are dispatched to
            // that object.
            InstanceContext ctx = new InstanceContext(callbackObject);
            InitializeEndpoint((string)null, null);
            // The duplex factory is built from the base description after InitializeEndpoint.
            // CreateChannel forwards to it, so every channel gets the callback context.
            this.factory = new DuplexChannelFactory<TChannel>(ctx, base.CreateDescription());
        }

        public ConfigurableDuplexChannelFactory(object callbackObject, string configurationPath) : this(callbackObject, configurationPath, null, -1)
        {
        }

        public override TChannel CreateChannel(EndpointAddress address, Uri via)
        {
            return factory.CreateChannel(address, via);
        }
    }
}
