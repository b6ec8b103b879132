/*
 * Starts the desktop app as a single instance and routes later launches to it. The App constructor
 * parses command-line switches. It also takes a named mutex and registers a window message, both
 * named after the type's full name, and creates a hidden AppWindow that receives that message.
 * Main then either forwards a show or exit command to an instance already running and returns, or
 * picks the UI culture from the registry, registers for restart after a crash and runs the app
 * with its main frame and tray icon. Power and session events are passed on to the main frame once
 * it exists.
 */
using Microsoft.Win32;

using System;
using System.Drawing;
using System.Globalization;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections;

namespace quarovo
{
    /// <summary>
    /// quarovo App.
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Command codes sent between instances; AppWindow hands the broadcast's WParam to
        /// MessageReceived, which switches on these values.
        /// </summary>
        enum Messages
        {
            ShowMainWindow = 0,
            ExitProgram = 1
        }

        /// <summary>
        /// Flags for RegisterApplicationRestart; each one excludes a case in which Windows would
        /// otherwise restart the process.
        /// </summary>
        const int RESTART_NO_CRASH = 0x1;
        const int RESTART_NO_HANG = 0x2;
        const int RESTART_NO_PATCH = 0x4;
        const int RESTART_NO_REBOOT = 0x8;

        /// <summary>
        /// Flags and recipient set for BroadcastSystemMessage: skip the sending process, post
        /// instead of waiting, and address applications.
        /// </summary>
        const int BSF_IGNORECURRENTTASK = 0x2;
        const int BSF_POSTMESSAGE = 0x10;
        const int BSM_APPLICATIONS = 0x8;

        /// <summary>
        /// Id from RegisterWindowMessage for the type's full name; every instance gets the same
        /// number, which lets them address each other.
        /// </summary>
        int messageId;

        /// <summary>
        /// Named mutex that detects another running instance; see IsRunning.
        /// </summary>
        System.Threading.Mutex mutex;
        string id;
        /// <summary>
        /// Hidden window that receives the broadcast commands, held here for as long as App lives.
        /// </summary>
        AppWindow window;

