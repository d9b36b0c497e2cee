/*
 * Runs the troubleshoot checks, or a scripted demo when there is no API or demo mode is on, and
 * turns each result into a localized row as it arrives. Results reach the rows through a callback
 * that hops onto the UI dispatcher, so rows can be filled from a background task. When a run ends,
 * the rows and the problem summary are relabeled. The same relabel can be run again later to
 * refresh the text for the current language.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selsatro.Launcher.Ui;

namespace Selsatro.Launcher.ViewModels;

/// <summary>One row on the troubleshoot page.</summary>
public sealed partial class CheckLine : ObservableObject
{
	[ObservableProperty]
	private CheckGrade _grade;
	[ObservableProperty]
	private string _title;
	[ObservableProperty]
	private string _figures;
	[ObservableProperty]
	private string _fix;

	public CheckLine(string code)
	{
		Code = code;
		_title = "";
		_figures = "";
		_fix = "";
	}

	public string Code { get; }

	/// <summary>Fill Title and Fix from the resource table, for the current language.</summary>
	public void Relabel()
	{
		// All "server:" codes share one resource key, and the text after the 7-character prefix
		// becomes a title argument; for example "server:AWP" gives key "server" and title argument
		// "AWP", while "clock" gives "Check.clock.Title".
		var key = Code.StartsWith("server:", StringComparison.Ordinal) ? "server" : Code.Replace(':', '.');
		Title = Code.StartsWith("server:", StringComparison.Ordinal)
			? Loc.F("Check.server.Title", Code[7..])
			: Loc.T("Check." + key + ".Title");
		// Grade must be set before calling this, since Fix text is only looked up for Warn or Bad
		// rows.
		Fix = Grade is CheckGrade.Warn or CheckGrade.Fail
			? Loc.T("Check." + key + ".Fix")
			: "";
	}
}

/// <summary>The troubleshoot page: one row per check, with a copyable report.</summary>
public sealed partial class TroubleshootViewModel : ObservableObject
{
	private readonly MainViewModel _main;
	private IReadOnlyList<CheckResult> _results = [];

	public TroubleshootViewModel(MainViewModel main)
	{
		_main = main;
		Items = [];
	}

	public ObservableCollection<CheckLine> Items { get; }

	[ObservableProperty]
	private bool _running;
	[ObservableProperty]
	private bool _done;
	[ObservableProperty]
	private string _summary = "";
	[ObservableProperty]
	private bool _allGood;

	[RelayCommand]
	private async Task Start()
	{
		// Stops a second run from starting while one is still in progress.
		if (Running) return;
		Running = true;
		Done = false;
		Items.Clear();
		var dispatcher = System.Windows.Application.Current.Dispatcher;
		// Invoke blocks the reporting thread until the row has been added on the UI thread.
		void Report(CheckResult r) => dispatcher.Invoke(() =>
		{
			// Swaps the literal words "loss" and "jitter" for localized text before the digits are
			// localized.
			var figures = r.Figures.Replace("loss", Loc.T("Check.Loss"), StringComparison.Ordinal)
				.Replace("jitter", Loc.T("Check.Jitter"), StringComparison.Ordinal);
			var line = new CheckLine(r.Code) { Grade = r.Grade, Figures = Loc.Digits(figures) };
			line.Relabel();
			Items.Add(line);
		});
		if (_main.Services.IsDemo || _main.Services.Api is null)
			_results = await DemoAsync(Report);
		else
		{
			var api = _main.Services.Api;
			var t = new Troubleshooter(api, async ct =>
					(await _main.Services.Data.ServersAsync(ct)).Value?.Select(s => s.Server).ToList() ?? [],
				() => _main.Services.Presence?.ClockOffset);
			// Keeps the results so that Copy can report on them later.
			_results = await Task.Run(() => t.RunAsync(Report));
		}
		Running = false;
		Done = true;
		// Runs after Done is set, because the summary stays empty while Done is false.
		Relabel();
	}

	private static async Task<IReadOnlyList<CheckResult>> DemoAsync(Action<CheckResult> report)
	{
		CheckResult[] steps =
		[
			new("dns", CheckGrade.Pass, "12 ms"),
			new("site", CheckGrade.Pass, "84 ms"),
			new("server:پابلیک ۱", CheckGrade.Pass, "18 ms"),
			new("server:AWP", CheckGrade.Warn, "171 ms"),
			new("line", CheckGrade.Pass, "loss 0% · jitter 2.1 ms · 19 ms"),
			new("steam", CheckGrade.Fail, ""),
			new("game", CheckGrade.Pass, ""),
			new("clock", CheckGrade.Pass, "+1 s"),
		];
		foreach (var s in steps)
		{
			// Paces the eight demo steps about 350 ms apart.
			await Task.Delay(350);
			report(s);
		}
		return steps;
	}

	public void Relabel()
	{
		foreach (var i in Items) i.Relabel();
		var problems = Items.Count(i => i.Grade is CheckGrade.Warn or CheckGrade.Fail);
		AllGood = problems == 0;
		Summary = !Done ? "" : problems == 0 ? Loc.T("Check.AllGood") : Loc.F("Check.Problems", problems);
	}

	[RelayCommand]
	private void Copy()
	{
		// Before the first run, _results is empty, so the report covers no checks.
		Clip.Set(Troubleshooter.Report(_results));
		_main.Toast(Loc.T("Copied"), ToastKind.Good);
	}

	[RelayCommand]
	private void Support() => _main.Services.OpenSite("/support");
}
