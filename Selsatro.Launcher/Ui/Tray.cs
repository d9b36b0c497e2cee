/*
 * Puts the launcher in the notification area with Open and Exit entries. It turns the window's
 * close request into either hiding to the tray or an exit prompt, depending on CloseToTray.
 * Exiting never quits directly: it brings the window up and shows a confirmation dialog whose
 * action is ExitForReal.
 */
using System.Drawing;
using System.Windows.Forms;
using Selsatro.Launcher.ViewModels;
using Selsatro.Launcher.Views;

namespace Selsatro.Launcher.Ui;

/// <summary>
/// The tray icon and what it remembers: closing stays in the tray, and the tip says once that it did.
/// </summary>
public sealed class Tray : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ShellWindow _window;
    private readonly MainViewModel _vm;

    /// <summary>
    /// Tray
    /// </summary>
    public Tray(ShellWindow window, MainViewModel vm)
    {
        _window = window;
        _vm = vm;
        _icon = new NotifyIcon
        {
            Icon = LoadIcon(),
            Text = Loc.T("App.Title"),
            Visible = true,
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip()
        };
        // When Loc.Fa is true, the menu is laid out right to left.
        _icon.ContextMenuStrip.RightToLeft = Loc.Fa
            ? System.Windows.Forms.RightToLeft.Yes : System.Windows.Forms.RightToLeft.No;
        _icon.ContextMenuStrip.Items.Add(Loc.T("Tray.Open"), null, (_, _) => window.Bring());
        _icon.ContextMenuStrip.Items.Add(Loc.T("Tray.Exit"), null, (_, _) => Exit());
        _icon.DoubleClick += (_, _) => window.Bring();
        window.CloseRequested += (_, e) =>
        {
            // The close is always cancelled here, so the window only goes away through the
            // dialog's ExitForReal.
            e.Cancel = true;
            if (!vm.Services.Settings.CloseToTray) { Exit(); return; }
            window.Hide();
            // The hint balloon shows only once: its flag is saved after the first hide, so later
            // closes hide without a balloon.
            if (vm.Services.Settings.TrayHintShown) return;
            Balloon(Loc.T("App.Title"), Loc.T("Tray.Hint"));
            // Settings is replaced by a copy that differs only in TrayHintShown, and then saved.
            vm.Services.Settings = vm.Services.Settings with { TrayHintShown = true };
            vm.Services.Save();
        };
    }

    /// <summary>
    /// Balloon
    /// </summary>
    public void Balloon(string title, string text) =>
        _icon.ShowBalloonTip(4000, title, text, ToolTipIcon.None);

    private void Exit()
    {
        _window.Bring();
        _vm.Dialog = new Dialog(Loc.T("Tray.ExitTitle"), Loc.T("Tray.ExitAsk"),
            Loc.T("Tray.ExitAction"), _window.ExitForReal, DialogKind.Danger);
    }

    private static Icon LoadIcon()
    {
        var stream = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/Selsatro.Launcher;component/Assets/Brand/app.ico"));
        // A null resource stream falls back to the stock application icon.
        return stream != null ? new Icon(stream.Stream) : SystemIcons.Application;
    }

    /// <summary>
    /// Dispose
    /// </summary>
    public void Dispose()
    {
        // Hiding before disposing takes the icon out of the notification area at once.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
