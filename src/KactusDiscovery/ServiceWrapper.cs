using System.ServiceModel;

namespace KactusDiscovery
{
    public class ServiceWrapper<T>
    {
        public T Channel;

        public ServiceWrapper(string valueA, string valueB)
        {
            ChannelFactory<T> fabrica = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + valueA + "/" + valueB));
            Channel = fabrica.CreateChannel();
        }
    }
}
