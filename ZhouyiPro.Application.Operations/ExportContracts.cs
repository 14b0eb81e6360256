/*
 * The ports of the remaining exports, with their requests and results: the lecturer kit, the
 * follow-up center and the preparation sheet (PDFs the Pdf part writes), the reading as a text or
 * RTF file, and the appointments as an iCalendar (.ics) file. A failed export returns an empty
 * OutputPath and says why in Message.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using ZhouyiPro.Application.Learning;

namespace ZhouyiPro.Application.Operations;

/// <summary>講師キット PDF の入力。IsMasked の手順は空欄で出す。</summary>
public sealed record LecturerKitPdfRequest(
    string Title,
    string CustomerName,
    LecturerKitLevel Level,
    IReadOnlyList<LecturerKitStep> Steps,
    IReadOnlyList<LecturerKitFaqDto> Faqs,
    IReadOnlyList<LecturerKitQuizItem> Quiz,
    string OutputDirectory,
    PractitionerProfile? Profile = null);

public interface ILecturerKitPdfExporter
{
    LecturerKitPdfResult Export(LecturerKitPdfRequest request);
}

/// <summary>フォローのお便り1通分（顧客・今月の月運・節目・挨拶と結び）。</summary>
public sealed record FollowUpLetterInput(
    string CustomerId,
    string CustomerName,
    string MonthlyOverview,
    IReadOnlyList<ZhouyiFollowUpEvent> Events,
    string Greeting,
    string Closing);

/// <summary>フォローセンター PDF の入力（集計の頁と、顧客ごとのお便り）。</summary>
public sealed record FollowUpCenterPdfRequest(
    DateOnly From,
    DateOnly Until,
    int Months,
    int CustomerCount,
    IReadOnlyList<FollowUpLetterInput> Letters,
    IReadOnlyList<string> SkippedCustomerNames,
    string Disclaimer,
    string OutputDirectory,
    PractitionerProfile? Profile = null);

public sealed record FollowUpCenterPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);

public interface IFollowUpCenterPdfExporter
{
    FollowUpCenterPdfResult Export(FollowUpCenterPdfRequest request);
}

/// <summary>鑑定準備シート PDF の入力（対象日の予約ごとに1枚）。</summary>
public sealed record PrepSheetPdfRequest(
    DateOnly TargetDate,
    IReadOnlyList<PrepSheetAppointmentInput> Appointments,
    string OutputDirectory,
    PractitionerProfile? Profile = null);

public sealed record PrepSheetPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);

public interface IPrepSheetPdfExporter
{
    PrepSheetPdfResult Export(PrepSheetPdfRequest request);
}

/// <summary>鑑定文の書き出し形式。</summary>
public enum TextReportFormat
{
    /// <summary>UTF-8 のテキスト（.txt）。</summary>
    PlainText,

    /// <summary>ワープロで開ける RTF（.rtf）。</summary>
    Rtf,
}

/// <summary>鑑定文のテキスト／RTF 書き出しの入力。</summary>
public sealed record TextReportExportRequest(
    string CustomerName,
    string Theme,
    string RuleSetName,
    string Text,
    IReadOnlyList<ReadingLineDto> Lines,
    string OutputDirectory,
    TextReportFormat Format,
    PractitionerProfile? Profile = null);

public sealed record TextReportExportResult(string OutputPath, long BytesWritten, string Message);

public interface ITextReportExporter
{
    TextReportExportResult Export(TextReportExportRequest request);
}

/// <summary>予約のカレンダー書き出しの入力。From から Days 日のうちに始まる予約だけを書き出す。</summary>
public sealed record IcsExportRequest(
    IReadOnlyList<AppointmentDto> Appointments,
    DateOnly From,
    int Days,
    string OutputDirectory);

public sealed record IcsExportResult(string OutputPath, int EventCount, string Message);

public interface IIcsExporter
{
    IcsExportResult Export(IcsExportRequest request);
}
