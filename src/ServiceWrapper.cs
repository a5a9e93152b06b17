using System;
using System.ServiceModel;

namespace ValreviaDiscovery
{
    /// <summary>
    /// Builds the session channel of T to the app server at net.tcp://{valueA}:{valueB}/, where
    /// valueA is the host and valueB the port. The channel is also an IClientChannel.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string valueA, string valueB)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/"));
            Channel = factory.CreateChannel();
        }

        public T Channel { get; private set; }
    }
}
