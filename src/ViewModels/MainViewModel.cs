/*
 * Backs the main window: holds the observable list of discovered services, a view of it filtered
 * by the search text, and a Discovering flag that is true while a discovery run is in progress. A
 * run calls OlimexDiscovery over IPv4 and, when the host has a non-Teredo IPv6 address, IPv6, then
 * XpicoDiscovery, and ends by checking the Windows Firewall for both discovery ports, showing a
 * dialog when a check fails. Discovery starts from the constructor and again on each DiscoverCmd
 * execution.
 */
namespace BraviLin.ViewModels
{
    using Models;
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Net.Sockets;
    using System.Runtime.CompilerServices;
    using System.Windows.Data;
    using System.Windows.Input;
    using Utils;
    using MahApps.Metro.Controls.Dialogs;
    using log4net;
    using System.Reflection;
    using Newtonsoft.Json;
    using NetFwTypeLib;
    using System.Net;
    using System.Net.NetworkInformation;
    using MvvmDialogs;
    using System.Threading.Tasks;
    using System.Windows.Controls;

    internal class MainViewModel : ViewModelBase
    {
        readonly IDialogService DialogService;
        private string _search = "";
        public string Title { get; set; }
        public string Search
        {
            get { return _search; }
            // Each change re-runs SearchFilter over every item by refreshing the view; no
            // property-changed notification is raised.
            set
            {
                _search = value;
                ServicesView.Refresh();
            }
        }
        public ICollectionView ServicesView { get; set; }
        public ObservableCollection<Service> Services { get; set; }

        private bool _discovering;

        private OlimexDiscovery olimexDiscoverer;
        private XpicoDiscovery xpicoDiscoverer;
        private IDialogCoordinator dialogCoordinator;

        public MainViewModel(IDialogCoordinator instance)
        {
            Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Title = "Eltetor Discovery Tool" + " (" + this.Version + ")";
            DialogService = new DialogService();
            dialogCoordinator = instance;
            olimexDiscoverer = new OlimexDiscovery();
            xpicoDiscoverer = new XpicoDiscovery();
            Services = new ObservableCollection<Service>();
            // The default view wraps Services, so items the discoverers add show up in it subject
            // to SearchFilter.
            ServicesView = CollectionViewSource.GetDefaultView(Services);
            ServicesView.Filter = SearchFilter;
            // Started without awaiting, so the constructor returns while discovery runs.
            DiscoverEltetorDevices();

        }

        private async Task DiscoverEltetorDevices()
        {
            Discovering = true;
            try
            {
                await EtxDiscovery();
            }
            finally
            {
                // Inside finally, so the flag is cleared even when a discovery step throws.
                Discovering = false;
            }
        }

        /// <summary>
        /// Matches case-insensitively on hostname, serial number, or MAC address with colons
        /// removed, so the search a1b2 matches a MAC of A1:B2:C3:D4:E5:F6. Entries with no Device
        /// or no Hostname are always hidden, and an empty search shows all others.
        /// </summary>
        private bool SearchFilter(object o)
        {
            Service service = o as Service;
            return service != null 
                && service.Device != null 
                && service.Device.Hostname != null
                && (service.Device.Hostname.ToLower().Contains(Search.ToLower()) 
                || service.Device.SerialNumber.ToLower().Contains(Search.ToLower())
                || service.Device.MacAddress.Replace(":", "").ToLower().Contains(Search.ToLower()));
        }

        public bool Discovering
        {
            get { return _discovering; }
            set
            {
                _discovering = value;
                NotifyPropertyChanged("Discovering");
            }
        }
        public string Version { get; set; }

