// Stand-in for the Bonjour library that the app was built on, which can't be had: it publishes and
// resolves DNS-SD services by handing the work to Makaretu.Dns.Multicast.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Makaretu.Dns;

namespace Talnoren.ZeroConfService
{
    /// <summary>
    /// A DNS-SD service instance: one that this program publishes, or one that a NetServiceBrowser
    /// found and that Resolve fills in.
    /// </summary>
    public class NetService
    {
        static ServiceDiscovery _discovery;
        static object _discoverySync = new object();

        object _sync = new object();
        string _type;
        ServiceProfile _profile;
        DomainName _fullName;
        DomainName _target;
        Message _browseAnswer;
        bool _resolved;

        public NetService(string type, string name, int port)
        {
            _type = type;
            Name = name;
            Port = port;
            TXTRecordData = new Dictionary<string, string>();
            Addresses = new List<IPAddress>();
        }

        internal NetService(string type, DomainName fullName, Message browseAnswer)
            : this(type, fullName.Labels[0], 0)
        {
            _fullName = fullName;
            _browseAnswer = browseAnswer;
        }

        /// <summary>
        /// Raised once Resolve has the port, host name and an address.
        /// </summary>
        public event EventHandler DidResolveService;

        public string Name { get; private set; }
        public int Port { get; private set; }
        public string HostName { get; private set; }
        public List<IPAddress> Addresses { get; private set; }
        public IDictionary<string, string> TXTRecordData { get; set; }

        /// <summary>
        /// One multicast DNS endpoint for the whole process, started on first use.
        /// </summary>
        internal static ServiceDiscovery Discovery
        {
            get
            {
                lock (_discoverySync)
                {
                    if (_discovery == null)
                    {
                        MulticastService mdns = new MulticastService();
                        _discovery = new ServiceDiscovery(mdns);
                        mdns.Start();
                    }
                    return _discovery;
                }
            }
        }

        public void Publish()
        {
            ServiceProfile profile = new ServiceProfile(Name, _type, (ushort)Port);
            foreach (KeyValuePair<string, string> item in TXTRecordData)
                profile.AddProperty(item.Key, item.Value);
            Discovery.Advertise(profile);
            Discovery.Announce(profile);
            _profile = profile;
        }

        /// <summary>
        /// Withdraws a published service, or gives up resolving a found one.
        /// </summary>
        public void Stop()
        {
            Discovery.Mdns.AnswerReceived -= Mdns_AnswerReceived;
            if (_profile != null)
                Discovery.Unadvertise(_profile);
            _profile = null;
        }

        /// <summary>
        /// Reads the SRV, TXT and A records that came with the browse answer, and asks for them when
        /// some are missing.
        /// </summary>
        public void Resolve()
        {
            Discovery.Mdns.AnswerReceived += Mdns_AnswerReceived;
            Read(_browseAnswer);
            lock (_sync)
            {
                if (_resolved)
                    return;
            }
            Discovery.Mdns.SendQuery(_fullName, DnsClass.IN, DnsType.SRV);
            Discovery.Mdns.SendQuery(_fullName, DnsClass.IN, DnsType.TXT);
            if (_target != null)
                Discovery.Mdns.SendQuery(_target, DnsClass.IN, DnsType.A);
        }

        void Mdns_AnswerReceived(object sender, MessageEventArgs e)
        {
            Read(e.Message);
        }

        void Read(Message message)
        {
            lock (_sync)
            {
                if (_resolved)
                    return;
                List<ResourceRecord> records = message.Answers.Concat(message.AdditionalRecords).ToList();
                foreach (SRVRecord srv in records.OfType<SRVRecord>().Where(r => r.Name == _fullName))
                {
                    Port = srv.Port;
                    _target = srv.Target;
                }
                foreach (TXTRecord txt in records.OfType<TXTRecord>().Where(r => r.Name == _fullName))
                {
                    foreach (string item in txt.Strings)
                    {
                        string[] parts = item.Split(new char[] { '=' }, 2);
                        TXTRecordData[parts[0]] = parts.Length > 1 ? parts[1] : "";
                    }
                }
                if (_target == null)
                    return;
                foreach (ARecord a in records.OfType<ARecord>().Where(r => r.Name == _target))
                {
                    if (!Addresses.Contains(a.Address))
                        Addresses.Add(a.Address);
                }
                if (Addresses.Count == 0)
                    return;
                HostName = _target.ToString();
                _resolved = true;
            }
            Discovery.Mdns.AnswerReceived -= Mdns_AnswerReceived;
            EventHandler handler = DidResolveService;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
