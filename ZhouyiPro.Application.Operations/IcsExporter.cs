/*
 * Writes the appointments that start inside [From, From + Days) (local dates) as one iCalendar
 * file (RFC 5545): CRLF line ends, UTF-8, TEXT values escaped (backslash, semicolon, comma,
 * newline) and lines folded at 75 octets without splitting a character. Each appointment becomes
 * one VEVENT with its id as UID, times in UTC and a length of one hour (appointments carry no
 * length).
 */
using System.Text;
using FortuneKit.Application.Practice;

namespace ZhouyiPro.Application.Operations;

/// <summary>予約台帳の予約を .ics（iCalendar）へ書き出す。</summary>
public sealed class IcsExporter : IIcsExporter
{
    private static readonly TimeSpan AppointmentLength = TimeSpan.FromHours(1);

    public IcsExportResult Export(IcsExportRequest request)
    {
        try
        {
            var until = request.From.AddDays(request.Days);
            var events = request.Appointments
                .Where(a => DateOnly.FromDateTime(a.ScheduledAt.LocalDateTime) is var day && day >= request.From && day < until)
                .OrderBy(a => a.ScheduledAt)
                .ToList();

            var stamp = Utc(DateTimeOffset.UtcNow);
            var ics = new StringBuilder();
            void Line(string contentLine) => ics.Append(Fold(contentLine)).Append("\r\n");
            Line("BEGIN:VCALENDAR");
            Line("VERSION:2.0");
            Line("PRODID:-//ZhouyiPro//Appointments//JA");
            Line("CALSCALE:GREGORIAN");
            foreach (var a in events)
            {
                Line("BEGIN:VEVENT");
                Line($"UID:{Escape(a.AppointmentId)}@zhouyipro");
                Line($"DTSTAMP:{stamp}");
                Line($"DTSTART:{Utc(a.ScheduledAt)}");
                Line($"DTEND:{Utc(a.ScheduledAt + AppointmentLength)}");
                Line($"SUMMARY:{Escape($"{a.CustomerName}様 – {a.Theme}")}");
                Line($"DESCRIPTION:{Escape($"状態：{a.Status}" + (string.IsNullOrWhiteSpace(a.Memo) ? "" : $"\n{a.Memo}"))}");
                Line("END:VEVENT");
            }

            Line("END:VCALENDAR");

            Directory.CreateDirectory(request.OutputDirectory);
            var path = Path.Combine(request.OutputDirectory, $"予約カレンダー_{request.From:yyyyMMdd}_{request.Days}日.ics");
            File.WriteAllText(path, ics.ToString(), new UTF8Encoding(false));
            return new IcsExportResult(path, events.Count, $"{request.From:yyyy/MM/dd}から{request.Days}日分の予約{events.Count}件を書き出しました。");
        }
        catch (Exception ex)
        {
            return new IcsExportResult("", 0, $"カレンダーを書き出せませんでした：{ex.Message}");
        }
    }

    private static string Utc(DateTimeOffset time) => time.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'");

    private static string Escape(string text) => text
        .Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
        .Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\\n");

    /// <summary>Breaks a content line into lines of at most 75 octets, each continuation starting with a space.</summary>
    private static string Fold(string line)
    {
        var folded = new StringBuilder();
        var octets = 0;
        for (var i = 0; i < line.Length; i++)
        {
            var size = char.IsHighSurrogate(line[i]) ? 4 : Encoding.UTF8.GetByteCount(line.AsSpan(i, 1));
            if (octets + size > 75)
            {
                folded.Append("\r\n ");
                octets = 1;
            }

            folded.Append(line[i]);
            if (char.IsHighSurrogate(line[i]) && i + 1 < line.Length)
            {
                folded.Append(line[++i]);
            }

            octets += size;
        }

        return folded.ToString();
    }
}
