/*
 * The ports of the operations layer: the settings stores whose JSON implementations live beside
 * this file, and the PDF exporters that the Pdf part implements, with the annual planner
 * (開運手帳) request that only this contract names.
 */
using FortuneKit.Application.Operations;
using ZhouyiPro.Application.Readings;
using ZhouyiPro.Core.Domain;

namespace ZhouyiPro.Application.Operations;

/// <summary>鑑定書の章構成の保存先。保存が無ければ null。</summary>
public interface IReportLayoutStore
{
    ReportLayoutSettings? Load();

    void Save(ReportLayoutSettings settings);
}

/// <summary>メール鑑定の文面テンプレートの保存先。常に値を返す。</summary>
public interface IMailTemplateStore
{
    MailTemplateSet Load();

    void Save(MailTemplateSet templates);
}

/// <summary>開運手帳 PDF の入力（年運・12か月の月運と季節の暦）。</summary>
public sealed record KaiunTechoPdfRequest(
    string CustomerName,
    int Year,
    HexagramReading AnnualReading,
    MonthlyHexagram AnnualSeasonalContext,
    IReadOnlyList<MonthlyFortunePoint> MonthlyReadings,
    IReadOnlyList<MonthlyHexagram> MonthlySeasonalContexts,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public interface IKaiunTechoPdfExporter
{
    KaiunTechoPdfResult Export(KaiunTechoPdfRequest request);
}

public interface IDiffReportPdfExporter
{
    DiffReportPdfResult Export(DiffReportPdfRequest request);
}

public interface IRulesetComparisonPdfExporter
{
    RulesetComparisonPdfResult Export(RulesetComparisonPdfRequest request);
}

public interface IFamilyMatrixPdfExporter
{
    FamilyMatrixPdfResult Export(FamilyMatrixPdfRequest request);
}

public interface IMonthlyDeepReportPdfExporter
{
    MonthlyDeepReportPdfResult Export(MonthlyDeepReportPdfRequest request);
}

public interface IMailReadingPdfExporter
{
    MailReadingPdfResult Export(MailReadingPdfRequest request);
}
