/*
 * Publishes two DNS-SD services under the pairing code and finds the library that asked to pair.
 * StartBrowser looks for a _touch-able._tcp instance with the given name and resolves the first
 * match. Once resolved, the library's name, host, first address and port go into Common, browsing
 * stops, _dacp-pairing._tcp is published and PairingComplete is raised. A one-shot ten-second
 * timer instead stops browsing and raises BonjourServiceNotFound. The browser, timer, library
 * service and name share one lock, and each callback first checks that it still belongs to the
 * current browse.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Talnoren.ZeroConfService;

namespace Talnoren.WinDACPUtility.ServiceManagers
{
    /// <summary>
    /// Advertises this device as a DACP remote, finds the library that paired with it, and then
    /// advertises the pairing endpoint; all state is static.
    /// </summary>
    public static class BonjourManager
    {
        static NetService _dacpClientService = null;
        static NetService _pairingUtilityService = null;
        static NetServiceBrowser _browser = null;
        static NetService _libraryService = null;
        static Timer _browseTimer = null;
        static string _libraryServiceName;
        /// <summary>
        /// Browse callbacks and the timer run on other threads; StopBrowser is called while this
        /// lock is already held, which works because C# locks are reentrant.
        /// </summary>
        static object _sync = new object();

        public static void StartDACPClientBroadcast()
        {
            // Publish returns null after raising BonjourError, so this field may be null; Stop
            // accepts that.
            _dacpClientService = Publish("_touch-remote._tcp");
        }

        public static void StopDACPClientBroadcast()
        {
            Stop(ref _dacpClientService);
        }

        static void StartPairingUtilityBroadcast()
        {
            _pairingUtilityService = Publish("_dacp-pairing._tcp");
        }

        public static void StopPairingUtilityBroadcast()
        {
            Stop(ref _pairingUtilityService);
        }

        /// <summary>
        /// Browses for the library that called /pair under serviceName; it must be found and
        /// resolved within 10 seconds.
        /// </summary>
        public static void StartBrowser(string serviceName)
        {
            lock (_sync)
            {
                _libraryServiceName = serviceName;
                try
                {
                    _browser = new NetServiceBrowser();
                    _browser.DidFindService += browser_DidFindService;
                    // Due once after 10000 ms with no period. It is created before the search
                    // starts so that a search that never answers still ends.
                    _browseTimer = new Timer(browseTimer_Elapsed, null, 10000, Timeout.Infinite);
                    _browser.SearchForService("_touch-able._tcp");
                }
                catch
                {
                    // Disposes whatever was created before the throw and clears the fields, so no
                    // later find or timer callback treats this browse as current.
                    StopBrowser();
                    Common.SendEventUpdate(PairingUpdateType.BonjourError);
                }
            }
        }

        public static void StopBrowser()
        {
            lock (_sync)
            {
                if (_browseTimer != null)
                    _browseTimer.Dispose();
                // A Timer callback already queued can still run after Dispose; the null field is
                // what browseTimer_Elapsed checks to ignore it.
                _browseTimer = null;
                if (_browser != null)
                    _browser.Stop();
                _browser = null;
                // Also abandons a resolve in progress.
                Stop(ref _libraryService);
            }
        }

        static void browser_DidFindService(NetServiceBrowser browser, NetService service)
        {
            lock (_sync)
            {
                // Skips finds from an earlier, stopped browser, any after the first match, and
                // instances with another name; the name comparison is ordinal and case-sensitive.
                if (browser != _browser || _libraryService != null || service.Name != _libraryServiceName)
                    return;
                _libraryService = service;
            }
            // Resolve can raise DidResolveService before it returns when the browse answer already
            // held every record, so the handler is attached first.
            service.DidResolveService += libraryService_DidResolveService;
            service.Resolve();
        }

        static void libraryService_DidResolveService(object sender, EventArgs e)
        {
            NetService service = (NetService)sender;
            lock (_sync)
            {
                // A resolve that finishes after StopBrowser or a timeout has cleared
                // _libraryService is dropped.
                if (service != _libraryService)
                    return;
                string libraryName;
                // With no CtlN entry, libraryName stays null and PairedLibraryName becomes null.
                service.TXTRecordData.TryGetValue("CtlN", out libraryName);
                Common.PairedLibraryName = libraryName;
                Common.ComputerHostName = service.HostName;
                Common.ComputerIPAddress = service.Addresses[0].ToString();
                Common.ComputerPort = service.Port;
                // Runs after the values are copied, because it stops the library service and
                // clears _libraryService.
                StopBrowser();
            }
            StartPairingUtilityBroadcast();
            Common.SendEventUpdate(PairingUpdateType.PairingComplete);
        }

        static void browseTimer_Elapsed(object state)
        {
            lock (_sync)
            {
                // A firing after a successful resolve or a StopBrowser finds the timer cleared and
                // reports nothing.
                if (_browseTimer == null)
                    return;
                StopBrowser();
            }
            Common.SendEventUpdate(PairingUpdateType.BonjourServiceNotFound);
        }

        /// <summary>
        /// Publishes this program under the pairing code with the TXT records a remote carries; a
        /// failure is reported as a Bonjour error.
        /// </summary>
        static NetService Publish(string type)
        {
            try
            {
                // The instance name is this run's pairing code and the port is read now, so
                // Common.Port must be set before either broadcast starts.
                NetService service = new NetService(type, Common.PairingCodeString, Common.Port);
                Dictionary<string, string> txtRecord = new Dictionary<string, string>();
                txtRecord["DvNm"] = Common.DeviceName;
                txtRecord["RemV"] = "10000";
                txtRecord["DvTy"] = "iPod";
                txtRecord["RemN"] = "Remote";
                txtRecord["txtvers"] = "1";
                txtRecord["Pair"] = Common.PairingCodeString;
                service.TXTRecordData = txtRecord;
                service.Publish();
                return service;
            }
            catch
            {
                Common.SendEventUpdate(PairingUpdateType.BonjourError);
                return null;
            }
        }

        /// <summary>
        /// Taking the field by ref lets the field itself be cleared; a second call does nothing.
        /// </summary>
        static void Stop(ref NetService service)
        {
            if (service != null)
                service.Stop();
            service = null;
        }
    }
}
