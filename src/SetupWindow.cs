/*
 * A WPF setup wizard that shows a license page, then a list of planned changes, then runs an
 * install or removal on a background thread and shows the result; started with an uninstall
 * switch, it goes straight to a removal confirmation. Every page is built by SetPage and swapped
 * into one ContentControl, and each page's buttons build the next page. SetupLog lines reach the
 * progress box through the dispatcher, and the worker hands its result back the same way to
 * ShowDone. Program.Main picks the mode, rejects a 32-bit process on a 64-bit OS, and returns the
 * window's ExitCode. A separate mode renders one page to a PNG without showing the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading;

namespace CyberScreenSaverSetup
{
    internal class SetupWindow : Window
    {
        /// <summary>
        /// Frozen static brushes are shared by every control that uses them, and frozen Freezables
        /// can also be read from threads other than the one that created them.
        /// </summary>
        private static readonly Brush Back = Frozen(Color.FromRgb(10, 13, 11));
        private static readonly Brush PanelBrush = Frozen(Color.FromRgb(16, 22, 18));
        private static readonly Brush Ink = Frozen(Color.FromRgb(216, 230, 222));
        private static readonly Brush Dim = Frozen(Color.FromRgb(140, 168, 152));
        private static readonly Brush Accent = Frozen(Color.FromRgb(4, 255, 154));
        private static readonly Brush Line = Frozen(Color.FromRgb(5, 105, 48));
        private static readonly FontFamily Mono = new FontFamily("Consolas, Courier New");

        private readonly bool uninstall;
        private readonly ContentControl page = new ContentControl();
        /// <summary>
        /// Stays null until Run creates it, so SetupLog lines written earlier, such as the license
        /// acceptance line, are dropped by the handler and never reach the box.
        /// </summary>
        private TextBox logBox;
        /// <summary>
        /// Starts at 1, so closing the window from its title bar without pressing a button returns
        /// 1. Buttons set 0 for success, 2 for decline or cancel, and 1 for failure.
        /// </summary>
        public int ExitCode = 1;

        public SetupWindow(bool uninstall)
        {
            this.uninstall = uninstall;
            // The title gets a "Remove " prefix when uninstalling and a " Setup" suffix otherwise,
            // with the version in between.
            Title = (uninstall ? "Remove " : "") + "NorleNor™ CyberScreenSaver " + Product.Version + (uninstall ? "" : " Setup");
            Width = 820; Height = 660; MinWidth = 640; MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Back; Foreground = Ink;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 13;

            DockPanel shell = new DockPanel();
            StackPanel head = new StackPanel();
            head.Margin = new Thickness(24, 18, 24, 10);
            DockPanel.SetDock(head, Dock.Top);
            head.Children.Add(MakeLabel("NORLENOR™ CYBERSCREENSAVER", 20, Accent, FontWeights.SemiBold));
            head.Children.Add(MakeLabel((uninstall ? "REMOVE" : "SETUP") + "  //  VERSION " + Product.Version + "  //  TELRINIA TECH SOLUTIONS LLC", 11, Dim, FontWeights.Normal));
            Border rule = new Border();
            rule.Height = 1; rule.Background = Line; rule.Margin = new Thickness(0, 12, 0, 0);
            head.Children.Add(rule);
            shell.Children.Add(head);

            page.Margin = new Thickness(24, 4, 24, 20);
            shell.Children.Add(page);
            Content = shell;

            // SetupLog may raise this event on the worker thread. BeginInvoke queues the append on
            // the UI thread without blocking the writer, which is required because only the UI
            // thread may touch the TextBox.
            SetupLog.LineWritten += delegate (string line)
            {
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (logBox != null) { logBox.AppendText(line + Environment.NewLine); logBox.ScrollToEnd(); }
                }));
            };

            // The first page depends on the mode: removal skips the license and goes straight to
            // confirmation.
            if (uninstall) ShowRemoveConfirm();
            else ShowLicense();
        }

        private static Brush Frozen(Color c)
        {
            SolidColorBrush b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        private static TextBlock MakeLabel(string text, double size, Brush brush, FontWeight weight)
        {
            return new TextBlock { Text = text, FontSize = size, Foreground = brush, FontWeight = weight, TextWrapping = TextWrapping.Wrap };
        }

        private TextBox MonoBox(string text)
        {
            return new TextBox
            {
                Text = text, IsReadOnly = true, FontFamily = Mono, FontSize = 12,
                Background = PanelBrush, Foreground = Ink, BorderBrush = Line,
                Padding = new Thickness(8),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                TextWrapping = TextWrapping.NoWrap
            };
        }

        /// <summary>
        /// IsDefault makes Enter press the button. The left margin spaces the buttons apart in the
        /// right-aligned row.
        /// </summary>
        private static Button MakeButton(string text, bool isDefault)
        {
            return new Button { Content = text, MinWidth = 110, Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(10, 0, 0, 0), IsDefault = isDefault };
        }

        /// <summary>
        /// A WPF element can have only one parent. SetPage reuses logBox on the progress page and
        /// the result page, so the box must be removed from the old DockPanel first, or adding it
        /// again throws. Null, non-FrameworkElement and non-Panel parents are left alone.
        /// </summary>
        private static void Detach(UIElement e)
        {
            FrameworkElement fe = e as FrameworkElement;
            if (fe == null) return;
            Panel parent = fe.Parent as Panel;
            if (parent != null) parent.Children.Remove(fe);
        }

        /// <summary>
        /// The intro is docked at the top and the button row at the bottom, with the buttons on the
        /// right and extra filling the space to their left. The body is added last so DockPanel's
        /// last-child fill gives it all remaining space; adding it earlier would stop it from
        /// stretching.
        /// </summary>
        private void SetPage(string intro, UIElement body, UIElement extra, params Button[] buttons)
        {
            Detach(body);
            Detach(extra);
            DockPanel p = new DockPanel();
            TextBlock introText = MakeLabel(intro, 13, Ink, FontWeights.Normal);
            introText.Margin = new Thickness(0, 4, 0, 10);
            DockPanel.SetDock(introText, Dock.Top);
            p.Children.Add(introText);

            DockPanel bottom = new DockPanel();
            bottom.Margin = new Thickness(0, 12, 0, 0);
            DockPanel.SetDock(bottom, Dock.Bottom);
            StackPanel buttonRow = new StackPanel();
            buttonRow.Orientation = Orientation.Horizontal;
            buttonRow.HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(buttonRow, Dock.Right);
            // With no buttons, as on the progress page, the row is empty and the window can only
            // be closed from its title bar.
            foreach (Button b in buttons) buttonRow.Children.Add(b);
            bottom.Children.Add(buttonRow);
            if (extra != null) bottom.Children.Add(extra);
            p.Children.Add(bottom);

            p.Children.Add(body);
            page.Content = p;
        }

        // PAGE 1: license agreement ---------------------------------------

        private void ShowLicense()
        {
            TextBox text = MonoBox(Payload.Text("EULA.txt"));
            CheckBox accepted = new CheckBox();
            accepted.Content = "I have read and accept the license agreement";
            accepted.Foreground = Ink;
            accepted.VerticalAlignment = VerticalAlignment.Center;

            Button accept = MakeButton("I Accept", true);
            // The accept button stays disabled until the checkbox is ticked, and is disabled again
            // if the tick is removed.
            accept.IsEnabled = false;
            Button decline = MakeButton("Decline", false);

            accepted.Checked += delegate { accept.IsEnabled = true; };
            accepted.Unchecked += delegate { accept.IsEnabled = false; };
            accept.Click += delegate
            {
                // The install log is opened only on acceptance, so declining writes nothing. Open
                // comes before Write so the first line has a log to go to.
                SetupLog.Open("install");
                SetupLog.Write("license agreement accepted by " + Environment.UserDomainName + "\\" + Environment.UserName);
                ShowInstallPlan();
            };
            decline.Click += delegate
            {
                ExitCode = 2;
                Close();
            };

            SetPage("Read the license agreement. It lists what this installer changes and what each effect reads, scans or downloads.", text, accepted, accept, decline);
        }

        // PAGE 2: what will happen ------------------------------

        internal void ShowInstallPlan()
        {
            TextBox text = MonoBox(string.Join(Environment.NewLine, Engine.InstallPlan()));
            Button install = MakeButton("Install", true);
            Button cancel = MakeButton("Cancel", false);
            // Unlike removal, install opens no log here, because the license page already opened
            // it.
            install.Click += delegate { Run(false); };
            cancel.Click += delegate { SetupLog.Write("cancelled before installing; nothing was changed"); ExitCode = 2; Close(); };
            SetPage("Ready to install. These are the changes, in the order they are made:", text, null, install, cancel);
        }

        private void ShowRemoveConfirm()
        {
            TextBox text = MonoBox(string.Join(Environment.NewLine, Engine.RemovePlan()));
            // For removal, Cancel is the default button, so pressing Enter cancels instead of
            // removing.
            Button remove = MakeButton("Remove", false);
            Button cancel = MakeButton("Cancel", true);
            remove.Click += delegate
            {
                // The removal path never passes the license page, so its log is opened here,
                // before anything is written.
                SetupLog.Open("remove");
                SetupLog.Write("removal confirmed by " + Environment.UserDomainName + "\\" + Environment.UserName);
                Run(true);
            };
            cancel.Click += delegate { ExitCode = 2; Close(); };
            SetPage("Remove CyberScreenSaver from this computer? This is what happens:", text, null, remove, cancel);
        }

        // PAGE 3: install / remove progress --------------------------------

        private void Run(bool remove)
        {
            logBox = MonoBox("");
            TextBlock working = MakeLabel(remove ? "Removing..." : "Installing...", 13, Dim, FontWeights.Normal);
            working.VerticalAlignment = VerticalAlignment.Center;
            SetPage(remove ? "Removing CyberScreenSaver." : "Installing CyberScreenSaver.", logBox, working);

            Thread worker = new Thread(delegate ()
            {
                string error;
                // Any exception becomes the error text. A null result counts as success in
                // ShowDone, and anything else is shown as the reason.
                try { error = remove ? Engine.Remove() : Engine.Install(); }
                catch (Exception ex) { error = ex.Message; SetupLog.Write("FAILED: " + ex); }
                // ShowDone builds controls, so it is queued onto the UI thread instead of running
                // on the worker.
                Dispatcher.BeginInvoke(new Action(delegate { ShowDone(remove, error); }));
            });
            // A background thread does not keep the process alive, so closing the main window
            // mid-run still lets the process end.
            worker.IsBackground = true;
            worker.Start();
        }

        private void ShowDone(bool remove, string error)
        {
            ExitCode = error == null ? 0 : 1;
            Button close = MakeButton(error == null ? "Finish" : "Close", true);
            // When a log file exists, its path is added after a blank line, for example "Log:
            // <path>". Otherwise nothing is added.
            string logNote = SetupLog.FilePath != null ? Environment.NewLine + Environment.NewLine + "Log: " + SetupLog.FilePath : "";

            // There are three outcomes: a removal result, whether success or failure, then an
            // install failure, and finally a successful install, which is the only one that offers
            // to open settings.
            if (remove)
            {
                string summary = error == null ? "CyberScreenSaver was removed." : "Removal did not finish: " + error;
                close.Click += delegate { Close(); };
                SetPage(summary + logNote, logBox, null, close);
                return;
            }
            if (error != null)
            {
                close.Click += delegate { Close(); };
                SetPage("CyberScreenSaver was NOT installed: " + error + logNote, logBox, null, close);
                return;
            }

            CheckBox openSettings = new CheckBox();
            openSettings.Content = "Open Windows' Lock screen settings now";
            openSettings.IsChecked = true;
            openSettings.Foreground = Ink;
            openSettings.VerticalAlignment = VerticalAlignment.Center;
            close.Click += delegate
            {
                if (openSettings.IsChecked == true)
                {
                    try
                    {
                        string explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                        // The ms-settings URI is passed to explorer.exe from the Windows folder,
                        // so UseShellExecute can stay false. Disposing the Process object only
                        // releases the handle; the started process keeps running.
                        Process open = Process.Start(new ProcessStartInfo(explorer, "ms-settings:lockscreen") { UseShellExecute = false });
                        if (open != null) open.Dispose();
                        SetupLog.Write("opened Lock screen settings");
                    }
                    catch (Exception ex) { SetupLog.Write("could not open Lock screen settings: " + ex.Message); }
                }
                // The window closes whether or not opening the settings succeeded; a failure is
                // only logged.
                Close();
            };
            string summaryText = "Installed and checked." + Environment.NewLine + Environment.NewLine +
                "To use it: in Lock screen settings click Screen saver, pick CyberScreenSaver, then " +
                "click Settings to choose an effect for each monitor. This installer did not change which screensaver Windows uses." + logNote;
            SetPage(summaryText, logBox, openSettings, close);
        }
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // "-renderpage <which> <out.png>" needs at least three arguments. With fewer, it falls
            // through to the normal modes.
            if (args.Length >= 3 && args[0] == "-renderpage") return RenderPage(args[1], args[2]);

            // TrimStart removes every leading slash and dash, so "/uninstall", "-uninstall" and
            // "--UNINSTALL" all match, in any argument position.
            bool uninstall = Array.Exists(args, delegate (string arg) { return arg.TrimStart('/', '-').Equals("uninstall", StringComparison.OrdinalIgnoreCase); });

            // A 32-bit process on a 64-bit OS is redirected away from System32. Refuse instead.
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                MessageBox.Show("This setup program must run as a 64-bit process to reach C:\\Windows\\System32. Nothing was changed.",
                    "CyberScreenSaver Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                // Exit code 3 is used only for this bitness refusal, before any window or log
                // exists.
                return 3;
            }

            Application app = new Application();
            // The application ends when the setup window closes, so Run returns and Main can read
            // the window's ExitCode.
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Exceptions on the UI thread are marked handled so WPF does not crash the process.
            // They are reported once, and the application is then shut down with code 1.
            app.DispatcherUnhandledException += delegate (object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
            {
                e.Handled = true;
                ReportUnexpected(e.Exception);
                app.Shutdown(1);
            };
            // This covers exceptions on other threads. It only reports them and cannot stop the
            // runtime from terminating the process afterwards.
            AppDomain.CurrentDomain.UnhandledException += delegate (object sender, UnhandledExceptionEventArgs e)
            {
                ReportUnexpected(e.ExceptionObject as Exception);
            };
            SetupWindow window = new SetupWindow(uninstall);
            app.Run(window);
            return window.ExitCode;
        }

        /// <summary>
        /// This is 0 until the first report and then 1, set atomically by ReportUnexpected.
        /// </summary>
        private static int reported;

        private static void ReportUnexpected(Exception ex)
        {
            // Exchange returns the old value: the first caller sees 0 and continues, and later
            // callers see 1 and return. Only one dialog appears even if both handlers fire or two
            // threads fail together.
            if (Interlocked.Exchange(ref reported, 1) == 1) return;
            string detail = ex == null ? "an unknown error" : ex.GetType().Name + ": " + ex.Message;
            // A failure while writing the log is swallowed so the message box still appears.
            try { SetupLog.Write("STOPPED by an unexpected error: " + (ex == null ? "unknown" : ex.ToString())); }
            catch { }
            // The wording depends on whether the engine had begun changing the system before the
            // error.
            string note = Engine.ChangesStarted
                ? "It stopped after it had started making changes."
                : "It stopped before installing or removing anything.";
            if (SetupLog.FilePath != null) note += Environment.NewLine + "The log lists everything it did: " + SetupLog.FilePath;
            try
            {
                MessageBox.Show("Setup stopped because of an error it did not expect:" + Environment.NewLine + Environment.NewLine +
                                detail + Environment.NewLine + Environment.NewLine + note,
                    "CyberScreenSaver Setup", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
        }

        // Render one page to a PNG so its layout can be checked without showing the window.
        private static int RenderPage(string which, string outPath)
        {
            // An Application object exists for the window, but Run is never called, so nothing is
            // shown on screen.
            new Application();
            SetupWindow window = new SetupWindow(which == "remove");
            // "remove" renders the removal confirmation and "plan" replaces the license page with
            // the install plan. Any other value leaves the license page.
            if (which == "plan") window.ShowInstallPlan();
            // Subtract the window chrome (title bar) the headless render never draws.
            FrameworkElement root = (FrameworkElement)window.Content;
            int w = (int)window.Width;
            // The 820 by 660 window becomes an 820 by 620 bitmap, because 40 units are removed for
            // the missing title bar.
            int h = (int)window.Height - 40;
            // Layout normally runs when a window is shown. The window is never shown here, so
            // Measure, Arrange and UpdateLayout are called by hand before rendering.
            root.Measure(new Size(w, h));
            root.Arrange(new Rect(0, 0, w, h));
            root.UpdateLayout();
            // At 96 DPI, one pixel equals one device-independent unit, so the PNG size matches the
            // layout size.
            RenderTargetBitmap bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            DrawingVisual dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                // The dark background belongs to the Window, not to the root DockPanel, which has
                // none. It is painted first so the PNG is not transparent behind the content.
                dc.DrawRectangle(window.Background, null, new Rect(0, 0, w, h));
            }
            bmp.Render(dv);
            bmp.Render(root);
            PngBitmapEncoder enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            // File.Create replaces any existing file at outPath.
            using (FileStream fs = File.Create(outPath)) enc.Save(fs);
            return 0;
        }
    }
}
