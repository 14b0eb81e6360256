/*
 * Makes dates format in the Western (Gregorian) calendar whatever calendar the user's culture
 * was set to (for example the Japanese era calendar): the current culture is cloned with its
 * Gregorian calendar and set for this thread and every new one.
 */
using System.Globalization;

namespace FortuneKit.Wpf;

/// <summary>日付の書式を西暦（グレゴリオ暦）に揃える。</summary>
public static class AppCulture
{
    public static void EnsureGregorianCalendar()
    {
        var culture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
        if (culture.DateTimeFormat.Calendar is GregorianCalendar)
        {
            return;
        }
        var gregorian = culture.OptionalCalendars.OfType<GregorianCalendar>().FirstOrDefault();
        if (gregorian is null)
        {
            return;
        }
        culture.DateTimeFormat.Calendar = gregorian;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
    }
}
