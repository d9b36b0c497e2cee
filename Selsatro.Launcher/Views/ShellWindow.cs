/*
 * Hosts the launcher's main view model in a borderless window, wiring keyboard shortcuts, dialog
 * focus, pausing while hidden, saved placement and rounded corners around it. Closing runs through
 * OnClosing, which asks subscribers first unless ExitForReal was called, then saves placement and
 * stops the view model before the whole application shuts down. Shots drives the same window and
 * view model through every page, dialog, theme and language, rendering each state to a PNG after
 * waiting for WPF to draw it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Selsatro.Launcher.ViewModels;
using Page = Selsatro.Launcher.ViewModels.Page;

namespace Selsatro.Launcher.Views
{
    /// <summary>The launcher's main window.</summary>
    public partial class ShellWindow : Window
    {
        /// <summary>
        /// Read again in OnClosing, after construction, to save settings and stop the view model.
        /// </summary>
        private readonly MainViewModel _vm;
        /// <summary>
        /// Set only by ExitForReal; while false, every close is first offered to CloseRequested,
        /// whose handlers may cancel it.
        /// </summary>
        private bool _exiting;

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Handlers receive the closing CancelEventArgs itself, so setting Cancel there keeps the
        /// window open.
        /// </summary>
        public event EventHandler<CancelEventArgs>? CloseRequested;

        public ShellWindow(MainViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = vm;
            Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/Selsatro.Launcher;component/Views/Look.xaml", UriKind.Relative) });
            // The merged dictionary has to be added before this lookup, or FindResource cannot
            // find the Look template.
            Body.ContentTemplate = (DataTemplate)FindResource("Look");
            FlowDirection = Ui.Loc.Direction;
            // Later language switches flip the layout direction too, not just the one at startup.
            Ui.Loc.Changed += (_, _) => FlowDirection = Ui.Loc.Direction;

            // Runs before the window is shown, so a valid saved place replaces the default startup
            // location.
            Restore(vm.Services.Settings.WindowBounds);

            CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, (_, _) => Close()));
            CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand,
                (_, _) => WindowState = WindowState.Minimized));
            CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand,
                (_, _) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized));
            // Flips from whatever theme is currently showing, by way of the preference, not from
            // the stored choice.
            CommandBindings.Add(new CommandBinding(Commands.ToggleTheme, (_, _) => vm.Prefs.Theme = App.IsDark ? ThemeChoice.Light : ThemeChoice.Dark));
            CommandBindings.Add(new CommandBinding(Commands.ToggleLanguage, (_, _) => vm.Prefs.Language = Ui.Loc.Fa ? "en" : "fa"));

            // Escape closes an open dialog, or else an open chat, from anywhere in the window.
            InputBindings.Add(new KeyBinding(new RelayKey(() =>
            {
                // A dialog wins over a chat: with both open, Escape closes only the dialog.
                if (vm.Dialog is not null) { vm.CloseDialogCommand.Execute(null); return; }
                if (vm.Page == Page.Friends && vm.Friends.InChat) { vm.Friends.CloseChatCommand.Execute(null); }
            }), Key.Escape, ModifierKeys.None));

            PreviewKeyDown += (_, e) =>
            {
                // Preview events tunnel down from the window, so this runs before the focused
                // control sees Enter.
                if (vm.Dialog is null || e.Key != Key.Enter) { return; }
                // A focused Cancel button keeps its own Enter.
                if (Keyboard.FocusedElement is Button { IsCancel: true }) { return; }
                // Marking the key handled keeps the focused element from also acting on it, so one
                // Enter confirms the dialog once.
                e.Handled = true;
                vm.ConfirmDialogCommand.Execute(null);
            };

            // A new dialog takes keyboard focus once it is laid out.
            vm.PropertyChanged += (_, e) =>
            {
                // Input priority runs after pending layout and render work, so the dialog's
                // buttons are already in the visual tree when FocusDialog searches it.
                if (e.PropertyName == nameof(MainViewModel.Dialog) && vm.Dialog is not null)
                    Dispatcher.BeginInvoke(new Action(FocusDialog), DispatcherPriority.Input);
            };

            // A rebuilt chat follows its newest message: once the rows are laid out, the chat's
            // list scrolls to its end.
            vm.Friends.ChatChanged += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
                Descendants<ScrollViewer>(this).FirstOrDefault(s => s.Name == "Chat")?.ScrollToEnd()), DispatcherPriority.Loaded);

            // Both handlers compute the same condition, so the view model pauses while the window
            // is minimized or hidden, whichever event fires.
            StateChanged += (_, _) => vm.Pause(WindowState == WindowState.Minimized || !IsVisible);
            IsVisibleChanged += (_, _) => vm.Pause(!IsVisible || WindowState == WindowState.Minimized);

            SourceInitialized += (_, _) => RoundCorners();

            // The inset applies only while maximized and drops back to zero in any other state.
            StateChanged += (_, _) => Root.Margin = WindowState == WindowState.Maximized ? new(7) : new(0);
            // Restore may have maximized the window before the handler above existed.
            if (WindowState == WindowState.Maximized) { Root.Margin = new(7); }
        }

        /// <summary>Moves keyboard focus to the dialog's OK button.</summary>
        private void FocusDialog()
        {
            // Descendants is lazy, so the walk stops at the first visible button marked DialogOk;
            // if none exists, focus stays where it was.
            foreach (var button in Descendants<Button>(this))
            {
                if (AutomationProperties.GetAutomationId(button) != "DialogOk" || !button.IsVisible) { continue; }
                button.Focus();
                Keyboard.Focus(button);
                break;
            }
        }

        /// <summary>
        /// Depth-first, parent before children, and it keeps searching inside a match, so nested
        /// matches are yielded too.
        /// </summary>
        private static IEnumerable<T> Descendants<T>(DependencyObject parent) where T : DependencyObject
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match) { yield return match; }
                foreach (var nested in Descendants<T>(child)) { yield return nested; }
            }
        }

        /// <summary>
        /// Brings the window back from hidden or minimized and puts it in front of other windows.
        /// </summary>
        public void Bring()
        {
            if (!IsVisible) { Show(); }
            if (WindowState == WindowState.Minimized) { WindowState = WindowState.Normal; }
            Activate();
            // Pinning the window on top and at once unpinning it raises it above other windows
            // without leaving it always on top.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        /// <summary>
        /// Bypasses CloseRequested, so nothing can cancel this close.
        /// </summary>
        public void ExitForReal()
        {
            _exiting = true;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_exiting) { CloseRequested?.Invoke(this, e); }
            // A close cancelled by a CloseRequested handler saves nothing and keeps the view model
            // running.
            if (!e.Cancel)
            {
                // Screenshot runs leave the stored settings untouched.
                if (App.Args.Shot is null)
                {
                    // RestoreBounds gives the normal-state rectangle even when maximized, so the
                    // size to un-maximize to is kept next to the Maximized flag.
                    var bounds = RestoreBounds;
                    _vm.Services.Settings = _vm.Services.Settings with
                    {
                        WindowBounds = new WindowBounds(bounds.Left, bounds.Top, bounds.Width, bounds.Height, WindowState == WindowState.Maximized)
                    };
                    // In demo mode Save writes nothing, so placement is not kept there.
                    _vm.Services.Save();
                }
                _vm.Stop();
            }
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Closing this window ends the whole application.
            Application.Current.Shutdown();
        }

        /// <summary>Puts the window back where it was, unless that place is too small or off every screen.</summary>
        private void Restore(WindowBounds? bounds)
        {
            // Example: a saved width below MinWidth, or no saved bounds at all, leaves the default
            // placement.
            if (bounds is null || bounds.Width < MinWidth || bounds.Height < MinHeight) { return; }
            var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            var saved = new Rect(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
            // Slight overhang is allowed: with the virtual screen starting at 0, a left of -80 is
            // kept but -150 is rejected, and a top of -30 is rejected.
            if (!screen.IntersectsWith(saved) || saved.Left < screen.Left - 100 || saved.Top < screen.Top - 20) { return; }
            // Without Manual, the startup location would override the Left and Top set below.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = bounds.Left;
            Top = bounds.Top;
            Width = bounds.Width;
            Height = bounds.Height;
            // Maximizing after the bounds are set keeps them as the size the window un-maximizes
            // to.
            if (bounds.Maximized) { WindowState = WindowState.Maximized; }
        }

        /// <summary>
        /// Called from SourceInitialized because the native handle only exists from then on.
        /// </summary>
        private void RoundCorners()
        {
            try
            {
                var handle = new WindowInteropHelper(this).Handle;
                var round = 2;
                // The return code is ignored, so a system that refuses the attribute also just
                // keeps the default corners.
                DwmSetWindowAttribute(handle, 33, ref round, sizeof(int));
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                // Without DWM the corners simply stay square.
            }
        }

        /// <summary>
        /// Wraps a plain action as a command for the Escape KeyBinding.
        /// </summary>
        private sealed class RelayKey : ICommand
        {
            private readonly Action _run;

            public RelayKey(Action run)
            {
                _run = run;
            }

            /// <summary>
            /// The accessors do nothing because CanExecute is always true, so there is never a
            /// change to report.
            /// </summary>
            public event EventHandler? CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object? parameter) => true;

            public void Execute(object? parameter) => _run();
        }
    }

    /// <summary>
    /// Routed commands handled by the window's command bindings, so any element inside the window
    /// can invoke them.
    /// </summary>
    public static class Commands
    {
        public static readonly RoutedUICommand ToggleTheme = new("Theme", "ToggleTheme", typeof(Commands));
        public static readonly RoutedUICommand ToggleLanguage = new("Language", "ToggleLanguage", typeof(Commands));
    }

    /// <summary>Draws every page, in both themes, into PNG files.</summary>
    public static class Shots
    {
        /// <summary>
        /// Precondition: the view model must be ready for the Trouble start command, whose result
        /// decides whether a full run happens.
        /// </summary>
        public static async Task TakeAsync(ShellWindow window, MainViewModel vm, string folder)
        {
            Directory.CreateDirectory(folder);
            window.ShowActivated = false;
            window.ShowInTaskbar = false;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            // Showing the window far off-screen, unactivated and out of the taskbar, lets it lay
            // out and render without appearing to the user.
            window.Left = -20000;
            window.Top = -20000;
            window.Show();

            // Screenshots run without a session, so the avatar can come from a local file.
            var picture = Environment.GetEnvironmentVariable("SELSATRO_SHOT_AVATAR");
            if (picture is { Length: > 0 } && File.Exists(picture))
            {
                Ui.AvatarView.Loader = (_, _) => Task.FromResult(File.ReadAllBytes(picture));
                vm.AvatarUrl = "/api/public/avatars/76561198000000087?v=demo";
                vm.Profile.AvatarUrl = vm.AvatarUrl;
            }

            // If this does not end in Main mode with at least one server, only start.png is
            // written.
            await vm.Trouble.StartCommand.ExecuteAsync(null);

            if (vm.Mode != AppMode.Main || vm.Servers.Count == 0)
            {
                await Save(window, Path.Combine(folder, "start.png"));
                return;
            }

            // The first server is reused for every detail shot, including the English pass.
            var detail = vm.Servers.First();
            foreach (var theme in new[] { ThemeChoice.Dark, ThemeChoice.Light })
            {
                var t = theme == ThemeChoice.Dark ? "dark" : "light";
                App.UseTheme(theme);
                vm.Mode = AppMode.Main;
                vm.Friends.LoadDemo();
                vm.Notices.LoadDemo();
                foreach (var page in new[] { Page.Home, Page.Servers, Page.Profile, Page.Settings, Page.Friends, Page.Notices, Page.Help })
                {
                    vm.Page = page;
                    // Names follow page and theme, e.g. Page.Servers in the dark pass is written
                    // as servers-dark.png.
                    await Save(window, Path.Combine(folder, $"{page.ToString().ToLowerInvariant()}-{t}.png"));
                    if (page != Page.Settings) { continue; }
                    foreach (var tab in new[] { "Network", "About" })
                    {
                        vm.Prefs.Tab = tab;
                        await Save(window, Path.Combine(folder, $"settings-{tab.ToLowerInvariant()}-{t}.png"));
                    }
                    // Resetting to General makes the next pass's Settings shot show the same tab
                    // again.
                    vm.Prefs.Tab = "General";
                }

                // Closing a chat has to leave every friend in place.
                vm.Page = Page.Friends;
                // The count is taken before closing the chat; the check passes only if the
                // selection and chat are cleared and the same non-zero number of friends remains.
                var all = vm.Friends.Friends.Count;
                vm.Friends.CloseChatCommand.Execute(null);
                Log.Info(vm.Friends.Selected is null && !vm.Friends.InChat && vm.Friends.Friends.Count == all && all > 0
                    ? "check: closing the chat keeps every friend"
                    : "check FAILED: closing the chat changed the friends");
                vm.Friends.SelectCommand.Execute(vm.Friends.Friends[0]);
                vm.OpenCommand.Execute(detail);
                await Save(window, Path.Combine(folder, $"server-{t}.png"));

                vm.Page = Page.Home;
                vm.Dialog = new(Ui.Loc.T("Tray.ExitTitle"), Ui.Loc.T("Tray.ExitAsk"), Ui.Loc.T("Tray.ExitAction"), () => { }, DialogKind.Danger);
                await Save(window, Path.Combine(folder, $"exit-dialog-{t}.png"));
                vm.Dialog = null;
                vm.Dialog = new(Ui.Loc.T("Update.Popup.Title"), Ui.Loc.T("Update.Popup.Text"),
                    Ui.Loc.T("Update.InstallNow"), () => { }, DialogKind.Update, Ui.Loc.T("Update.Later"),
                    "0.1.0 → 0.2.0",
                    ["ورود با استیم سریع\u200Cتر شد", "صفحه\u200Cی راهنما اضافه شد", "دکمه\u200Cها شکل تازه گرفتن"]);
                await Save(window, Path.Combine(folder, $"update-dialog-{t}.png"));
                vm.Dialog = new("مپ\u200Cهای تازه به سرورهای پابلیک اومدن",
                    "از امشب Overpass و Vertigo هم توی چرخش مپ پابلیک ۱ و ۲ هستن.",
                    Ui.Loc.T("News.Read"), () => { }, DialogKind.News, Ui.Loc.T("Update.Later"), Ui.Loc.T("News.Badge"));
                await Save(window, Path.Combine(folder, $"news-dialog-{t}.png"));
                vm.Dialog = null;

                // The prompt is a separate window, so it gets its own off-screen placement and is
                // captured and closed on its own.
                var prompt = Selsatro.Launcher.Ui.Prompt.Build(null, Ui.Loc.T("Crash.Title"),
                    Ui.Loc.T("Crash.Line") + "\n\nInvalidOperationException: sample\n\n" + Ui.Loc.T("Crash.Copy"),
                    Ui.Loc.T("Crash.CopyAction"), Ui.Loc.T("Dialog.Close"), false);
                prompt.ShowActivated = false;
                prompt.ShowInTaskbar = false;
                prompt.Topmost = false;
                prompt.WindowStartupLocation = WindowStartupLocation.Manual;
                prompt.Left = -20000;
                prompt.Top = -20000;
                prompt.Show();
                await Save(prompt, Path.Combine(folder, $"prompt-{t}.png"));
                prompt.Close();

                // The mix banner needs a live Mix server.
                vm.Page = Page.Servers;
                // With no live Mix server, this shot is skipped.
                var mix = vm.Servers.FirstOrDefault(r => r.Server.Type == Api.ServerKind.Mix && r.State == RowState.Live);
                if (mix is not null)
                {
                    vm.Selected = mix;
                    await Save(window, Path.Combine(folder, $"servers-mix-{t}.png"));
                }

                // A full server in the demo data shows the queue.
                vm.Page = Page.Servers;
                // The queue shot only happens with demo data, and only if some row is full.
                if (vm.IsDemo)
                {
                    var full = vm.Servers.FirstOrDefault(r => r.State == RowState.Full);
                    if (full is not null)
                    {
                        vm.Selected = full;
                        vm.Queue.Start(full);
                        await Save(window, Path.Combine(folder, $"queue-{t}.png"));
                        // Cancelling right away keeps the queue from running into later shots.
                        vm.Queue.Cancel();
                    }
                }

                vm.Mode = AppMode.SignIn;
                vm.SignIn.Code = "K7QM-4XPA";
                vm.SignIn.Link = "https://selsatro.example/launcher/link?code=K7QM-4XPA";
                vm.SignIn.Countdown = Ui.Loc.Digits("9:42");
                vm.SignIn.Step = SignInStep.Waiting;
                await Save(window, Path.Combine(folder, $"signin-{t}.png"));
                // Resetting the step and mode leaves the next pass starting from the main screen
                // again.
                vm.SignIn.Step = SignInStep.Idle;
                vm.Mode = AppMode.Main;
            }

            // One English pass over the main screens, dark only.
            App.UseTheme(ThemeChoice.Dark);
            Ui.Loc.Use("en");
            vm.Page = Page.Home;
            await Save(window, Path.Combine(folder, "home-dark-en.png"));
            vm.OpenCommand.Execute(detail);
            await Save(window, Path.Combine(folder, "server-dark-en.png"));
            vm.Dialog = new(Ui.Loc.T("Tray.ExitTitle"), Ui.Loc.T("Tray.ExitAsk"), Ui.Loc.T("Tray.ExitAction"), () => { }, DialogKind.Danger);
            await Save(window, Path.Combine(folder, "exit-dialog-dark-en.png"));
            vm.Dialog = null;
            // Switches back to Persian so the blocked-mode shots that follow use it.
            Ui.Loc.Use("fa");

            App.UseTheme(ThemeChoice.Dark);
            vm.UpdateReady = true;
            // GameRunning aside, the same blocked screen is captured with and without a ready
            // update.
            vm.Mode = AppMode.Blocked;
            await Save(window, Path.Combine(folder, "blocked-update-ready-dark.png"));
            vm.UpdateReady = false;
            await Save(window, Path.Combine(folder, "blocked-site-download-dark.png"));
            App.UseTheme(ThemeChoice.Light);
            await Save(window, Path.Combine(folder, "blocked-site-download-light.png"));
        }

        /// <summary>
        /// Renders the window's root content to a PNG at 96 dpi, overwriting any existing file of
        /// that name.
        /// </summary>
        private static async Task Save(Window window, string file)
        {
            // Every shot is drawn with the game marked as not running.
            if (window.DataContext is MainViewModel vm) { vm.GameRunning = false; }
            // WPF renders on a dispatcher callback, so a capture straight after a
            // property change can read the previous frame.
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            // The fixed wait, between two idle yields, gives animations and late-loading content
            // time to settle before the capture.
            await Task.Delay(2400);
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            var root = (FrameworkElement)window.Content;
            // ActualWidth and ActualHeight are truncated to whole pixels below, so a 1200.6-wide
            // root gives a 1200-pixel image.
            var size = new Size(root.ActualWidth, root.ActualHeight);
            // 96 dpi: one image pixel per device-independent pixel.
            var bitmap = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96, 96, PixelFormats.Pbgra32);
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // For right-to-left content the drawing is mirrored about its vertical centre:
                // with width 1200, a point at x=100 lands at x=1100.
                if (root.FlowDirection == FlowDirection.RightToLeft)
                    dc.PushTransform(new ScaleTransform(-1, 1, size.Width / 2, 0));
                dc.DrawRectangle(new VisualBrush(root) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new(size), Stretch = Stretch.Fill }, null, new(size));
            }
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            await using var stream = File.Create(file);
            encoder.Save(stream);
            Log.Info($"shot {Path.GetFileName(file)}");
        }
    }
}
