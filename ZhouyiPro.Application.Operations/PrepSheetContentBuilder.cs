/*
 * Assembles one pre-appointment sheet entry per booked client without touching files. Given the
 * appointment and a possibly matched customer, `Build` casts this month's hexagram from a seed
 * tied to the customer and month. It gathers up to three monthly changes from the prior three
 * months and summarises the last session and its note. When there is no match, or casting fails,
 * it still returns the appointment fields but leaves all reading-related parts empty.
 */
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Core.Services;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;

namespace ZhouyiPro.Application.Operations;

/// <summary>予約済み顧客の情報を束ね、準備シートの本体を組み立てる純粋ロジック。ファイル出力を含まない。</summary>
public static class PrepSheetContentBuilder
{
    /// <summary>顧客照合に使う対象。</summary>
    public sealed record CustomerLookup(string? CustomerId, string DisplayName);

    /// <param name="targetDate">準備シートを作る対象日。月運の起点にもなる。</param>
    /// <param name="lastSession">この顧客の前回鑑定（無ければ null）。</param>
    /// <param name="lastCockpitNoteText">前回鑑定のメモ。短く切り詰めて参考欄に出す。</param>
    /// <param name="isAmbiguousMatch">同姓同名が複数あり突合を見送った。正常なゼロ件とは区別し、利用者への説明を切り替える。</param>
    public static PrepSheetAppointmentInput Build(
        IZhouyiEngine engine,
        AppointmentDto appointment,
        CustomerLookup? customer,
        DateOnly targetDate,
        ReadingSessionDto? lastSession,
        string? lastCockpitNoteText,
        bool isAmbiguousMatch = false)
    {
        // No matched customer means no seed source, so no reading is attempted; the explanatory
        // note is set only for the ambiguous-name case and stays null for an ordinary non-match.
        if (customer is null)
        {
            var note = isAmbiguousMatch
                ? "同姓同名の顧客が複数登録されているため、自動での月運突合を見送りました。"
                  + "顧客管理から対象者を確認し、必要であれば手動で鑑定・月運を確認してください。"
                : null;
            return new PrepSheetAppointmentInput(
                appointment.CustomerName, appointment.ScheduledAt, appointment.Theme,
                appointment.Status, appointment.Memo,
                Reading: null, LastSessionSummary: null, LastFeeling: null,
                UpcomingMonthlyEvents: Array.Empty<ZhouyiFollowUpEvent>(),
                CustomerNote: note);
        }

        HexagramReading reading;
        // The seed comes from the customer id plus the year and month of `targetDate`, and
        // `CustomerId` is assumed non-null once a customer is supplied.
        try
        {
            var seed = ZhouyiSeedFactory.ForMonthly(customer.CustomerId!, targetDate.Year, targetDate.Month);
            var request = new CastRequest(CastMethod.Coin, string.Empty, "総合", seed);
            var cast = engine.Cast(request);
            var subject = new ReadingSubject(customer.DisplayName, string.Empty, "総合");
            reading = engine.Derive(subject, cast);
        }
        catch
        {
            // Any failure in casting or deriving drops the whole enrichment: no reading,
            // last-session summary, note excerpt, monthly events or customer note.
            return new PrepSheetAppointmentInput(
                appointment.CustomerName, appointment.ScheduledAt, appointment.Theme,
                appointment.Status, appointment.Memo,
                Reading: null, LastSessionSummary: null, LastFeeling: null,
                UpcomingMonthlyEvents: Array.Empty<ZhouyiFollowUpEvent>());
        }

        // Window runs from three months before `targetDate` up to it; results are sorted newest
        // first and capped at three, so five detected changes leave only the latest three.
        var upcoming = ZhouyiFollowUpDetector
            .DetectMonthlyChanges(engine, customer.CustomerId!, customer.DisplayName, targetDate.AddMonths(-3), targetDate)
            .OrderByDescending(e => e.Date)
            .Take(3)
            .ToList();

        // The session timestamp is converted to local time before formatting as year/month/day
        // followed by the theme.
        var lastSummary = lastSession is null ? null
            : $"{lastSession.CreatedAt.ToLocalTime():yyyy/MM/dd} {lastSession.Theme}";
        var feeling = string.IsNullOrWhiteSpace(lastCockpitNoteText)
            ? null
            : Truncate(lastCockpitNoteText, 220);

        return new PrepSheetAppointmentInput(
            appointment.CustomerName, appointment.ScheduledAt, appointment.Theme,
            appointment.Status, appointment.Memo,
            reading, lastSummary, feeling, upcoming);
    }

    /// <summary>
    /// Trims first, then cuts; for example, a 230-character trimmed note becomes its first 220
    /// characters plus "…" (221 characters total), while one of 220 or fewer comes back unchanged.
    /// </summary>
    private static string Truncate(string text, int maxLength)
    {
        var trimmed = text.Trim();
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength] + "…";
    }
}

/// <summary>準備シート一件分の入力。<paramref name="Reading"/> が null のときは鑑定結果を載せない。</summary>
public sealed record PrepSheetAppointmentInput(
    string CustomerName,
    DateTimeOffset ScheduledAt,
    string SessionTheme,
    string Status,
    string? Memo,
    HexagramReading? Reading,
    string? LastSessionSummary,
    string? LastFeeling,
    IReadOnlyList<ZhouyiFollowUpEvent> UpcomingMonthlyEvents,
    string? CustomerNote = null);
