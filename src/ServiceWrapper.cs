namespace KactusDiscovery
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// Opens a WCF channel of contract T to the application server's service at
    /// net.tcp://hostAndPort/serviceName; net.tcp carries the session that the contract needs.
    /// </summary>
    public class ServiceWrapper<T>
    {
        private T channel;

        public ServiceWrapper(string hostAndPort, string serviceName)
        {
            channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + hostAndPort + "/" + serviceName)).CreateChannel();
        }

        public T Channel
        {
            get
            {
                return channel;
            }
        }
    }
}
