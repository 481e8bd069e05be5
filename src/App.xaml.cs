/*
 * Starts the WPF updater process. On startup it stores the command-line arguments in the static
 * mArgs for later use and applies the culture named among them; with no arguments it shuts down.
 * While a debugger is attached, the real arguments are ignored and a fixed set of flag/value pairs
 * is used instead. Every exit path, including unhandled dispatcher exceptions, goes through
 * CloseApp.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Markup;

namespace ZenlaRen
{
    public partial class App : Application
    {
        /// <summary>
        /// Flat list of alternating lowercase flag names and their values, filled once at startup.
        /// </summary>
        public static string[] mArgs;
        public App()
        {
            DispatcherUnhandledException += App_DispatcherUnhandledException;
        }
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                if (Debugger.IsAttached)
                {
                    mArgs = SetUpdateArguments();
                    SetCulture(mArgs);
                    return;
                }
                if (e.Args.Length > 0)
                {
                    mArgs = e.Args;
                    SetCulture(mArgs);
                }
                else
                {
                    // Without arguments there is nothing to update, so the process ends.
                    CloseApp();
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                CloseApp();
            }
        }
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Any unhandled UI-thread exception ends the whole process instead of leaving a broken
            // window open.
            CloseApp();
        }
        public static void CloseApp()
        {
            // Environment.Exit ends the process even if worker tasks are still running. Invoke
            // marshals the call to the UI thread, so workers can call it too.
            Action ae = delegate { Current.Shutdown(); Environment.Exit(0); };
            App.Current.Dispatcher.Invoke(ae);
        }
        private void SetCulture(string[] args)
        {
            // Flags match case-sensitively against the lowercased enum name. With args
            // {"currentculture","de-DE"} the index is 0, so the value at index 1 is used.
            int index = args.ToList().IndexOf(eArg.CurrentCulture.ToString().ToLowerInvariant());

            String val = "en-IN";

            if (index > -1)
            {
                val = args.ToList()[index + 1];
            }

            Thread.CurrentThread.CurrentCulture = (new System.Globalization.CultureInfo(val));
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(val);

            // Makes WPF elements format dates and numbers with the chosen culture. This metadata
            // can be overridden only once per type, so this may run only once per process.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                 typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));

        }
        private string[] SetUpdateArguments()
        {
            string targetDir = @"C:\Program Files (x86)\AJAN ELECTRONICS\MELVINO V9.0";
            System.Version currentVersion = new System.Version("9.0.14.6184");
            // Same layout the command line is read with: each flag name is followed by its value.
            string[] args = new string[] {
                   eArg.XmlDownloadLink.ToString().ToLowerInvariant(),@"http://localhost/AJANupdater/MelviNoUpdateConfig.xml"

                ,eArg.TargetDir.ToString().ToLowerInvariant(), targetDir
                ,eArg.CurrentVersion.ToString().ToLowerInvariant(),currentVersion.ToString()
                ,eArg.CurrentCulture.ToString().ToLowerInvariant(),@"en-IN"
                ,eArg.isautoupdate.ToString().ToLowerInvariant(),"true"
            };
            return args;


        }
    }
}
