/*
 * Drives the pairing window by swapping four page objects in one content control. It shows the
 * loading page at construction and the main page with the PIN once the window has rendered and the
 * HTTP listener and broadcast have started. After that it shows the please-wait page while
 * searching and the finish page on completion. Updates from Common.PairingUpdate are marshalled
 * onto the UI thread before any control is touched. Closing the window stops the browser, both
 * broadcasts and the listener, and the static Instance lets HTTPManager reach this window's
 * Dispatcher.
 */
using Talnoren.WinDACPUtility.Controls;
using Talnoren.WinDACPUtility.ServiceManagers;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Talnoren.WinDACPUtility
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set in the constructor, so it stays null until the first window is built; HTTPManager
        /// uses it to post work to the UI thread.
        /// </summary>
        public static MainWindow Instance { get; private set; }
        /// <summary>
        /// The pages are created once and reused, and PairingUpdate compares Content against
        /// _finishPage by reference.
        /// </summary>
        LoadingPage _loadingPage = new LoadingPage();
        MainPage _mainPage = new MainPage();
        PleaseWaitPage _pleaseWaitPage = new PleaseWaitPage();
        FinishPage _finishPage = new FinishPage();

        public MainWindow()
        {
            this.InitializeComponent();
            Instance = this;
            _finishPage.IPHostButton.Click += IPHostButton_Click;
            _finishPage.ManualPairingButton.Click += ManualPairingButton_Click;

            // The format pads the PIN to four digits, so 42 becomes "0042" and is shown as "0 0 4
            // 2" on the main page and "0042" on the finish page; the padding also guarantees the
            // four indexes below exist.
            string pinString = Common.PIN.ToString("0000");
            string pinStringSpaced = string.Format("{0} {1} {2} {3}", pinString[0], pinString[1], pinString[2], pinString[3]);
            _mainPage.lblPIN.Content = pinStringSpaced;
            _finishPage.PINTextBlock.Text = pinString;
            
            windowContentControl.Content = _loadingPage;

            VersionText.Text = "v" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        }

        /// <summary>
        /// Toggles the finish page between the host name and the IP address, and the button label
        /// names the view the next click switches to.
        /// </summary>
        void IPHostButton_Click(object sender, RoutedEventArgs e)
        {
            if (_finishPage.HostTextBlock.Visibility == Visibility.Visible)
            {
                _finishPage.HostTextBlock.Visibility = Visibility.Collapsed;
                _finishPage.IPTextBlock.Visibility = Visibility.Visible;
                _finishPage.IPHostButton.Content = "Host";
            }
            else
            {
                _finishPage.HostTextBlock.Visibility = Visibility.Visible;
                _finishPage.IPTextBlock.Visibility = Visibility.Collapsed;
                _finishPage.IPHostButton.Content = "IP";
            }
        }

        /// <summary>
        /// Hides the library name and manual-pairing grid and reveals the host line with its
        /// toggle, starting on the host view.
        /// </summary>
        void ManualPairingButton_Click(object sender, RoutedEventArgs e)
        {
            _finishPage.ManualPairingGrid.Visibility = Visibility.Collapsed;
            _finishPage.LibraryLabelTextBlock.Visibility = Visibility.Collapsed;
            _finishPage.LibraryNameTextBlock.Visibility = Visibility.Collapsed;
            _finishPage.HostLabelTextBlock.Visibility = Visibility.Visible;
            _finishPage.HostTextBlock.Visibility = Visibility.Visible;
            _finishPage.IPHostButton.Visibility = Visibility.Visible;
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Subscribing before the listener starts means an update raised by an incoming request
            // already finds this handler.
            Common.PairingUpdate += Common_PairingUpdate;
            HTTPManager.StartHTTPListener();
            BonjourManager.StartDACPClientBroadcast();
            windowContentControl.Content = _mainPage;
        }

        void Common_PairingUpdate(object sender, PairingUpdateEventArgs e)
        {
            PairingUpdate(e.Type);
        }

        private delegate void PairingUpdateDelegate(PairingUpdateType type);
        void PairingUpdate(PairingUpdateType type)
        {
            // When called off the UI thread, as from HTTPManager's request handler, the method
            // re-runs itself synchronously through the Dispatcher.
            if (!CheckAccess())
            {
                Dispatcher.Invoke(new PairingUpdateDelegate(PairingUpdate), type);
                return;
            }

            switch (type)
            {
                case PairingUpdateType.SearchingForLibrary:
                    // A late search update must not pull the user back from the finish page.
                    if (windowContentControl.Content != _finishPage)
                        windowContentControl.Content = _pleaseWaitPage;
                    break;
                case PairingUpdateType.PairingComplete:
                    // Trim drops leading and trailing dots, so "office-pc.local." shows as
                    // "office-pc.local"; with ShowPortNumber set and port 3689, both texts gain
                    // ":3689".
                    string host = Common.ComputerHostName.Trim('.');
                    string ip = Common.ComputerIPAddress;
                    if (Common.ShowPortNumber)
                    {
                        host += ":" + Common.ComputerPort;
                        ip += ":" + Common.ComputerPort;
                    }
                    _finishPage.LibraryNameTextBlock.Text = Common.PairedLibraryName;
                    _finishPage.HostTextBlock.Text = host;
                    _finishPage.IPTextBlock.Text = ip;
                    windowContentControl.Content = _finishPage;
                    StatusBarGrid.Visibility = Visibility.Collapsed;
                    break;
                case PairingUpdateType.BonjourError:
                    // The content is cleared and Topmost dropped so the message box is not covered
                    // by this window before the app shuts down.
                    windowContentControl.Content = null;
                    this.Topmost = false;
                    MessageBox.Show("Error accessing Bonjour service.  Please restart your computer or contact us at http://support.example/contact for support.");
                    try
                    {
                        App.Current.Shutdown();
                    }
                    catch { }
                    break;
                case PairingUpdateType.BonjourServiceNotFound:
                    windowContentControl.Content = null;
                    this.Topmost = false;
                    MessageBox.Show("An error occurred during the pairing procedure. Please make sure you are running the latest version of iTunes or contact us at http://support.example/contact for additional support.");
                    try
                    {
                        App.Current.Shutdown();
                    }
                    catch { }
                    break;
            }
        }

        /// <summary>
        /// Stops every service this window or HTTPManager may have started, whether or not pairing
        /// finished.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            BonjourManager.StopBrowser();
            BonjourManager.StopDACPClientBroadcast();
            BonjourManager.StopPairingUtilityBroadcast();
            HTTPManager.StopHTTPListener();
        }

        /// <summary>
        /// Opens the link with the system's default handler and marks the event handled so the
        /// window itself does not navigate.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(e.Uri.AbsoluteUri);
            e.Handled = true;
        }
    }
}
