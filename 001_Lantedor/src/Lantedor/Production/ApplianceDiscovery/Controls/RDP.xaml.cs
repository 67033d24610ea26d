/*
 * Modal dialog that collects the admin password for one appliance and starts a remote desktop
 * session to it. The constructor copies the node's IP text, MAC and name into fields, so the
 * dialog does not follow later changes to the row. The connect command stays disabled until
 * Password is non-empty. When run, it passes host, name, the fixed user Admin and the password to
 * RemoteDesktopHelper.Rdc, then launches mstsc.exe with the path Rdc returns and closes the
 * dialog.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Lantedor.Production.ApplianceDiscovery.Helpers;
using Lantedor.Production.ApplianceDiscovery.Model;

namespace Lantedor.Production.ApplianceDiscovery.Controls
{
    /// <summary>
    /// Interaction logic for RDP.xaml
    /// </summary>
    public partial class RDP : INotifyPropertyChanged
    {
        private readonly string m_hostName;
        private readonly string m_name;
        private RelayCommand m_copyCommand;
        private string       m_macAddress;
        private string       m_password;
        private RelayCommand m_rdpCommand;

        public ICommand CopyToClipboardCommand
        {
            get
            {
                return m_copyCommand ?? (m_copyCommand = new RelayCommand(param => ClipBoardManager<string>.CopyToClipboard(MacAddress),
                    param => !string.IsNullOrEmpty(MacAddress)));
            }
        }

        public ICommand GoToRdpCommand
        {
            get
            {
                return m_rdpCommand ?? (m_rdpCommand = new RelayCommand(param =>
                {
                    string filePath;
                    // The user's temp folder is passed as the target location, and the resulting
                    // path comes back through filePath.
                    RemoteDesktopHelper.Rdc(Path.GetTempPath(), m_hostName, m_name, "Admin", m_password, out filePath, 768, 1024, false);
                    // The quotes keep a path that contains spaces as one argument to mstsc.exe.
                    Process.Start("mstsc.exe", $"\"{filePath}\"");
                    Close();
                }, param => !string.IsNullOrEmpty(Password)));
            }
        }

        public string MacAddress
        {
            get { return m_macAddress; }
            private set
            {
                m_macAddress = value;
                OnPropertyChanged("MacAddress");
            }
        }

        public string Password
        {
            get { return m_password; }
            set
            {
                m_password = value;
                OnPropertyChanged("Password");
            }
        }

        public RDP()
        {
            InitializeComponent();
        }

        public RDP(ExtendedDiscoveryNodeModel nodeModel)
        {
            InitializeComponent();
            // A null node leaves host, name, MAC and password null, so both the copy and connect
            // commands stay disabled.
            if (nodeModel == null)
                return;

            m_hostName = nodeModel.Ip.ToString();
            MacAddress = nodeModel.MacAddress;
            Password = string.Empty;
            m_name = nodeModel.Name;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void ButtonBaseOnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void WindowMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove works only while the left button is held down, so presses of other buttons
            // are ignored here.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
    }
}
