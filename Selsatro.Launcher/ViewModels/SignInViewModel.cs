/*
 * Runs device-code sign-in: Start awaits the auth service, whose progress callback shows the code
 * and link and starts a one-second countdown. When the call returns, the card goes back to Idle
 * and either enters the shell or shows why it ended; Cancel stops it through the shared token
 * source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selsatro.Launcher.Api;
using Selsatro.Launcher.Ui;

namespace Selsatro.Launcher.ViewModels;

/// <summary>
/// The device-code sign-in card: the code and link while waiting, then either the reason the
/// attempt ended, or the shell's <see cref="MainViewModel.EnterAsync"/>.
/// </summary>
public sealed partial class SignInViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    private CancellationTokenSource _cts;
    private readonly DispatcherTimer _clock;
    private DateTimeOffset _expires;

    [ObservableProperty] private SignInStep _step;
    [ObservableProperty] private string _code;
    [ObservableProperty] private string _link;
    [ObservableProperty] private string _countdown;

    /// <summary>
    /// Empty while the flow is going, and the reason when it ends without getting anywhere, shown
    /// from Idle.
    /// </summary>
    [ObservableProperty] private string _notice;

    public SignInViewModel(MainViewModel main)
    {
        _main = main;
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _code = "";
        _link = "";
        _countdown = "";
        _notice = "";
    }

    [RelayCommand]
    private async Task Start()
    {
        var auth = _main.Services.Auth;
        // Without an auth service the command does nothing and leaves the notice as it was.
        if (auth == null) return;
        // A repeated Start cancels the previous attempt's token before replacing it.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        Notice = "";
        // Removing first keeps the handler attached only once across repeated starts.
        _clock.Tick -= Tick;
        _clock.Tick += Tick;

        var result = await auth.SignInAsync(p =>
        {
            Code = p.UserCode;
            Link = p.VerifyUrl;
            _expires = p.ExpiresAt;
            Step = SignInStep.Waiting;
            // One immediate tick shows the countdown before the first timer interval passes.
            Tick(null, EventArgs.Empty);
            _clock.Start();
        }, url => AuthService.OpenInBrowser(url, _main.Services.Site), _cts.Token);

        _clock.Stop();
        Step = SignInStep.Idle;
        switch (result)
        {
            case SignInResult.SignedIn:
                Notice = "";
                await _main.EnterAsync();
                break;
            // A cancelled attempt ends silently, with no notice.
            case SignInResult.Cancelled:
                break;
            default:
                // Offline names the API host that couldn't be reached, falling back to the built-in
                // one; any other result looks up its own text by name.
                Notice = result == SignInResult.Offline
                    ? Loc.F("SignIn.Offline", _main.Services.Api?.Base.Authority ?? BuildInfo.Api.Authority)
                    : Loc.T($"SignIn.{result}");
                break;
        }
    }

    private void Tick(object sender, EventArgs e)
    {
        var left = _expires - DateTimeOffset.UtcNow;
        if (left < TimeSpan.Zero) left = TimeSpan.Zero;
        // Minutes are whole total minutes and are not capped at 59, so 90 seconds left shows 1:30.
        Countdown = Loc.Digits($"{(int)left.TotalMinutes}:{left.Seconds:00}");
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    [RelayCommand]
    private void OpenLink() => AuthService.OpenInBrowser(Link, _main.Services.Site);

    [RelayCommand]
    private void CopyLink()
    {
        if (Link.Length == 0) return;
        Clip.Set(Link);
        _main.Toast(Loc.T("Copied"), ToastKind.Good);
    }
}
