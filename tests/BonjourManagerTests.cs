/*
 * Checks BonjourManager against real multicast DNS. Each test gets its own MulticastService and
 * ServiceDiscovery, started in the constructor and stopped in Dispose, to browse for what the
 * manager publishes and to advertise a fake library. FindOwnInstance picks this run's instance out
 * of browse answers by its pairing-code label. WaitForUpdate runs an action and returns the first
 * PairingUpdate raised within fifteen seconds. Common and BonjourManager are static, so each test
 * sets Port itself and stops what it started.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Makaretu.Dns;
using Talnoren.WinDACPUtility.ServiceManagers;
using Xunit;

namespace Talnoren.WinDACPUtility.Tests
{
    /// <summary>
    /// Sends multicast DNS, so it runs only inside the namespace that tests/netns-run makes.
    /// </summary>
    public class BonjourManagerTests : IDisposable
    {
        MulticastService _mdns = new MulticastService();
        ServiceDiscovery _discovery;

        public BonjourManagerTests()
        {
            // Failing in the constructor fails every test when no interface named mdns0 exists,
            // which catches a run outside that namespace.
            Assert.True(NetworkInterface.GetAllNetworkInterfaces().Any(i => i.Name == "mdns0"), "Run the tests through tests/netns-run.");
            _discovery = new ServiceDiscovery(_mdns);
            // ServiceDiscovery is attached before the service starts, the same order
            // NetService.Discovery uses.
            _mdns.Start();
        }

        public void Dispose()
        {
            _discovery.Dispose();
            _mdns.Stop();
        }

        /// <summary>
        /// Browses for serviceType and returns the TXT and SRV records of this program's instance.
        /// </summary>
        Message FindOwnInstance(string serviceType)
        {
            Message found = null;
            ManualResetEvent done = new ManualResetEvent(false);
            _discovery.ServiceInstanceDiscovered += (sender, e) =>
            {
                // Matches on both the first label and the parent domain, so only this run's
                // instance of the asked type counts, e.g. the pairing code under
                // _touch-remote._tcp.local.
                if (e.ServiceInstanceName.Labels[0] == Common.PairingCodeString && e.ServiceInstanceName.Parent() == new DomainName(serviceType + ".local"))
                {
                    found = e.Message;
                    done.Set();
                }
            };
            _discovery.QueryServiceInstances(serviceType);
            Assert.True(done.WaitOne(10000), serviceType + " was not found");
            return found;
        }

        static PairingUpdateType WaitForUpdate(Action action)
        {
            // This start value is never returned: the wait either sees an update or fails the
            // assertion.
            PairingUpdateType update = PairingUpdateType.SearchingForLibrary;
            ManualResetEvent done = new ManualResetEvent(false);
            EventHandler<PairingUpdateEventArgs> handler = (sender, e) => { update = e.Type; done.Set(); };
            Common.PairingUpdate += handler;
            try
            {
                action();
                // Fifteen seconds outlasts the manager's ten-second browse timer, so the not-found
                // report arrives before this wait gives up.
                Assert.True(done.WaitOne(15000), "no pairing update");
                return update;
            }
            finally
            {
                // Removing the handler even on failure keeps it from catching updates meant for
                // later tests.
                Common.PairingUpdate -= handler;
            }
        }

        [Fact]
        public void DACPClientBroadcast_PublishesTheRemoteWithItsPort()
        {
            Common.Port = 50123;
            BonjourManager.StartDACPClientBroadcast();
            try
            {
                Message answer = FindOwnInstance("_touch-remote._tcp");
                // Single also asserts that the answer carries exactly one SRV record.
                Assert.Equal(50123, answer.AdditionalRecords.OfType<SRVRecord>().Single().Port);
                Assert.Contains("Pair=" + Common.PairingCodeString, answer.AdditionalRecords.OfType<TXTRecord>().Single().Strings);
            }
            finally
            {
                BonjourManager.StopDACPClientBroadcast();
            }
        }

        [Fact]
        public void StartBrowser_ResolvesTheLibraryAndPublishesThePairingEndpoint()
        {
            // Port 3690 differs from the default 3689, so ShowPortNumber is expected to be true
            // below.
            ServiceProfile library = new ServiceProfile("TestLibrary", "_touch-able._tcp", 3690);
            library.AddProperty("CtlN", "Test Library");
            _discovery.Advertise(library);
            Common.Port = 50124;
            try
            {
                Assert.Equal(PairingUpdateType.PairingComplete, WaitForUpdate(() => BonjourManager.StartBrowser("TestLibrary")));
                Assert.Equal("Test Library", Common.PairedLibraryName);
                Assert.Equal(library.HostName.ToString(), Common.ComputerHostName);
                // The manager keeps only the first resolved address, so any of the library host's
                // A records is accepted.
                Assert.Contains(Common.ComputerIPAddress, library.Resources.OfType<ARecord>().Select(a => a.Address.ToString()));
                Assert.Equal(3690, Common.ComputerPort);
                Assert.True(Common.ShowPortNumber);

                Message answer = FindOwnInstance("_dacp-pairing._tcp");
                Assert.Equal(50124, answer.AdditionalRecords.OfType<SRVRecord>().Single().Port);
            }
            finally
            {
                // A successful browse has already stopped itself, so only the pairing broadcast is
                // left to withdraw.
                BonjourManager.StopPairingUtilityBroadcast();
            }
        }

        [Fact]
        public void StartBrowser_ReportsALibraryThatNobodyAdvertises()
        {
            // Nothing is advertised under this name, so only the ten-second timer can end the
            // browse.
            Assert.Equal(PairingUpdateType.BonjourServiceNotFound, WaitForUpdate(() => BonjourManager.StartBrowser("NoSuchLibrary")));
        }
    }
}