        /// <summary>
        /// Uses the Windows Firewall COM interfaces to decide whether this executable may receive
        /// UDP over IPv4 on port, and adds an inbound allow rule if it may not. Returns false when
        /// the port is restricted, when a rule already exists yet the port is still not allowed, or
        /// on an access-denied error; any other error counts as success.
        /// </summary>
        public static Boolean CheckFirewall(int port)
        {
            using (UdpClient client = new UdpClient())
            {
                try
                {

                    var fwMgrTypeVal = Type.GetTypeFromProgID("HNetCfg.FwMgr");
                    var fwMgr = (INetFwMgr)Activator.CreateInstance(fwMgrTypeVal);
                    fwMgr.IsPortAllowed(Assembly.GetExecutingAssembly().Location, NET_FW_IP_VERSION_.NET_FW_IP_VERSION_V4, port, null, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP, out var allowed, out var restricted);
                    if ((bool)restricted)
                    {
                        return false;
                    }

                    if (!(bool)allowed)
                    {
                        var firewallRule = (INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                        firewallRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                        firewallRule.Description = "Allow Eltetor UDP Discovery.";
                        firewallRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
                        firewallRule.Enabled = true;
                        firewallRule.InterfaceTypes = "All";
                        firewallRule.Name = "ElteTor UDP Discovery";
                        firewallRule.Protocol = (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP;
                        firewallRule.LocalPorts = port.ToString();
                        var firewallPolicyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                        var firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(firewallPolicyType);

                        // A rule is added only when none with this name exists; otherwise the port
                        // is queried again, without naming the executable, and that answer is
                        // returned.
                        var oldRule = firewallPolicy.Rules.OfType<INetFwRule>().Where(x =>
                        {
                            return x.Name == "ElteTor UDP Discovery";
                        }).FirstOrDefault();
                        if (oldRule == null)
                        {
                            firewallPolicy.Rules.Add(firewallRule);
                            return true;
                        }
                        fwMgr.IsPortAllowed(null, NET_FW_IP_VERSION_.NET_FW_IP_VERSION_V4, port, null, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP, out allowed, out restricted);
                        return (bool)allowed;
                    }
                } catch (Exception e)
                {
                    if (e.HResult == unchecked((int)0x80070005))
                    {
                        // access denied
                        return false;
                    }
                    return true;
                }
                return true;
            }
        }

        /// <summary>
        /// True when the host has any IPv4 address other than 127.0.0.1.
        /// </summary>
        public bool IsIPv4Enabled()
        {
            foreach (var a in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (a.AddressFamily.Equals(AddressFamily.InterNetwork))
                {
                    if (!a.Equals(IPAddress.Loopback))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True for any IPv6 address that is not Teredo, link-local and loopback addresses
        /// included.
        /// </summary>
        public bool IsIPv6Enabled()
        {
            foreach (var a in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (a.AddressFamily.Equals(AddressFamily.InterNetworkV6))
                {
                    if (!a.IsIPv6Teredo)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs each discovery step in sequence on the same Services collection; the firewall
        /// checks follow discovery, so their dialogs appear only after every step has finished.
        /// </summary>
        private async Task EtxDiscovery()
        {
            Console.WriteLine("starting discovery");
            await olimexDiscoverer.IPv4Discovery(Services);
            if (IsIPv4Enabled())
            {
                await olimexDiscoverer.IPv4Discovery(Services);
            }
            if (IsIPv6Enabled())
            {
                await olimexDiscoverer.IPv6Discovery(Services);
            }
            await xpicoDiscoverer.IPv4Discovery(Services);
            // Each port is checked separately, so both dialogs can appear in one run, one after
            // the other.
            if (!CheckFirewall(OlimexDiscovery.DISCOVERY_PORT))
            {
                await dialogCoordinator.ShowMessageAsync(this, "Discovery Failed", "An issue occured while sending message on port " + OlimexDiscovery.DISCOVERY_PORT + ". Please check firewall settings.");
            }
            if (!CheckFirewall(XpicoDiscovery.DISCOVERY_PORT))
            {
                await dialogCoordinator.ShowMessageAsync(this, "Discovery Failed", "An issue occured while sending message on port " + XpicoDiscovery.DISCOVERY_PORT + ". Please check firewall settings.");
            }
        }

        /// <summary>
        /// Each read builds a new command that can always execute.
        /// </summary>
        public ICommand DiscoverCmd
        {
            get { return new RelayCommand(DiscoverStart, AlwaysTrue); }
        }

        private bool AlwaysTrue()
        {
            return true;
        }

        private bool AlwaysFalse()
        {
            return false;
        }

        /// <summary>
        /// Fires discovery without awaiting; progress is reported only through Discovering.
        /// </summary>
        private void DiscoverStart()
        {
            var task = DiscoverEltetorDevices();

        }
    }

    /// <summary>
    /// Base for view models; NotifyPropertyChanged raises PropertyChanged with the calling member's
    /// name when no name is given, and does nothing when no handler is attached.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Initialized in ViewModelBase, so every derived view model logs under the ViewModelBase
        /// logger name.
        /// </summary>
        protected static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
