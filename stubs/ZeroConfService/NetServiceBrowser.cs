// Stand-in for the Bonjour library that the app was built on, which can't be had: it browses for
// DNS-SD services by handing the work to Makaretu.Dns.Multicast.
using Makaretu.Dns;

namespace Talnoren.ZeroConfService
{
    public delegate void ServiceFoundEventHandler(NetServiceBrowser browser, NetService service);

    /// <summary>
    /// Asks for the instances of one service type and raises DidFindService for each answer.
    /// </summary>
    public class NetServiceBrowser
    {
        string _type;

        public event ServiceFoundEventHandler DidFindService;

        public void SearchForService(string type)
        {
            _type = type;
            NetService.Discovery.ServiceInstanceDiscovered += Discovery_ServiceInstanceDiscovered;
            NetService.Discovery.QueryServiceInstances(type);
        }

        public void Stop()
        {
            NetService.Discovery.ServiceInstanceDiscovered -= Discovery_ServiceInstanceDiscovered;
        }

        void Discovery_ServiceInstanceDiscovered(object sender, ServiceInstanceDiscoveryEventArgs e)
        {
            if (e.ServiceInstanceName.Parent() != new DomainName(_type + ".local"))
                return;
            ServiceFoundEventHandler handler = DidFindService;
            if (handler != null)
                handler(this, new NetService(_type, e.ServiceInstanceName, e.Message));
        }
    }
}
