using System.ServiceModel;

namespace KactusDiscovery
{
    public class ServiceWrapper<T>
    {
        public T Channel;

        public ServiceWrapper(string servidor, string servicio)
        {
            // Security is off, so the host's binding must also use SecurityMode.None.
            ChannelFactory<T> fabrica = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + servidor + "/" + servicio));
            Channel = fabrica.CreateChannel();
        }
    }
}
