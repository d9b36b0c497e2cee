/*
 * The launcher's two languages. The texts live in two XAML string tables, Strings/fa.xaml and
 * Strings/en.xaml, and Use merges one of them into the application's resources in place of the
 * other, so T is a resource look-up that gives the key itself when a text is missing. Numbers and
 * dates come out with Persian digits, and dates in the Persian calendar, while the language is fa.
 */
using System.Globalization;
using System.Windows;

namespace Selsatro.Launcher.Ui;

public static class Loc
{
    private static ResourceDictionary? _table;
    private static readonly TimeSpan Tehran = TimeSpan.FromHours(3.5);

    /// <summary>True while the language is Persian, the default.</summary>
    public static bool Fa { get; private set; } = true;

    public static FlowDirection Direction => Fa ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>Raised by Use once the new texts are in place.</summary>
    public static event EventHandler? Changed;

    /// <summary>Switches to "fa" or "en"; anything other than "en" is Persian.</summary>
    public static void Use(string language)
    {
        Fa = language != "en";
        var name = Fa ? "fa" : "en";
        var table = new ResourceDictionary { Source = new Uri($"/Selsatro.Launcher;component/Strings/{name}.xaml", UriKind.Relative) };
        var all = Application.Current.Resources.MergedDictionaries;
        if (_table is not null) all.Remove(_table);
        all.Add(_table = table);
        CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo(Fa ? "fa-IR" : "en-US");
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>The text for a key, or the key itself when no table has it.</summary>
    public static string T(string key) => Application.Current?.TryFindResource(key) as string ?? key;

    /// <summary>T with its {0}, {1}… filled in; numbers are written as N writes them.</summary>
    public static string F(string key, params object?[] args) =>
        string.Format(CultureInfo.InvariantCulture, T(key), args.Select(a => a is sbyte or byte or short or ushort
            or int or uint or long or ulong or float or double or decimal ? N(Convert.ToDouble(a, CultureInfo.InvariantCulture)) : a).ToArray());

    /// <summary>A number in the given format ("#,0", "0.00"…), in the language's digits.</summary>
    public static string N(double value, string format = "#,0.#") => Digits(value.ToString(format, CultureInfo.InvariantCulture));

    /// <summary>ASCII digits become Persian ones in fa; en leaves the text as it is.</summary>
    public static string Digits(string text) =>
        Fa ? string.Concat(text.Select(c => c is >= '0' and <= '9' ? (char)('۰' + (c - '0')) : c)) : text;

    /// <summary>Iran's clock time (UTC+3:30; Iran keeps no daylight saving time).</summary>
    public static DateTimeOffset InTehran(DateTimeOffset at) => at.ToOffset(Tehran);

    /// <summary>A short date on Iran's clock: 1403/05/21 in the Persian calendar, else 11 Aug 2024.</summary>
    public static string Date(DateTimeOffset at)
    {
        var d = InTehran(at).DateTime;
        if (!Fa) return d.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        var pc = new PersianCalendar();
        return Digits($"{pc.GetYear(d)}/{pc.GetMonth(d):00}/{pc.GetDayOfMonth(d):00}");
    }
}