        MainFrame mainFrame;
        /// <summary>
        /// Switches filled by ParseArguments and read through IsEnabled; StringDictionary compares
        /// its keys case-insensitively.
        /// </summary>
        StringDictionary Parameters;
        NotifyIcon trayIcon;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int RegisterApplicationRestart([MarshalAs(UnmanagedType.LPWStr)] string commandLineArgs, int Flags);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern UInt64 GetTickCount64();

        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [STAThread()]
        public static void Main()
        {
            // Taken first so the crash handler below can tell how long the process has run.
            var launchTime = GetTickCount64();

            var logger = Logger.GetInstance();
            // The constructor already parses the switches and takes the mutex, so IsEnabled and
            // IsRunning can be used right away.
            var app = new App();

            // With --asio or --maximize an already running instance is asked to show its window
            // and this process ends; with no such instance, startup goes on normally.
            if (app.IsEnabled("asio") || app.IsEnabled("maximize"))
            {
                logger.Log(Logger.Level.INFO, "ktvrouting --asio or --maximize called.\n");
                if (app.IsRunning())
                {
                    app.Broadcast((int)Messages.ShowMainWindow);
                    return;
                }
            }

            // Exit is broadcast whether or not another instance runs, and this process never
            // starts its own UI.
            if (app.IsEnabled("exitall"))
            {
                logger.Log(Logger.Level.INFO, "ktvrouting --exitall called.\n");
                app.Broadcast((int)Messages.ExitProgram);
                return;
            }

            // Any other launch while an instance runs ends silently.
            if (app.IsRunning())
            {
                return;
            }

            var assembly = Assembly.GetEntryAssembly();
            logger.Log(Logger.Level.INFO, string.Format("Starting v{0}.{1}.{2}.\n"
                , assembly.GetName().Version.Major, assembly.GetName().Version.Minor, assembly.GetName().Version.Build));

            // Any failure in culture selection, such as a registry value that isn't a string,
            // falls to the empty catch and leaves the default UI culture.
            try
            {
                const string regPath = @"SOFTWARE\Pelnenix GmbH\quarovo";
                const string valName = "culture";
                const string englishCultureName = "en-US";
                // Supported cultures besides English; en-US is checked on its own.
                var cultureList = new List<string>(new string[] { "zh-CN" });
                RegistryKey regKey;
                string cultureNameToSet = "";
                string currentCultureName = "";

                // Search registry first in HKEY_LOCAL_MACHINE then in HKEY_CURRENT_USER
                regKey = Registry.LocalMachine.OpenSubKey(regPath, false);
                if (regKey != null)
                {
                    cultureNameToSet = (string)(regKey.GetValue(valName, ""));
                    regKey.Close();
                }
                if (cultureNameToSet == "")
                {
                    regKey = Registry.CurrentUser.OpenSubKey(regPath, false);
                    if (regKey != null)
                    {
                        cultureNameToSet = (string)(regKey.GetValue(valName, ""));
                        regKey.Close();
                    }
                }

                currentCultureName = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;

                // Three outcomes, e.g. with current de-DE: registry zh-CN gives zh-CN, while an
                // empty or unsupported registry value gives en-US. With current zh-CN and registry
                // fr-FR the name becomes empty, which means no change.
                if ((cultureNameToSet.Length > 0) && (cultureNameToSet != currentCultureName)
                    && ((cultureNameToSet == englishCultureName) || (cultureList.Contains(cultureNameToSet))))
                {
                    currentCultureName = cultureNameToSet;
                }
                else if ((currentCultureName != englishCultureName) && (!cultureList.Contains(currentCultureName)))
                {
                    currentCultureName = englishCultureName;
                }
                else
                {
                    currentCultureName = "";
                }

                if (currentCultureName != "")
                {
                    System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(currentCultureName);
                }
            }
            catch
            {
            }

            try
            {
                // Sets DontShowUI under the current user's Windows Error Reporting key, which
                // hides the crash dialog, before restart is registered.
                Registry.SetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\Windows Error Reporting",
                    "DontShowUI",
                    1);

                // After a crash or hang Windows relaunches the app with -restart, but not after
                // updates or reboots; ParseArguments turns that into the restart switch that
                // RunApp hands to MainFrame.
                RegisterApplicationRestart("-restart", RESTART_NO_PATCH | RESTART_NO_REBOOT);

                app.RunApp();
            }
            catch (Exception e)
            {
                // Settings are saved first; SaveSettings does nothing if the main frame was never
                // built.
                app.SaveSettings();

                var error = string.Format("Unhandled exception ({0}) - {1}\n   == Stack trace ==\n{2}\n"
                    , e.GetType().ToString(), e.Message, e.StackTrace);
                logger.Err(error);

                // A failure after more than 60000 ms of runtime is rethrown out of Main and ends
                // the process as a crash; an earlier one only shows the error box and Main
                // returns.
                if (GetTickCount64() - launchTime > 60000)
                {
                    logger.Log(Logger.Level.ERR, "Stopping (exception thrown).\n");
                    throw e;
                }

                logger.ErrorMessageBox();
            }

            logger.Log(Logger.Level.INFO, "Stopping.\n");
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public App()
        {
            // The full type name doubles as mutex name and message name, so every copy of the
            // program shares both.
            this.id = this.GetType().FullName;
            // Requests initial ownership; if another process already holds the mutex, this one
            // doesn't get it, which IsRunning then detects.
            this.mutex = new System.Threading.Mutex(true, this.id);

            // Must run before Main calls IsEnabled.
            ParseArguments();

            this.messageId = WindowsMessages.RegisterWindowMessage(this.id);
            this.window = new AppWindow(this, this.messageId);
            // Creating the handle gives the process an invisible window that can receive the
            // broadcast message.
            this.window.CreateHandle(new CreateParams());

            // Subscribed for the process lifetime; the handler only logs until RunApp builds the
            // main frame.
            Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
        }

        /// <summary>
        /// Main Process.
        /// </summary>
        public void RunApp()
        {
            InitializeComponent();

            // MainFrame learns whether -restart was given, as Windows does when relaunching after
            // a crash or hang.
            this.mainFrame = new MainFrame(IsEnabled("restart"));
            this.MainWindow = mainFrame;

            if (!IsEnabled("notray"))
            {
                this.ShowTray();
            }

            // With --hide the frame is built but not shown; the tray or a later launch can show it
            // through ShowMainWindow.
            if (!IsEnabled("hide"))
            {
                this.mainFrame.Resume();
            }

            // Blocks in the WPF message loop until Shutdown, as called from TrayIconExitClick.
            Run();
        }

