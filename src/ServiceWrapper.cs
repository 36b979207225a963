namespace KactusDiscovery
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// Opens a WCF channel of contract T to the application server. valueA is the server's
    /// host:port and valueB the service name; net.tcp carries the session that the contract needs.
    /// </summary>
    public class ServiceWrapper<T>
    {
        private T channel;

        public ServiceWrapper(string valueA, string valueB)
        {
            channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + valueA + "/" + valueB)).CreateChannel();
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
