using System;
using System.ServiceModel;

namespace ValreviaDiscovery
{
    /// <summary>
    /// Builds the session channel of T to the app server at net.tcp://{host}:{puerto}/. The channel
    /// is also an IClientChannel.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string host, string puerto)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + host + ":" + puerto + "/"));
            Channel = factory.CreateChannel();
        }

        public T Channel { get; private set; }
    }
}
