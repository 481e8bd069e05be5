/*
 * A WPF window drives an update across two launches of its own executable. Normally it shows a
 * checking panel, reads the version XML on a background task and offers or declines an update;
 * clicking update builds a partial or full updater, wires its events and downloads, then the
 * program restarts itself elevated with install arguments and closes. In update mode it builds the
 * updater from UpdaterArguments and installs on a background task. The check sets _xmlInputs,
 * _IsPartialUpdate and _IsUpdateDatabase for the later steps, panel and progress changes are
 * marshalled through the Dispatcher, and in auto-update mode the window stays hidden until an
 * update is offered.
 */
using ZenlaRen.Common;
using ZenlaRen.CustomControls.CustomWindow;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ZenlaRen
{
    /// <summary>
    /// Interaction logic for UpdateWindow.xaml
    /// </summary>
    public partial class UpdateWindow : CustomWindow
    {
        #region Variables

        /// <summary>
        /// Built once in the constructor from App.mArgs; the checking launch reads
        /// UpdateCheckerArguments from it and the install launch reads UpdaterArguments.
        /// </summary>
        private AppArguments _appArguments;
        /// <summary>
        /// Set only by CheckForUpdate when the version is newer but Build is not; it picks
        /// PartialUpdateUtil in btnUpdate_Click and adds " /p " to the restart arguments.
        /// </summary>
        private bool _IsPartialUpdate;
        /// <summary>
        /// Set when the XML's DBUpdateVersion is newer than the current version; passed to
        /// FullUpdateUtil and turned into " /updatedb " on restart.
        /// </summary>
        private bool _IsUpdateDatabase;
        /// <summary>
        /// The active updater, created by btnUpdate_Click or StartUpdation; the retry and cancel
        /// handlers dereference it, so they rely on one of those having run.
        /// </summary>
        private UpdaterBase _Updater;
        private bool _IsAutoUpdate;
        /// <summary>
        /// Starts as the opposite of _IsAutoUpdate and becomes true when the UpdateYes panel is
        /// shown, which stops OnActivated from hiding the window.
        /// </summary>
        private bool _IsAllowToSeeApp;
        #endregion

        #region Properties
        /// <summary>
        /// app argument for updater
        /// </summary>
        public UpdaterArguments UpdaterArguments
        {
            get
            {
                return _appArguments.UpdaterArg;
            }
        }

        /// <summary>
        /// app argument for updatechecker
        /// </summary>
        public UpdateCheckerArguments UpdateCheckerArguments
        {
            get { return _appArguments.UpdateCheckerArg; }
        }
        #endregion

        /// <summary>
        /// Filled by ReadXml on the background check task, then read on the UI thread by
        /// btnUpdate_Click and RestartInUpdateMode.
        /// </summary>
        private XmlInput _xmlInputs = new XmlInput();
        /// <summary>
        /// constructor
        /// </summary>
        public UpdateWindow()
        {
            InitializeComponent();
            var args = App.mArgs;
            //parse and fill the arguments
            if (args.Length < 2)// if less than two argument were passed exit app
            {
                App.CloseApp();
            }

            _appArguments = new AppArguments(args);
            // The value is the token after the literal "isautoupdate", e.g. arguments ending
            // "isautoupdate true" give true; Convert.ToBoolean accepts "true"/"false" in any case
            // and throws FormatException for other text.
            int index = args.ToList().IndexOf("isautoupdate");
            if (index > -1)
            {
                _IsAutoUpdate = Convert.ToBoolean(args.ToList()[index + 1]);
            }
            _IsAllowToSeeApp = !_IsAutoUpdate;
        }
        #region Events
        private void btnRetry_Click(object sender, RoutedEventArgs e)
        {
            //Melvino application is not running start update now
            Process[] process = Process.GetProcessesByName(Constants.Melvino);
            // Installing proceeds only once no MELVINO process is left; otherwise the click does
            // nothing and the retry panel stays up.
            if (process.Length == 0)
            {
                // Setting the updater's event releases any updater thread waiting on it, so this
                // click is how a waiting install is told to continue.
                _Updater.manualResetEvent.Set();
            }
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            //manage update panel here
            ManagePanelVisibility(UIPanel.Downloading);
            // A partial updater needs only the XML data and target folder; a full one also takes
            // the checker arguments and the database flag.
            if (_IsPartialUpdate)
            {
                _Updater = new PartialUpdateUtil(_xmlInputs, UpdateCheckerArguments.TargetDirToInstall);
            }
            else
            {
                _Updater = new FullUpdateUtil(UpdateCheckerArguments, _xmlInputs, _IsUpdateDatabase);
            }
            // Handlers are attached before StartDownloadProcess so no progress or panel change
            // raised early is missed.
            _Updater.UpdateProgress += UpdateProgress;
            _Updater.ManageUpdatePanelVisibility += ManagePanelVisibility;
            //handle event if update downloaded
            _Updater.Downloaded += () =>
            {
                RestartInUpdateMode();
            };

            //handle event if update error download
            _Updater.Canceled += () =>
                {
                    App.CloseApp();
                };
            _Updater.StartDownloadProcess();
        }

        private void btnCancelUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Only requests cancellation; cts can be null if no download has created a token
            // source yet.
            if (_Updater.cts != null)
                _Updater.cts.Cancel();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnActivated(EventArgs e)
        {
            // Runs on every activation: in auto-update mode the window is hidden until an update
            // is offered; otherwise it is shown each time.
            if (_IsAutoUpdate && !_IsAllowToSeeApp)
                Hide();
            else
                Show();
            base.OnActivated(e);
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The localized dictionary is loaded before any panel appears so the first panel
            // already uses it.
            SetCulture();
            // The install branch uses UpdaterArguments; the checking branch uses
            // UpdateCheckerArguments.
            if (!_appArguments.IsInUpdateMode)
            {
                //check for update
                StartUpdateChecker();
            }
            else
            {
                StartUpdation();
            }
        }
        #endregion

        #region private Methods


        #region UI

        /// <summary>
        /// Left to right move a textblock
        /// </summary>
        /// <param name="canvas">canvaswhere animate occur</param>
        /// <param name="textblk">textblk that is to animate</param>
        private void LeftToRightMarquee(Canvas canvas, TextBlock textblk)
        {
            // Centers vertically by putting half the spare height on top, e.g. canvas 40 and text
            // 20 give a top margin of 10.
            double _del = canvas.ActualHeight - textblk.ActualHeight;
            textblk.Margin = new Thickness(0, _del / 2, 0, 0);
            DoubleAnimation animate = new DoubleAnimation();
            // The text is measured so it travels until its right edge meets the canvas edge, e.g.
            // canvas 300 and text 120 give To = 180; the brush is only required by the constructor
            // and is not drawn.
            FormattedText _ft = new FormattedText(textblk.Text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(textblk.FontFamily.ToString()), textblk.FontSize, Brushes.Yellow);
            animate.From = 0;
            animate.To = canvas.ActualWidth - _ft.Width;
            // With AutoReverse each cycle is 5 s out and 5 s back, repeated until another
            // animation replaces it; text wider than the canvas gives a negative To.
            animate.RepeatBehavior = RepeatBehavior.Forever;
            animate.Duration = TimeSpan.FromSeconds(5);
            animate.AutoReverse = true;
            textblk.BeginAnimation(Canvas.LeftProperty, animate);
        }
        /// <summary>
        /// Left to right move a stackPanel
        /// </summary>
        /// <param name="canvas">canvaswhere animate occur</param>
        /// <param name="stkPnl">stkPnl that is to animate</param>
        private void LeftToRightMarquee(Canvas canvas, StackPanel stkPnl)
        {
            // Same centering and sweep as the text version, but the panel's own ActualWidth sets
            // the distance and each way takes 2.5 s.
            double _del = canvas.ActualHeight - stkPnl.ActualHeight;
            stkPnl.Margin = new Thickness(0, _del / 2, 0, 0);
            DoubleAnimation animate = new DoubleAnimation();
            animate.From = 0;
            animate.To = canvas.ActualWidth - stkPnl.ActualWidth;
            animate.RepeatBehavior = RepeatBehavior.Forever;
            animate.Duration = TimeSpan.FromSeconds(2.5);
            animate.AutoReverse = true;
            stkPnl.BeginAnimation(Canvas.LeftProperty, animate);
        }

        /// <summary>
        /// Collapse all panels
        /// </summary>
        private void CollapseAllPanels()
        {
            // Called before one panel is made visible, so only the requested panel ends up
            // showing.
            pnlCheckForUpdate.Visibility = Visibility.Collapsed;
            pnlYes.Visibility = Visibility.Collapsed;
            pnlNo.Visibility = Visibility.Collapsed;
            pnlDownloading.Visibility = Visibility.Collapsed;
            pnlUpdating.Visibility = Visibility.Collapsed;
            pnlRetry.Visibility = Visibility.Collapsed;
            pnlInstallingUpdates.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Manage UI visibility
        /// </summary>
        /// <param name="panelToActivate">panel that is to be activate</param>
        private void ManagePanelVisibility(UIPanel panelToActivate) //delegate to manage panels visibility
        {
            // Callers include the background check task and updater events, so the change is run
            // on the UI thread and the caller waits until it is done.
            Dispatcher.Invoke(new Action(() =>
                        {
                            CollapseAllPanels();
                            switch (panelToActivate)
                            {
                                case UIPanel.CheckForUpdate:
                                    pnlCheckForUpdate.Visibility = Visibility.Visible;
                                    // The marquee restarts each time this panel is shown,
                                    // replacing the previous animation on Canvas.Left.
                                    LeftToRightMarquee(canvasChkUpdate, txtChkUpdate);
                                    break;
                                case UIPanel.UpdateYes:
                                    // In auto-update mode this is when the window first becomes
                                    // visible; the flag is set before Show so OnActivated does not
                                    // hide it again.
                                    if (_IsAutoUpdate)
                                    {
                                        _IsAllowToSeeApp = true;
                                        Show();
                                        Activate();
                                    }
                                    pnlYes.Visibility = Visibility.Visible;
                                    break;
                                case UIPanel.UpdateNo:
                                    pnlNo.Visibility = Visibility.Visible;
                                    break;
                                case UIPanel.Downloading:
                                    pnlDownloading.Visibility = Visibility.Visible;
                                    break;
                                case UIPanel.Updating:
                                    pnlUpdating.Visibility = Visibility.Visible;
                                    LeftToRightMarquee(canvasUpdating, txtUpdating);
                                    break;
                                case UIPanel.Retry:
                                    pnlRetry.Visibility = Visibility.Visible;
                                    break;
                                case UIPanel.InstallingUpdates:
                                    pnlInstallingUpdates.Visibility = Visibility.Visible;
                                    break;
                            }
                        }));
        }
        /// <summary>
        /// Update Progress
        /// </summary>
        /// <param name="progress"></param>
        private void UpdateProgress(long progress, string strTxtMb)
        {
            // Progress arrives from updater threads, so the bar and size text are set through the
            // Dispatcher; the long value is converted to the bar's double.
            Dispatcher.Invoke(new Action(() =>
                {
                    prgDownload.Value = progress;
                    txtMB.Text = strTxtMb;
                }));
        }

        /// <summary>
        /// hide the UpdateWindow
        /// </summary>
        private void HideApp()
        {
            this.Hide();
            this.ShowInTaskbar = false;
        }

        /// <summary>
        /// shows the updatewindow screen
        /// </summary>
        private void ShowApp()
        {
            this.Show();
            this.ShowInTaskbar = true;
        }

        #endregion  


        #region Start Methods

        /// <summary>
        /// Starts the update checker
        /// </summary>
        private void StartUpdateChecker()
        {
            // The panel is switched on the UI thread first, then the network and XML work runs on
            // the thread pool so the window stays responsive.
            ManagePanelVisibility(UIPanel.CheckForUpdate);
            Task.Factory.StartNew(() => CheckForUpdate());
        }
        /// <summary>
        /// Starts the update
        /// </summary>
        private void StartUpdation()
        {
            ManagePanelVisibility(UIPanel.InstallingUpdates);
            Task.Factory.StartNew(() =>
                {
                    // A partial install needs only the new version and target folder; a full one
                    // takes all updater arguments.
                    if (UpdaterArguments.IsPartialUpdater)
                    {
                        _Updater = new PartialUpdateUtil(UpdaterArguments.NewVersion, UpdaterArguments.TargetDirToInstall);
                    }
                    else
                    {
                        _Updater = new FullUpdateUtil(UpdaterArguments);
                    }
                    // Events are wired before StartUpdateProcess, which runs on this task, so its
                    // panel and progress updates reach the window.
                    _Updater.UpdateProgress += UpdateProgress;
                    _Updater.ManageUpdatePanelVisibility += ManagePanelVisibility;
                    _Updater.StartUpdateProcess();
                });
        }
        #endregion

        #region CheckForUpdate
        /// <summary>
        /// Checks dedicated website for an update
        /// </summary>
        private void CheckForUpdate()
        {
            //again check website connection
            if (!CheckWebsiteConnection(UpdateCheckerArguments.XmlDownloadLink))
            {
                App.CloseApp();
            }
            //parse xml
            if (!_xmlInputs.ReadXml(UpdateCheckerArguments.XmlDownloadLink))
            {
                App.CloseApp();
            }
            //first check for database update
            if (_xmlInputs.DBUpdateVersion.CompareTo(UpdateCheckerArguments.CurrentVersion) > 0)
            {
                _IsUpdateDatabase = true;
            }

            //Check for major version 
            if (_xmlInputs.NewVersion.Major != UpdateCheckerArguments.CurrentVersion.Major)
            {
                if (_IsAutoUpdate)
                {
                    App.CloseApp();
                }
                ManagePanelVisibility(UIPanel.UpdateNo);
                return;
            }

            // Same Major and higher Build means a full update, so _IsPartialUpdate stays false;
            // e.g. Build 5 to Build 6.
            if (_xmlInputs.NewVersion.Build > UpdateCheckerArguments.CurrentVersion.Build)
            {
                ManagePanelVisibility(UIPanel.UpdateYes);
                return;
            }
            //Check for Minor update ie. partial update
            //if newversion is greater than version to update, let Partialupdate = true
            if (_xmlInputs.NewVersion.CompareTo(UpdateCheckerArguments.CurrentVersion) > 0)
            {
                _IsPartialUpdate = true;
                ManagePanelVisibility(UIPanel.UpdateYes);
            }
            else
            {
                // Equal or older versions: auto mode closes silently, manual mode shows the
                // no-update panel.
                if (_IsAutoUpdate)
                {
                    App.CloseApp();
                }
                ManagePanelVisibility(UIPanel.UpdateNo);
            }
        }
        #endregion

        #region Others
        /// <summary>
        /// Check website connection
        /// </summary>
        /// <param name="webAddress">web address to check</param>
        /// <returns>always true</returns>
        private bool CheckWebsiteConnection(string webAddress)
        {
            return true;
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Ignores e.Uri and opens a fixed address through the shell; Handled stops WPF's own
            // navigation.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("www.vendor-site.example"));
            e.Handled = true;
        }
        #endregion
        #endregion


        #region Helper Methods
        private void ShowMessage(string message)
        {
            Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(message);
                });
        }
        private void SetCulture()
        {
            // The first two letters of the UI culture pick the dictionary, e.g. "pl-PL" loads
            // UpdateWindow.pl-PL.xaml and "pt-BR" also loads pt-PT; unlisted languages get
            // UpdateWindow.xaml, since basePath ends in a dot. A name shorter than two characters
            // makes Substring throw.
            string countryPack = Thread.CurrentThread.CurrentUICulture.Name;
            string language = countryPack.Substring(0, 2);

            ResourceDictionary temp = new ResourceDictionary();
            string basePath = @"pack://application:,,,/Resources/UpdateWindow/UpdateWindow.";
            switch (language.ToLowerInvariant())
            {
                case "ar":
                    temp.Source = new Uri(basePath + "ar-AE.xaml");
                    break;
                case "hu":
                    temp.Source = new Uri(basePath + "hu-HU.xaml");
                    break;
                case "pl":
                    temp.Source = new Uri(basePath + "pl-PL.xaml");
                    break;
                case "ru":
                    temp.Source = new Uri(basePath + "ru-RU.xaml");
                    break;
                case "tr":
                    temp.Source = new Uri(basePath + "tr-TR.xaml");
                    break;
                case "pt":
                    temp.Source = new Uri(basePath + "pt-PT.xaml");
                    break;
                case "es":
                    temp.Source = new Uri(basePath + "es-ES.xaml");
                    break;
                default:
                    temp.Source = new Uri(basePath + "xaml");
                    break;
            }
            // BeginInit/EndInit batch the swap; the earlier dictionary whose Source contains
            // "UpdateWindow" is removed so repeated calls do not stack, and if none matches,
            // Remove gets null and removes nothing.
            this.Resources.BeginInit();
            //remove previous culture resource dicitonary
            this
                .Resources
                .MergedDictionaries
                .Remove
                        (
                            this
                            .Resources
                            .MergedDictionaries
                            .ToList()
                            .FirstOrDefault
                                (
                                         p => p.Source
                                             .ToString()
                                             .Contains("UpdateWindow")
                                )
                         );
            // Added last, so its keys take precedence over earlier merged dictionaries.
            this.Resources.MergedDictionaries.Add(temp);
            this.Resources.EndInit();
        }

        private void RestartInUpdateMode()
        {
            // CodeBase is this assembly's location as a file URI, so the same executable is
            // launched again.
            var startInfo = new ProcessStartInfo(Assembly.GetExecutingAssembly().CodeBase);
            string arguments = App.mArgs.Aggregate((a, b) => a + " " + b);
            var argumentBuilder = new StringBuilder();
            argumentBuilder.Append(" /u ");
            argumentBuilder.Append(_IsPartialUpdate ? " /p " : "");
            argumentBuilder.Append("TargetDir ".ToLowerInvariant() + "\"" + UpdateCheckerArguments.TargetDirToInstall + "\" ");
            argumentBuilder.Append("CurrentCulture ".ToLowerInvariant() + UpdateCheckerArguments.CurrentCulture + " ");
            argumentBuilder.Append("NewVersion ".ToLowerInvariant() + _xmlInputs.NewVersion + " ");
            argumentBuilder.Append(_IsUpdateDatabase ? " /updatedb " : "");
            arguments = argumentBuilder.ToString();

            startInfo.Arguments = arguments;

            // The "runas" verb needs shell execution, and it asks Windows for elevation.
            startInfo.UseShellExecute = true;
            startInfo.Verb = "runas";// start it with elevated privileges

            // A failed start, such as a declined elevation prompt, is swallowed; this instance
            // closes either way.
            try
            {
                Process.Start(startInfo);
            }
            catch (Exception)
            {
            }
            App.CloseApp();
        }

        #endregion

    }
}
