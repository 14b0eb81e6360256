/*
 * Finds follow-up dates for clients over a short horizon. These are the first of each month whose
 * monthly primary hexagram differs from the month before, and the next birthday. Detect clamps the
 * horizon and merges both kinds for one client. DetectAll runs Detect per client and sorts the
 * combined list. Each month's hexagram comes from an engine cast whose seed is built from the
 * client id, year and month.
 */
using FortuneKit.Application.Operations;
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Core.Services;

namespace ZhouyiPro.Application.Operations;

/// <summary>
/// 顧客の周期イベント（月運切り替わり・誕生日）。フォロー用。
/// </summary>
public sealed record ZhouyiFollowUpEvent(
    string CustomerId,
    string CustomerName,
    System.DateOnly Date,
    string Kind,
    string Title,
    string Detail);

/// <summary>フォロー種別。</summary>
public static class ZhouyiFollowUpKinds
{
    public const string MonthlyHexagramChange = "月運の切り替わり";
    public const string Birthday = "誕生日";

    /// <summary>
    /// Lists every kind, with the monthly change first.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        MonthlyHexagramChange,
        Birthday
    ];
}

/// <summary>
/// 顧客一覧に対するフォロー対象検出。純粋計算。
/// </summary>
public static class ZhouyiFollowUpDetector
{
    /// <summary>
    /// 月運の切り替わりを検出する。<paramref name="fromDate"/> が含まれる月の <b>前月</b> を起点に、
    /// <paramref name="toDate"/> が含まれる月までを走査し <see cref="ZhouyiSeedFactory.ForMonthly"/> の
    /// 主卦（本卦）番号が前月と異なる月頭だけ積む。
    /// </summary>
    public static IReadOnlyList<ZhouyiFollowUpEvent> DetectMonthlyChanges(
        IZhouyiEngine engine, string customerId, string customerName,
        System.DateOnly fromDate, System.DateOnly toDate)
    {
        ArgumentNullException.ThrowIfNull(engine);
        var events = new List<ZhouyiFollowUpEvent>();
        // An inverted range gives an empty list rather than an error.
        if (toDate < fromDate) return events;

        // 起点直前の月の主卦（prev）
        var anchor = new System.DateOnly(fromDate.Year, fromDate.Month, 1).AddMonths(-1);
        // The month before fromDate's month is cast only as the baseline, so a change in
        // fromDate's own month can be reported. The baseline month never yields an event itself.
        var prevNo = ComputeMonthlyPrimaryNo(engine, customerId, customerName, anchor.Year, anchor.Month, out var prevLabel);

        // Both ends are rounded to the first of the month. From 15 March to 2 May scans 1 March, 1
        // April and 1 May, and each event is dated at its month start, even when that is before
        // fromDate.
        var monthStart = new System.DateOnly(fromDate.Year, fromDate.Month, 1);
        var endMonth = new System.DateOnly(toDate.Year, toDate.Month, 1);
        for (var m = monthStart; m <= endMonth; m = m.AddMonths(1))
        {
            var no = ComputeMonthlyPrimaryNo(engine, customerId, customerName, m.Year, m.Month, out var label);
            if (no != prevNo)
            {
                events.Add(new ZhouyiFollowUpEvent(
                    customerId, customerName, m, ZhouyiFollowUpKinds.MonthlyHexagramChange,
                    $"月運が{label}へ切り替わり",
                    $"前月は{prevLabel}でした。"));
            }
            // The baseline moves forward every month, change or not, so each month is compared
            // with the one just before it.
            prevNo = no;
            prevLabel = label;
        }
        return events;
    }

    /// <summary><paramref name="months"/> か月先（1〜3）までの誕生日と月運切り替わりを検出する。</summary>
    public static IReadOnlyList<ZhouyiFollowUpEvent> Detect(
        IZhouyiEngine engine, string customerId, string customerName, System.DateOnly birthDate,
        System.DateOnly today, int months)
    {
        // The months value is clamped to 1 to 3, so 0 becomes 1 and 6 becomes 3. The horizon ends
        // that many calendar months after today.
        var to = today.AddMonths(System.Math.Clamp(months, 1, 3));
        // Month scanning starts the day after today. It is then rounded down to the first of that
        // month, so a change can be dated the first of the current month.
        var events = new List<ZhouyiFollowUpEvent>(DetectMonthlyChanges(engine, customerId, customerName, today.AddDays(1), to));

        var nextBday = NextBirthday(birthDate, today);
        // Only the single next birthday is added, and only if it falls on or before the horizon
        // end.
        if (nextBday <= to)
        {
            // The age is the year difference at that birthday: born in 2000 with the next birthday
            // in 2026 gives 26.
            var age = nextBday.Year - birthDate.Year;
            events.Add(new ZhouyiFollowUpEvent(
                customerId, customerName, nextBday, ZhouyiFollowUpKinds.Birthday,
                $"{age}歳の誕生日", $"{nextBday:M月d日}"));
        }
        // OrderBy is stable, so on the same date a month change stays ahead of a birthday.
        return events.OrderBy(e => e.Date).ToList();
    }

    /// <summary>
    /// 顧客ごとに <see cref="Detect"/> を走らせ統合する。入力順は呼び出し側に依存するため、
    /// 日付昇順で安定ソートしてから返す。
    /// </summary>
    public static IReadOnlyList<ZhouyiFollowUpEvent> DetectAll(
        IZhouyiEngine engine,
        IEnumerable<(string CustomerId, string CustomerName, System.DateOnly BirthDate)> customers,
        System.DateOnly today, int months)
    {
        var result = new List<ZhouyiFollowUpEvent>();
        foreach (var c in customers)
        {
            result.AddRange(Detect(engine, c.CustomerId, c.CustomerName, c.BirthDate, today, months));
        }
        // Ties on date are broken by ordinal name order, not culture order. Events with identical
        // names keep their input order.
        return result.OrderBy(e => e.Date).ThenBy(e => e.CustomerName, StringComparer.Ordinal).ToList();
    }

    private static int ComputeMonthlyPrimaryNo(IZhouyiEngine engine, string customerId, string customerName, int year, int month, out string label)
    {
        // The seed uses only customerId, year and month. The name goes only into the reading
        // subject.
        var seed = ZhouyiSeedFactory.ForMonthly(customerId, year, month);
        var req = new CastRequest(
            CastMethod.Coin, Question: "", Theme: "総合", Seed: seed,
            ManualLines: null, RyakuzeiHexagramNo: null, RyakuzeiChangingLine: null);
        var result = engine.Cast(req);
        var subject = new ReadingSubject(customerName, Question: "", Theme: "総合");
        var reading = engine.Derive(subject, result);
        label = $"第{reading.Primary.No}卦 {reading.Primary.Name}";
        return reading.Primary.No;
    }

    private static System.DateOnly NextBirthday(System.DateOnly birthDate, System.DateOnly today)
    {
        // The day is clamped to the month's length, so a 29 February birthday falls on 28 February
        // in a non-leap year.
        var day = System.Math.Min(birthDate.Day, System.DateTime.DaysInMonth(today.Year, birthDate.Month));
        var candidate = new System.DateOnly(today.Year, birthDate.Month, day);
        // A birthday on today counts as past, so next year's date is returned and a birthday
        // falling today is never reported.
        if (candidate <= today)
        {
            day = System.Math.Min(birthDate.Day, System.DateTime.DaysInMonth(today.Year + 1, birthDate.Month));
            candidate = new System.DateOnly(today.Year + 1, birthDate.Month, day);
        }
        return candidate;
    }
}
