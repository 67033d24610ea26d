/*
 * Main window that starts discovery when it loads and stops it before it closes; both
 * DiscoveryModel calls run on a worker thread, with Busy raised around them for the view. Closing
 * takes two passes. The first pass cancels the close and stops discovery in the background, then a
 * continuation on the UI thread sets m_forceClose and calls Close again. The second pass lets the
 * window close. Version holds the executing assembly's file version as text.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using Lantedor.Production.ApplianceDiscovery.Model;

namespace Lantedor.Production.ApplianceDiscovery.Controls
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : INotifyPropertyChanged
    {
        private readonly DiscoveryModel m_model;
        private bool m_busy;
        private bool m_forceClose;

        public bool Busy
        {
            get { return m_busy; }
            set
            {
                m_busy = value;
                OnPropertyChanged("Busy");
            }
        }

        public DiscoveryModel Model
        {
            get { return m_model; }
        }

        public string Version { get; }

        public MainWindow()
        {
            m_model = new DiscoveryModel();
            Version = GetExecutingAssemblyFileVersion().ToString();
            InitializeComponent();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.ToString());
        }

        private void ButtonBaseOnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void MainWindowOnClosing(object sender, CancelEventArgs e)
        {
            Busy = true;

            if (m_forceClose)
                return;

            // Cancelling here keeps the window open while StopDiscovery runs; the continuation
            // below repeats the close afterwards.
            e.Cancel = true;
            await Task.Run(() =>
            {
                m_model.StopDiscovery();
            }).ContinueWith(task =>
            {
                // The continuation is scheduled on the UI context captured in this handler,
                // because Close must run on the window's thread. Its Close call re-enters the
                // handler, which now returns early.
                Busy = false;
                m_forceClose = true;
                Close();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private async void MainWindowOnLoaded(object sender, RoutedEventArgs e)
        {
            Busy = true;
            await Task.Run(() => { m_model.StartDiscovery(); });
            Busy = false;
        }

        private void WindowMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private static Version GetExecutingAssemblyFileVersion()
        {
            var assemblyPath = Assembly.GetExecutingAssembly().Location;
            if (assemblyPath == null)
                return null;

            return new Version(FileVersionInfo.GetVersionInfo(assemblyPath).FileVersion);
        }
    }
}
