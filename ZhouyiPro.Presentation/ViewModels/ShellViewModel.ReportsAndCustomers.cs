/*
 * Builds and presents I Ching compatibility readings, PDF report previews and exports, and the
 * client list with its saved reading history, for the shell screen. A one-to-one or group
 * compatibility run stores its result in LastCompatibility. Preview and export both turn either
 * that result or LastReading into a ReportExportRequest, which differs only in target folder: the
 * temp path for previews, the chosen folder for exports. Client create and delete update the store
 * first and then the Customers and GroupMembers lists together, so both lists stay in step. Saved
 * readings are written as a JSON snapshot and read back into ReadingHistory for the selected
 * client.
 */
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Domain;
using FortuneKit.Presentation.ViewModels;
using FortuneKit.Presentation.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZhouyiPro.Application.Readings;
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Presentation.Models;
using ZhouyiPro.Presentation.Navigation;
using ZhouyiPro.Rulesets;

namespace ZhouyiPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>合算スコアに基づいた、ご相談者向けの相性総評の見出し。</summary>
    private static string BuildCompatibilityHeadline(int overall, bool isOpposite, bool isInverted)
    {
        // Thresholds are checked from the top down, so the first band the score reaches wins: 72
        // fails 80 but passes 65 and gives the second phrase, and anything under 35 falls to the
        // last one.
        var basis = overall >= 80 ? "とても良い流れが見えます。"
                  : overall >= 65 ? "良い流れが見えます。"
                  : overall >= 50 ? "落ち着いた流れです。"
                  : overall >= 35 ? "工夫が実りそうです。"
                  : "対話を大切にしたい時です。";
        // Opposite is tested before inverted, so when both flags are true only the opposite
        // sentence is used.
        var relation = isOpposite ? "本卦同士が錯卦の関係にあり、物事の捉え方が対照的になりやすい組み合わせです。"
                     : isInverted ? "本卦同士が綜卦の関係にあり、同じ状況を異なる立場から見ている組み合わせです。"
                     : "";
        // With neither flag set, relation is empty and the headline is just the prefix plus the
        // score band.
        return relation.Length == 0 ? "総合的には" + basis : "総合的には" + basis + relation;
    }

    /// <summary>注記を常設のメッセージとしてまとめる。</summary>
    private static IReadOnlyList<string> BuildCompatibilityNotes(bool isOpposite, bool isInverted)
    {
        // The disclaimer note is always first; the two relation notes are added on top, and unlike
        // the headline both appear when both flags are true.
        var notes = new List<string>
        {
            "スコアや評価は関係の優劣を断定するものではなく、周易に基づく関係性の傾向を示す参考指標です。",
        };
        if (isOpposite)
        {
            notes.Add("視点の違いを否定せず、互いの捉え方の違いを補い合う意識を持つと関係が安定しやすくなります。");
        }
        if (isInverted)
        {
            notes.Add("同じ状況でも立場によって見え方が変わることを踏まえ、相手の立場から状況を捉え直す時間を持つとよいでしょう。");
        }
        return notes;
    }

    /// <summary>現在のお相手と照合して相性鑑定タブを更新する。</summary>
    [RelayCommand]
    private void ExecuteCompatibility()
    {
        // The screen switches only on success, so a failed run leaves the user where they were,
        // with the error in the summary.
        if (ComputeOneToOneCompatibility())
        {
            SelectedScreen = AppScreen.Compatibility;
        }
    }

    public bool ComputeOneToOneCompatibility()
    {
        // A blank intake name falls back to a generic label so the result always has two names to
        // show.
        var nameA = string.IsNullOrWhiteSpace(IntakeDisplayName) ? "ご相談者" : IntakeDisplayName.Trim();
        var partner = ResolveCompatibilityPartner();
        if (partner is null)
        {
            CompatibilitySummary = "相性鑑定の相手が選択されていません。顧客を登録してください。";
            StatusMessage = "相性鑑定の相手が選択されていません。";
            return false;
        }

        try
        {
            var result = ComputeCompatibility(nameA, partner.DisplayName, IntakeThemeText);
            LastCompatibility = result;
            // Theme rows are cleared before refilling so a rerun replaces the previous partner's
            // rows instead of adding to them.
            CompatibilityThemes.Clear();
            foreach (var theme in result.Themes)
            {
                CompatibilityThemes.Add(new CompatibilityThemeRow(theme.Theme, theme.Score, theme.Grade, theme.Comment));
            }
            CompatibilitySvg = HexagramSvgBuilder.CompatibilitySvg(result);
            CompatibilitySummary =
                $"{result.NameA}（第{result.ReadingA.Primary.No}卦 {result.ReadingA.Primary.Name}）× " +
                $"{result.NameB}（第{result.ReadingB.Primary.No}卦 {result.ReadingB.Primary.Name}）／総合スコア {result.OverallScore}：" +
                result.Headline;
            StatusMessage = $"{result.NameA} × {result.NameB} の相性を計算しました。";
            return true;
        }
        catch (Exception ex)
        {
            // Any exception ends up as the summary and the status text, and false is returned, so
            // ExecuteCompatibility does not change screen.
            CompatibilitySummary = "相性鑑定でエラーが発生しました: " + ex.Message;
            StatusMessage = CompatibilitySummary;
            return false;
        }
    }

    [RelayCommand]
    private void ExitPresentationMode()
    {
        SelectedScreen = AppScreen.LiveCockpit;
    }

    /// <summary>選択されたメンバーごとの一対一相性と、グループ全体の傾向を計算します。</summary>
    [RelayCommand]
    private void ComputeGroupCompatibility()
    {
        // Only members with IsSelected checked take part, in list order, which sets which name is
        // A and which is B in each pair.
        var members = GroupMembers.Where(m => m.IsSelected).Select(m => m.Customer).ToList();
        if (members.Count < 2)
        {
            GroupSummary = "メンバーを2名以上選んでください。";
            return;
        }
        try
        {
            // The pair grid is cleared only after the count check passes, so choosing fewer than
            // two members keeps the last grid on screen.
            GroupPairs.Clear();
            var scores = new List<int>();
            for (var i = 0; i < members.Count; i++)
            {
                // Starting j at i + 1 scores each unordered pair once and never pairs a member
                // with itself: 4 members give 6 pairs.
                for (var j = i + 1; j < members.Count; j++)
                {
                    var result = ComputeCompatibility(members[i].DisplayName, members[j].DisplayName, "総合");
                    scores.Add(result.OverallScore);
                    GroupPairs.Add(new GroupPairRow(members[i].DisplayName, members[j].DisplayName, result.OverallScore, GradeOf(result.OverallScore)));
                }
            }
            // Math.Round defaults to banker's rounding, so scores of 70 and 55 average 62.5 and
            // show as 62. The empty guard cannot fire once two members are selected.
            var average = scores.Count == 0 ? 0 : (int)Math.Round(scores.Average());
            GroupSummary = $"{members.Count} 名・{GroupPairs.Count} 組の相性を計算しました（平均スコア {average}）。";
            StatusMessage = $"{members.Count} 名のグループ相性を計算しました。";
        }
        catch (Exception ex)
        {
            GroupSummary = "計算でエラーが発生しました: " + ex.Message;
        }
    }

    /// <summary>プレビューを生成する。実行時間がかかるため UI スレッドから切り離して処理する。</summary>
    [RelayCommand]
    private async Task RefreshPreviewAsync(string? kind = null)
    {
        // A second call while a render is in progress does nothing, so renders never overlap; a
        // theme change made meanwhile is redrawn when this one ends.
        if (IsPreviewBusy)
        {
            return;
        }
        // A blank kind reuses the last kind, so a theme-driven refresh redraws the same report
        // type.
        _previewKind = string.IsNullOrWhiteSpace(kind) ? _previewKind : kind;
        var request = BuildPreviewRequest(_previewKind);
        if (request is null)
        {
            PreviewStatus = "プレビューは立筮実行後に表示できます。";
            return;
        }
        IsPreviewBusy = true;
        PreviewStatus = "プレビューを生成中…";
        try
        {
            // Task.Run moves the renderer's work onto a pool thread; the pages are copied into the
            // bound collection only after the await.
            var pages = await Task.Run(() => _previewer.RenderPagesAsync(request));
            PreviewPages.Clear();
            foreach (var page in pages)
            {
                PreviewPages.Add(page);
            }
            // An unknown theme id shows the default label rather than failing.
            var themeName = DesignThemeOptions.FirstOrDefault(t => t.Id == SelectedDesignThemeId)?.DisplayName ?? "既定";
            PreviewStatus = $"全{pages.Count}ページ ／ デザイン: {themeName}（出力と同じ実ページ）";
        }
        catch (Exception ex)
        {
            PreviewStatus = "プレビュー生成でエラー: " + ex.Message;
        }
        finally
        {
            // Cleared in finally so a failed render does not leave the busy guard set for good.
            IsPreviewBusy = false;
            if (_redrawPreviewWhenDone)
            {
                _redrawPreviewWhenDone = false;
                _ = RefreshPreviewAsync(_previewKind);
            }
        }
    }

    /// <summary>親クラスのテーマ選択が切り替わった時、プレビューのデザインを追従させる。</summary>
    protected override void OnDesignThemeChanged()
    {
        // A redraw happens only when a preview has already been shown or is being made; the call
        // is not awaited. A render under way would drop it, so it redraws once more when it ends.
        if (IsPreviewBusy)
        {
            _redrawPreviewWhenDone = true;
        }
        else if (PreviewPages.Count > 0)
        {
            _ = RefreshPreviewAsync(_previewKind);
        }
    }

    /// <summary>
    /// Matching is case-insensitive after ToLowerInvariant; null or any unknown string maps to
    /// Standard, so "FULL" selects the complete report and "xyz" gives the default kind.
    /// </summary>
    private static ReportExportKind MapKind(string? kind) => (kind ?? "").ToLowerInvariant() switch
    {
        "summary" => ReportExportKind.Summary,
        "detail" or "hexagram-detail" => ReportExportKind.HexagramDetail,
        "compatibility" or "相性" => ReportExportKind.Compatibility,
        "premium" or "complete" or "完全" or "full" => ReportExportKind.Complete,
        _ => ReportExportKind.Standard,
    };

    /// <summary>完全版鑑定書の本文を生成する。</summary>
    private string BuildCompleteReportText(HexagramReading reading) => _completeReportTextGenerator.Generate(reading, reading.Subject.Theme);

    /// <summary>最後に計算した相性鑑定から、書き出し／プレビュー用の本文と一覧を組み立てる。</summary>
    private (string TitleSubject, string Text, IReadOnlyList<ReadingLineDto> Lines)? BuildCompatibilityExportContent()
    {
        // Returns null until a compatibility run has succeeded, which both preview and export
        // treat as "nothing to show yet".
        var result = LastCompatibility;
        if (result is null)
        {
            return null;
        }
        var subject = $"{result.NameA}＆{result.NameB}";
        var text = _compatibilityTextGenerator.Generate(result);
        var lines = BuildCompatibilityReportLines(result);
        return (subject, text, lines);
    }

    private static IReadOnlyList<ReadingLineDto> BuildCompatibilityReportLines(ZhouyiCompatibilityResult result)
    {
        // Rows are grouped by their first value; the fixed summary and relation rows come first,
        // then one scored row per theme in result order.
        var lines = new List<ReadingLineDto>
        {
            new("概要", "お相手A", $"{result.NameA}（第{result.ReadingA.Primary.No}卦 {result.ReadingA.Primary.Name}）", ""),
            new("概要", "お相手B", $"{result.NameB}（第{result.ReadingB.Primary.No}卦 {result.ReadingB.Primary.Name}）", ""),
            new("概要", "総合スコア", $"{result.OverallScore} 点", ""),
            new("概要", "総評", result.Headline, ""),
            new("関係", "五行の関係", result.ElementRelation, ""),
        };
        foreach (var theme in result.Themes)
        {
            lines.Add(new("観点別スコア", theme.Theme, $"{theme.Score}点（{theme.Grade}）", theme.Comment));
        }
        return lines;
    }

    /// <summary>鑑定書PDFへ渡す一覧表（卦・爻位・運勢）を組み立てる。</summary>
    public IReadOnlyList<ReadingLineDto> BuildReportLines(HexagramReading reading)
    {
        // Changing positions are joined with a Japanese comma and labelled through
        // DictionaryViewModel.PositionLabelOf, while the row value holds only their count, for
        // example "2本".
        var lines = new List<ReadingLineDto>
        {
            new("概要", "氏名", reading.Subject.DisplayName, ""),
            new("概要", "ご相談内容", string.IsNullOrWhiteSpace(reading.Subject.Question) ? "（未入力）" : reading.Subject.Question, ""),
            new("概要", "テーマ", reading.Subject.Theme, ""),
            new("概要", "立筮法", ZhouyiCodes.Label(reading.Cast.Method), ""),
            new("概要", "変爻解釈規則", ZhouyiCodes.Label(reading.InterpretationRuleSet), ""),
            new("概要", "変爻", $"{reading.ChangingLinePositions.Count}本", string.Join("、", reading.ChangingLinePositions.Select(DictionaryViewModel.PositionLabelOf))),
        };
        // These rows come from the five-hexagram and line-text collections already bound to the
        // screen, not from the reading argument, so they follow whatever those collections hold at
        // call time.
        foreach (var summary in FiveHexagrams)
        {
            lines.Add(new("五卦一望", summary.Role, $"第{summary.No}卦 {summary.Name}（{summary.Reading}）", summary.Keyword));
        }
        foreach (var lineText in PrimaryLineTexts)
        {
            // Focus lines get a suffix on their label so the report marks them without a separate
            // column.
            lines.Add(new("爻辞", lineText.PositionLabel + (lineText.IsFocus ? "（焦点）" : ""), lineText.Yomikudashi, lineText.Commentary));
        }
        return lines;
    }

    [RelayCommand]
    private async Task ExportPdfReportAsync(string? kind = null)
    {
        // pair stays null for every kind except compatibility, and the request below picks its
        // branch from that alone.
        var exportKind = MapKind(kind);
        // 相性鑑定は専用タブで計算した結果を書き出す。
        (string TitleSubject, string Text, IReadOnlyList<ReadingLineDto> Lines)? pair = null;
        if (exportKind == ReportExportKind.Compatibility)
        {
            pair = BuildCompatibilityExportContent();
            if (pair is null)
            {
                PdfStatusMessage = "相性鑑定書は「相性鑑定」画面で相性を計算してから作成できます。";
                return;
            }
        }
        else if (LastReading is null || string.IsNullOrWhiteSpace(PreviewText))
        {
            PdfStatusMessage = "PDFは立筮実行後に作成できます。";
            return;
        }
        var saveFolder = PdfSaveFolderDisplay;
        if (AskPdfLocationEachTime)
        {
            var picked = SaveLocationPicker.PickFolder("PDF鑑定書の保存先を選択", saveFolder);
            // Cancelling the folder picker ends the export before any folder setting is changed.
            if (picked is null)
            {
                PdfStatusMessage = "PDF作成をキャンセルしました（保存先が選択されていません）。";
                return;
            }
            saveFolder = picked;
        }
        // The folder is stored both on the view model and in AppState before the export runs, so
        // it is kept even if the export then fails.
        PdfSaveFolder = saveFolder;
        AppState.SetLastPdfFolder(saveFolder);
        try
        {
            // The picture array is positional: compatibility puts its SVG in the third slot, while
            // readings fill slots one, two and four and leave the third empty.
            var request = pair is { } compat
                ? new ReportExportRequest(
                    compat.TitleSubject,
                    "相性鑑定",
                    CompatibilityRuleSetLabel,
                    compat.Text,
                    compat.Lines,
                    saveFolder,
                    ReportExportKind.Compatibility,
                    CurrentProfile(),
                    new[] { "", "", CompatibilitySvg },
                    IsTrial,
                    DesignThemeId: SelectedDesignThemeId)
                : new ReportExportRequest(
                LastReading!.Subject.DisplayName,
                IntakeThemeText,
                CurrentRuleset.DisplayName,
                exportKind == ReportExportKind.Complete ? BuildCompleteReportText(LastReading) : (ReadingEditorText ?? PreviewText ?? ""),
                BuildReportLines(LastReading),
                saveFolder,
                exportKind,
                CurrentProfile(),
                new[] { HexagramBoardSvg, LinePositionSvg, "", FiveHexagramMapSvg },
                IsTrial,
                DesignThemeId: SelectedDesignThemeId);
            var result = await _exportPdf.ExecuteAsync(request);
            PdfStatusMessage = result.Message + "\n" + result.OutputPath;
            StatusMessage = result.Message;
        }
        catch (Exception ex)
        {
            PdfStatusMessage = "PDF作成でエラーが発生しました: " + ex.Message;
        }
    }

    /// <summary>
    /// Mirrors the export request exactly except that output goes to the system temp folder, so the
    /// preview shows the same pages the export will write.
    /// </summary>
    private ReportExportRequest? BuildPreviewRequest(string? kind)
    {
        var exportKind = MapKind(kind);
        if (exportKind == ReportExportKind.Compatibility)
        {
            var pair = BuildCompatibilityExportContent();
            if (pair is null)
            {
                return null;
            }
            return new ReportExportRequest(
                pair.Value.TitleSubject,
                "相性鑑定",
                CompatibilityRuleSetLabel,
                pair.Value.Text,
                pair.Value.Lines,
                Path.GetTempPath(),
                exportKind,
                CurrentProfile(),
                new[] { "", "", CompatibilitySvg },
                IsTrial,
                DesignThemeId: SelectedDesignThemeId);
        }
        if (LastReading is null || string.IsNullOrWhiteSpace(PreviewText))
        {
            return null;
        }
        return new ReportExportRequest(
            LastReading.Subject.DisplayName,
            IntakeThemeText,
            CurrentRuleset.DisplayName,
            exportKind == ReportExportKind.Complete ? BuildCompleteReportText(LastReading) : (ReadingEditorText ?? PreviewText ?? ""),
            BuildReportLines(LastReading),
            Path.GetTempPath(),
            exportKind,
            CurrentProfile(),
            new[] { HexagramBoardSvg, LinePositionSvg, "", FiveHexagramMapSvg },
            IsTrial,
            DesignThemeId: SelectedDesignThemeId);
    }

    [RelayCommand]
    private async Task PolishReadingTextAsync()
    {
        // Editor text wins over preview text, and the polished result always goes into the editor,
        // so the preview text itself is never overwritten.
        var text = ReadingEditorText ?? PreviewText;
        if (string.IsNullOrWhiteSpace(text))
        {
            StatusMessage = "仕上げ対象の鑑定文がありません。";
            return;
        }
        var polished = await _polishText.ExecuteAsync(text);
        ReadingEditorText = polished.Text;
        // The status line shows the Mode the polish service returns instead of a fixed message.
        StatusMessage = polished.Mode;
    }

    private void LoadCustomers()
    {
        try
        {
            // The store is initialised before searching; the empty query with limit 100 loads at
            // most 100 clients in the order the search returns.
            _initializeCustomerStore.ExecuteAsync().GetAwaiter().GetResult();
            var rows = _searchCustomers.ExecuteAsync(new CustomerSearchQuery("", 100))
                .GetAwaiter().GetResult();
            Customers.Clear();
            GroupMembers.Clear();
            foreach (var row in rows)
            {
                // A client with no saved reading shows a fixed placeholder instead of an empty
                // theme column.
                var item = new CustomerListItem(
                    row.CustomerId,
                    row.DisplayName,
                    row.Kana,
                    row.BirthDate,
                    row.BirthTime,
                    GenderLabel(row.Gender),
                    string.IsNullOrEmpty(row.LastReadingTheme) ? "未実行" : row.LastReadingTheme);
                // Each client goes into both lists so the group picker always offers the same
                // clients as the main list.
                Customers.Add(item);
                GroupMembers.Add(new SelectableMember(item));
            }
        }
        catch (Exception ex)
        {
            // データベース未初期化時は顧客一覧を空のままにし、その旨を表示する
            StatusMessage = "顧客一覧の読み込みに失敗しました: " + ex.Message;
        }
    }

    private static string GenderLabel(Gender gender) => gender switch
    {
        Gender.Male => "男",
        Gender.Female => "女",
        _ => "不明",
    };

    /// <summary>
    /// Input is trimmed and matched against short and long Japanese forms; anything else, including
    /// blank, becomes Unknown.
    /// </summary>
    private static Gender ParseGender(string text) => text.Trim() switch
    {
        "男" or "男性" => Gender.Male,
        "女" or "女性" => Gender.Female,
        _ => Gender.Unknown,
    };

    private static bool TryParseBirth(string text, out DateOnly value)
    {
        // DateOnly.TryParse uses the current culture, so what input is accepted depends on the
        // user's regional settings.
        if (DateOnly.TryParse(text, out value))
        {
            return true;
        }
        // On failure the out value is set to a fixed default date, and CreateCustomer uses the
        // same date.
        value = new DateOnly(2000, 1, 1);
        return false;
    }

    public bool CanDeleteSelectedCustomer => SelectedCustomer is not null;

    [RelayCommand]
    private void CreateCustomer()
    {
        // The trial check comes first, so nothing is added to either list in trial mode.
        if (IsTrial)
        {
            StatusMessage = "体験版では顧客登録はご利用いただけません。ライセンス認証で顧客管理が使えるようになります。";
            return;
        }
        var displayName = string.IsNullOrWhiteSpace(IntakeDisplayName) ? "ご相談者" : IntakeDisplayName.Trim();
        var gender = ParseGender(IntakeGenderText);
        var birthDate = TryParseBirth(IntakeBirthDateText, out var parsedBirth) ? parsedBirth : new DateOnly(2000, 1, 1);
        // The temporary ID is built from the clock time to the millisecond: 14:03:07.250 gives
        // "C-140307250".
        var item = new CustomerListItem(
            $"C-{DateTime.Now:HHmmssfff}",
            displayName,
            "",
            birthDate,
            null,
            GenderLabel(gender),
            "未実行");
        var saveFailed = false;
        try
        {
            // UI表示用の仮IDは実IDへ差し替える。
            var detail = _createCustomer.ExecuteAsync(new CreateCustomerRequest(
                displayName, "", birthDate, null, gender, "", "")).GetAwaiter().GetResult();
            // On success the record's ID is replaced with the store's ID; if the call throws, the
            // time-based ID stays.
            item = item with { CustomerId = detail.CustomerId };
        }
        catch (Exception ex)
        {
            // saveFailed turns true only when the create call throws; it then holds back the success
            // message so the failure message stays on screen.
            saveFailed = true;
            StatusMessage = "DB保存に失敗したため一覧のみへ追加しました: " + ex.Message;
        }
        // Insertion at index 0 in both lists keeps the main list and the group picker in the same
        // order.
        Customers.Insert(0, item); // 最新登録を先頭に
        GroupMembers.Insert(0, new SelectableMember(item));
        SelectedCustomer = item;
        if (!saveFailed)
        {
            StatusMessage = $"顧客「{item.DisplayName}」を登録しました。";
        }
    }

    /// <summary>選択中の顧客を削除する。関連する鑑定履歴も含めて消えるため、必ず確認を挟む。</summary>
    [RelayCommand(CanExecute = nameof(CanDeleteSelectedCustomer))]
    private void DeleteSelectedCustomer()
    {
        var target = SelectedCustomer;
        if (target is null)
        {
            return;
        }
        // Nothing is deleted unless the user confirms the dialog.
        if (!_confirmationDialog.Confirm(
            title: "顧客の削除",
            message: $"顧客「{target.DisplayName}」を削除します。\nこの顧客の鑑定履歴もすべて削除され、元に戻せません。\n\n削除してよろしいですか？"))
        {
            return;
        }
        try
        {
            // The store delete runs before any list change, so a failure returns with both lists
            // and the selection unchanged.
            _deleteCustomer.ExecuteAsync(target.CustomerId).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            StatusMessage = "顧客の削除に失敗しました: " + ex.Message;
            return;
        }
        Customers.Remove(target);
        // The group entry is found by CustomerId because it wraps the item rather than being the
        // item.
        var member = GroupMembers.FirstOrDefault(m => m.Customer.CustomerId == target.CustomerId);
        if (member is not null)
        {
            GroupMembers.Remove(member);
        }
        // Selection moves to the first remaining client, or to null when the list is empty.
        SelectedCustomer = Customers.FirstOrDefault();
        StatusMessage = $"顧客「{target.DisplayName}」を削除しました。";
    }

    private void SaveReadingSession(HexagramReading reading, CastResult cast, string readingText)
    {
        // Readings are only saved against a selected client; with none selected nothing is written
        // and the history is not refreshed.
        if (SelectedCustomer is null)
        {
            return;
        }
        // The method is stored as its enum name so RefreshReadingHistory can parse it back.
        var snapshot = new ReadingSnapshotDto(
            Method: cast.Method.ToString(),
            Seed: cast.Seed,
            ManualLines: cast.Method == CastMethod.Manual && cast.Seed is null
                ? cast.Lines.Select(l => (int)l).ToArray()
                : null,
            RyakuzeiHexagramNo: null,
            RyakuzeiChangingLine: null,
            Question: reading.Subject.Question,
            Theme: reading.Subject.Theme,
            DisplayName: reading.Subject.DisplayName,
            PrimaryNo: reading.Primary.No,
            PrimaryName: reading.Primary.Name);
        // The snapshot is stored as a JSON string alongside the plain reading text, then the
        // history is reloaded so the new session shows at once.
        _createReadingSession.ExecuteAsync(new CreateReadingSessionRequest(
            SelectedCustomer.CustomerId,
            SelectedRulesetId,
            reading.Subject.Theme,
            reading.Subject.DisplayName,
            "",
            "",
            readingText,
            System.Text.Json.JsonSerializer.Serialize(snapshot))).GetAwaiter().GetResult();
        RefreshReadingHistory();
    }

    private void RefreshReadingHistory()
    {
        // The list is cleared before the selection check, so clearing the selection also empties
        // the history.
        ReadingHistory.Clear();
        if (SelectedCustomer is null)
        {
            return;
        }
        try
        {
            // At most 50 sessions are loaded for the selected client.
            var rows = _listReadingSessions.ExecuteAsync(SelectedCustomer.CustomerId, 50).GetAwaiter().GetResult();
            foreach (var row in rows)
            {
                var method = "";
                var summary = "";
                try
                {
                    var snapshot = System.Text.Json.JsonSerializer.Deserialize<ReadingSnapshotDto>(row.ChartSnapshotJson);
                    if (snapshot is not null)
                    {
                        // A known method name is shown with its display label; an unrecognised
                        // name is shown as stored.
                        method = Enum.TryParse<CastMethod>(snapshot.Method, out var parsedMethod) ? ZhouyiCodes.Label(parsedMethod) : snapshot.Method ?? "";
                        summary = $"第{snapshot.PrimaryNo}卦 {snapshot.PrimaryName}";
                    }
                }
                catch
                {
                    // 立筮法・要約が取れなくても、履歴の一行は表示する。
                }
                // Times are converted to local time before formatting, and the raw JSON and
                // reading text travel with each row.
                ReadingHistory.Add(new ReadingSessionRow(
                    row.CreatedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm"),
                    row.Theme,
                    method,
                    summary,
                    row.ChartSnapshotJson,
                    row.ReadingText));
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "鑑定履歴の読み込みに失敗しました: " + ex.Message;
        }
    }
}
