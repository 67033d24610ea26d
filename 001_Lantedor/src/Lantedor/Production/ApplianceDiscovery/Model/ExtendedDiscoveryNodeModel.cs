/*
 * Holds one discovered appliance as a bindable row: each property setter stores its value and
 * raises PropertyChanged with the property's name, so bound views refresh. GetCopy builds a row
 * from a DiscoveredNode and stamps LastUpdate with local time. The four commands are created on
 * first read and then cached, so a binding always gets the same instance. Their enabled state
 * comes from RelayCommand, which WPF re-queries on its own schedule or when DeviceStatus changes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Windows.Input;
using Lantedor.Production.ApplianceDiscovery.Controls;
using Lantedor.Production.ApplianceDiscovery.Helpers;
using Lantedor.Production.ApplianceDiscovery.Lib;

namespace Lantedor.Production.ApplianceDiscovery.Model
{
    public class ExtendedDiscoveryNodeModel : INotifyPropertyChanged
    {
        private RelayCommand m_copyCommand;
        private RelayCommand m_copyMacCommand;
        private DateTime    m_deviceDateTime;
        private ComponentStatus m_deviceStatus;
        private IPAddress   m_ip;
        private bool        m_isDeviceReady;
        private DateTime    m_lastUpdate;
        private string      m_macAddress;
        private string      m_name;
        private RelayCommand m_portalCommand;
        private RelayCommand m_rdpCommand;

        public ICommand CopyInfoToClipboardCommand
        {
            get
            {
                return m_copyCommand ?? (m_copyCommand = new RelayCommand(param => ClipBoardManager<string>.CopyToClipboard($"{Name} : {MacAddress} : {Ip}"),
                    param => !string.IsNullOrEmpty(MacAddress)));
            }
        }

        public ICommand CopyMacToClipboardCommand
        {
            get
            {
                // Uses the same enable rule as the info copy, but only the MAC string goes to the
                // clipboard.
                return m_copyMacCommand ?? (m_copyMacCommand = new RelayCommand(param => ClipBoardManager<string>.CopyToClipboard(MacAddress),
                   param => !string.IsNullOrEmpty(MacAddress)));
            }
        }

        public DateTime DeviceDateTime
        {
            get { return m_deviceDateTime; }
            set
            {
                m_deviceDateTime = value;
                OnPropertyChanged("DeviceDateTime");
            }
        }

        public ComponentStatus DeviceStatus
        {
            get { return m_deviceStatus; }
            set
            {
                // Returning on an equal value means a repeated status raises neither the requery
                // nor the notification.
                if (m_deviceStatus == value)
                    return;

                m_deviceStatus = value;
                // Makes WPF re-run every CanExecute, because RelayCommand ties CanExecuteChanged
                // to CommandManager.RequerySuggested, so command states refresh without waiting
                // for user input.
                CommandManager.InvalidateRequerySuggested();
                OnPropertyChanged("DeviceStatus");
            }
        }

        public ICommand GoToPortalCommand
        {
            get
            {
                return m_portalCommand ?? (m_portalCommand = new RelayCommand(param => Process.Start("IExplore.exe", $"http://{Ip}/Portal"),
                    param => true));
            }
        }

        public ICommand GoToRdpCommand
        {
            get
            {
                // Opens the password dialog for this row modally; ShowDialog blocks until the
                // dialog closes.
                return m_rdpCommand ?? (m_rdpCommand = new RelayCommand(param => new RDP(this).ShowDialog(),
                    param => true));
            }
        }

        public IPAddress Ip
        {
            get { return m_ip; }
            set
            {
                m_ip = value;
                OnPropertyChanged("Ip");
            }
        }

        public bool IsDeviceReady
        {
            get { return m_isDeviceReady; }
            set
            {
                m_isDeviceReady = value;
                OnPropertyChanged("IsDeviceReady");
            }
        }

        public DateTime LastUpdate
        {
            get { return m_lastUpdate; }
            set
            {
                m_lastUpdate = value;
                OnPropertyChanged("LastUpdate");
            }
        }

        public string MacAddress
        {
            get { return m_macAddress; }
            set
            {
                m_macAddress = value;
                OnPropertyChanged("MacAddress");
            }
        }

        public string Name
        {
            get { return m_name; }
            set
            {
                m_name = value;
                OnPropertyChanged("Name");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Only name, IP and MAC come from the node; status, readiness and device time keep their
        /// type defaults.
        /// </summary>
        public static ExtendedDiscoveryNodeModel GetCopy(DiscoveredNode node, DiscoveryModel parent)
        {
            return new ExtendedDiscoveryNodeModel
            {
                Name = node.Name,
                Ip = node.Ip,
                MacAddress = node.MacAddress,
                LastUpdate = DateTime.Now
            };
        }
    }
}