        /// <summary>
        /// Returns whether this application is already running or not.
        /// </summary>
        public bool IsRunning()
        {
            // Zero-timeout wait: it succeeds when this instance owns the mutex, because owning it
            // again is allowed, and fails when another process holds it, so the result is
            // inverted.
            return !this.mutex.WaitOne(TimeSpan.Zero, true);
        }

        /// <summary>
        /// Open MainWindow from the tray.
        /// </summary>
        private void TrayIconSettingsClick(object sender, EventArgs e)
        {
            // Errors are logged rather than raised, so a failure while showing the window doesn't
            // escape the tray event handler.
            try
            {
                ShowMainWindow();
            }
            catch (Exception ex)
            {
                var errMsg = ex.ToString() + "\n" + ex.StackTrace;
                Logger.GetInstance().Err(errMsg);
            }
        }

        /// <summary>
        /// Exit program from the tray.
        /// </summary>
        private void TrayIconExitClick(object sender, EventArgs e)
        {
            // The frame is suspended before shutdown; MessageReceived also calls this with null
            // arguments for the exit broadcast.
            this.mainFrame.Suspend(true);
            System.Windows.Application.Current.Shutdown(0);
        }

        /// <summary>
        /// Show tray icon for quarovo.
        /// </summary>
        private void ShowTray()
        {
            // Menu labels and tooltip come from the resource dictionary, the icon from the running
            // executable.
            var popupMenu = new ContextMenu();
            popupMenu.MenuItems.Add(PELNENIX.DGT.Control.ResourceStrings.Dict["Tray_Settings"], TrayIconSettingsClick);
            popupMenu.MenuItems.Add(PELNENIX.DGT.Control.ResourceStrings.Dict["Tray_Exit"], TrayIconExitClick);

            this.trayIcon = new NotifyIcon();
            this.trayIcon.Text = PELNENIX.DGT.Control.ResourceStrings.Dict["App_Name"];
            this.trayIcon.Icon = Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().Location);
            this.trayIcon.ContextMenu = popupMenu;
            this.trayIcon.DoubleClick += TrayIconSettingsClick;
            // Single and double click both open the window; a right click only opens the menu.
            this.trayIcon.MouseClick += (sender, e) => { if (e.Button == MouseButtons.Left) TrayIconSettingsClick(sender, e); };
            this.trayIcon.Visible = true;
        }

        /// <summary>
        /// Restore window and bring it to front.
        /// </summary>
        private void ShowMainWindow()
        {
            // Restore first, then Resume only if hidden, then Activate to bring it to the front.
            if (mainFrame.WindowState == System.Windows.WindowState.Minimized)
            {
                mainFrame.WindowState = System.Windows.WindowState.Normal;
            }

            if (mainFrame.Visibility != System.Windows.Visibility.Visible)
            {
                this.mainFrame.Resume();
            }

            mainFrame.Activate();
        }

        /// <summary>
        /// Return whether specified parameter is on or off.
        /// </summary>
        public bool IsEnabled(String param)
        {
            // Only the exact value "true" counts: a bare switch stores "true", while --hide=false
            // or --hide=yes leaves it off.
            return (Parameters.ContainsKey(param) && Parameters[param] == "true");
        }

        /// <summary>
        /// Save settings.
        /// </summary>
        public void SaveSettings()
        {
            if (mainFrame != null)
            {
                mainFrame.SaveSettings();
            }
        }

        /// <summary>
        /// Parse command line arguments.
        /// </summary>
        private void ParseArguments()
        {
            this.Parameters = new StringDictionary();

            // Spliter cuts a leading -, -- or / and then splits at = or :, into at most three
            // parts; Remover strips one optional quote at each end of a value.
            Regex Spliter = new Regex(@"^-{1,2}|^/|=|:", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            Regex Remover = new Regex(@"^['""]?(.*?)['""]?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            string Parameter = null;
            string[] Parts;

            // Walks all arguments including the executable path; a pending Parameter waits for a
            // following bare value, otherwise it becomes "true".
            foreach (string Arg in Environment.GetCommandLineArgs())
            {
                Parts = Spliter.Split(Arg, 3);
                switch (Parts.Length)
                {
                    // A bare word, e.g. the y in --x y, becomes the value of the pending switch;
                    // with no pending switch it is dropped.
                    case 1:
                        if (Parameter != null)
                        {
                            // The first occurrence of a switch wins; later duplicates are ignored.
                            if (!this.Parameters.ContainsKey(Parameter))
                            {
                                Parts[0] = Remover.Replace(Parts[0], "$1");
                                this.Parameters.Add(Parameter, Parts[0]);
                            }
                            Parameter = null;
                        }
                        break;
                    // A switch without a value, e.g. --hide gives ["", "hide"]; the previous
                    // pending switch, if any, is stored as "true" and this one becomes pending.
                    case 2:
                        if (Parameter != null && !this.Parameters.ContainsKey(Parameter))
                        {
                            this.Parameters.Add(Parameter, "true");
                        }
                        Parameter = Parts[1];
                        break;
                    // A switch with a value, e.g. -culture=en-US gives ["", "culture", "en-US"];
                    // the limit of three keeps later separators in the value, so --a=b=c stores
                    // b=c.
                    case 3:
                        if (Parameter != null && !this.Parameters.ContainsKey(Parameter))
                        {
                            this.Parameters.Add(Parameter, "true");
                        }
                        Parameter = Parts[1];
                        if (!this.Parameters.ContainsKey(Parameter))
                        {
                            Parts[2] = Remover.Replace(Parts[2], "$1");
                            this.Parameters.Add(Parameter, Parts[2]);
                        }
                        Parameter = null;
                        break;
                }
            }

            // A switch left pending by the last argument becomes "true", as a lone -restart does.
            if (Parameter != null && !this.Parameters.ContainsKey(Parameter))
            {
                this.Parameters.Add(Parameter, "true");
            }
        }

        /// <summary>
        /// Broadcast message.
        /// </summary>
        private void Broadcast(int message, int data)
        {
            // BSF_IGNORECURRENTTASK keeps this process from receiving its own message;
            // BSF_POSTMESSAGE posts it without waiting for the receivers.
            var recipients = BSM_APPLICATIONS;
            WindowsMessages.BroadcastSystemMessage(BSF_IGNORECURRENTTASK | BSF_POSTMESSAGE, ref recipients, this.messageId, message, data);
        }

        /// <summary>
        /// Broadcast message.
        /// </summary>
        private void Broadcast(int message)
        {
            this.Broadcast(message, 0);
        }

        /// <summary>
        /// Received messages.
        /// </summary>
        public void MessageReceived(int message, int data)
        {
            // Unknown command codes are ignored; exit takes the same path as the tray menu.
            switch (message)
            {
                case (int)Messages.ShowMainWindow:
                    ShowMainWindow();
                    break;
                case (int)Messages.ExitProgram:
                    TrayIconExitClick(null, null);
                    break;
            }
        }

        private void OnSessionEnding(object sender, System.Windows.SessionEndingCancelEventArgs e)
        {
            Logger logger = Logger.GetInstance();
            logger.Info("OnSessionEnding(): Received SessionEnding event.\n");
            // mainFrame is null until RunApp builds it, so events before that are only logged.
            if (mainFrame != null)
            {
                mainFrame.OnPowerState(PowerState.SESSION_ENDING);
                logger.Info("OnSessionEnding(): MainFrame suspeded.\n");
            }
        }

        private void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            Logger logger = Logger.GetInstance();
            logger.Info(String.Format("SystemEvents_PowerModeChanged(): New mode is {0}.\n", e.Mode.ToString()));
            if (mainFrame != null)
            {
                // Only Resume and Suspend are passed on; other modes, such as StatusChange, are
                // just logged.
                if (e.Mode == Microsoft.Win32.PowerModes.Resume)
                {
                    mainFrame.OnPowerState(PowerState.RESUME);
                    logger.Info("SystemEvents_PowerModeChanged(): Resumed.\n");
                }
                else if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
                {
                    mainFrame.OnPowerState(PowerState.SUSPEND);
                    logger.Info("SystemEvents_PowerModeChanged(): Suspended.\n");
                }
            }
        }
    }
}
