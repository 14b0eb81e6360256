/*
 * The mail reading pack: for the last reading it builds an e-mail draft of a chosen category near a
 * target length (clamped to 200-6000 characters), keeps the greeting, closing and disclaimer
 * templates editable and saved, and exports the draft with those templates, their {customerName}
 * and {category} filled in, to a PDF in the output folder.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using ZhouyiPro.Application.Operations;
using ZhouyiPro.Application.Readings;
using ZhouyiPro.Core.Domain;

namespace ZhouyiPro.Presentation.ViewModels;

/// <summary>メール鑑定パック（文字数指定の下書き・文面テンプレート・PDF）。</summary>
public sealed partial class MailReadingPackViewModel : ObservableObject
{
    private readonly IZhouyiReadingTextGenerator _textGenerator;
    private readonly IMailTemplateStore _templateStore;
    private readonly IMailReadingPdfExporter _exporter;
    private readonly IPractitionerProfileStore _profileStore;
    /// <summary>
    /// Stays null until SetChart supplies a reading; BuildDraft and ExportPdf both check it before
    /// doing anything else.
    /// </summary>
    private HexagramReading? _reading;

    public MailReadingPackViewModel(IZhouyiReadingTextGenerator textGenerator, IMailTemplateStore templateStore, IMailReadingPdfExporter exporter, IPractitionerProfileStore profileStore)
    {
        _textGenerator = textGenerator;
        _templateStore = templateStore;
        _exporter = exporter;
        _profileStore = profileStore;
        // The templates are read once, here, and assigned to the backing fields directly, so
        // construction raises no change notifications. Edits stay in memory until SaveTemplates
        // writes them back.
        var templates = templateStore.Load();
        _greeting = templates.Greeting;
        _closing = templates.Closing;
        _disclaimer = templates.Disclaimer;
    }

    public IReadOnlyList<MailDraftBuilder.CategoryOption> Categories => MailDraftBuilder.Categories;

    /// <summary>
    /// Indexing with [0] needs Categories to have at least one entry, or the instance cannot be
    /// created.
    /// </summary>
    [ObservableProperty] private MailDraftBuilder.CategoryOption _selectedCategory = MailDraftBuilder.Categories[0];
    [ObservableProperty] private int _targetChars = 1600;
    [ObservableProperty] private string _draftText = "";
    [ObservableProperty] private string _draftSummary = "";
    [ObservableProperty] private string _greeting;
    [ObservableProperty] private string _closing;
    [ObservableProperty] private string _disclaimer;
    [ObservableProperty] private string _outputFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ZhouyiPro", "Mail");
    [ObservableProperty] private string _statusMessage = "立筮を実行すると、メール鑑定の下書きを作れます。";

    /// <summary>対象の鑑定を差し替え、下書きを作り直す（顧客の別はこの画面では使わない）。</summary>
    public void SetChart(HexagramReading? reading, string? customerId)
    {
        // The customer id is ignored, so only the reading decides the draft.
        _reading = reading;
        BuildDraft();
    }

    [RelayCommand]
    private void BuildDraft()
    {
        if (_reading is null)
        {
            // With no reading, both outputs are cleared and StatusMessage keeps its previous text.
            DraftText = DraftSummary = "";
            return;
        }
        // The clamp is written back to the bound property, so the view shows the value actually
        // used: 100 becomes 200 and 9000 becomes 6000.
        TargetChars = Math.Clamp(TargetChars, 200, 6000);
        // The generator gets the category label, and the draft builder gets the category id
        // together with the clamped target.
        var draft = MailDraftBuilder.Build(_textGenerator.Generate(_reading, SelectedCategory.Label), SelectedCategory.Id, TargetChars);
        DraftText = draft.Text;
        // Headings are joined with "・", so two headings show as "A・B" after a count of 2.
        DraftSummary = $"{draft.CharCount}字（目安 {draft.LowerBound}〜{draft.UpperBound}字）／見出し {draft.UsedHeadings.Count} 件: {string.Join("・", draft.UsedHeadings)}";
        StatusMessage = "下書きを作りました。";
    }

    [RelayCommand]
    private void SaveTemplates()
    {
        // The raw templates are saved, placeholders included; they are filled only at export time.
        _templateStore.Save(new MailTemplateSet(Greeting, Closing, Disclaimer));
        StatusMessage = "挨拶・結び・免責の文面を保存しました。";
    }

    [RelayCommand]
    private void ExportPdf()
    {
        // A draft that is empty or only whitespace also blocks the export.
        if (_reading is null || string.IsNullOrWhiteSpace(DraftText))
        {
            StatusMessage = "先に下書きを作ってください。";
            return;
        }
        var name = _reading.Subject.DisplayName;
        var category = SelectedCategory.Label;
        // A null template becomes empty, and every occurrence of each placeholder is replaced with
        // the display name or category label.
        string Fill(string s) => (s ?? "").Replace("{customerName}", name).Replace("{category}", category);
        // The exporter reports a failure in its message (with an empty path) instead of throwing.
        var result = _exporter.Export(new MailReadingPdfRequest(name, category, TargetChars, DraftText,
            Fill(Greeting), Fill(Closing), Fill(Disclaimer), OutputFolder, _profileStore.Load()));
        // The message and the output path go on separate lines; after a failure the second line is
        // empty.
        StatusMessage = result.Message + "\n" + result.OutputPath;
    }
}
