/*
 * Drives the main window's commands: replaying a stored reading, flagging client birthdays,
 * booking appointments, refreshing revenue figures, looking up hexagrams and writing the last
 * reading to a JSON file. Practice data comes from use-case objects whose async calls are awaited
 * synchronously, so each command finishes before it returns. Most results land in bound properties
 * such as StatusMessage rather than return values. LastReading feeds the export, the assistant
 * prompt and the social-post summary. Client names are left out of the assistant and post texts
 * and are listed as forbidden terms for posts.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Practice;
using FortuneKit.Presentation.ViewModels;
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Presentation.Models;
using ZhouyiPro.Presentation.Navigation;
using ZhouyiPro.Rulesets;

namespace ZhouyiPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    [RelayCommand]
    private void ReproduceReadingSession(ReadingSessionRow row)
    {
        // A row without a stored snapshot cannot be replayed, so it stops here with a status
        // message instead of trying to deserialize.
        if (row is null || string.IsNullOrWhiteSpace(row.ChartSnapshotJson))
        {
            StatusMessage = "この鑑定履歴には再現できるデータがありません。";
            return;
        }

        try
        {
            var snap = JsonSerializer.Deserialize<ReadingSnapshotDto>(row.ChartSnapshotJson);
            // An unknown method name in the snapshot is treated like a missing snapshot, because
            // CastRequest needs a valid CastMethod.
            if (snap is null || !Enum.TryParse<CastMethod>(snap.Method, out var method))
            {
                StatusMessage = "鑑定履歴の形式を解釈できませんでした。";
                return;
            }

            // Stored lines are used only when there are exactly six, one per line of the hexagram;
            // any other length falls back to casting again from the stored seed.
            var request = snap.ManualLines is { Length: 6 }
                ? new CastRequest(method, snap.Question ?? "", snap.Theme ?? "",
                    ManualLines: snap.ManualLines.Select(v => (LineValue)v).ToArray())
                : new CastRequest(method, snap.Question ?? "", snap.Theme ?? "", snap.Seed);
            var result = _engine.Cast(request);

            // The intake fields are filled first so the input screen matches the replayed reading
            // before the result is applied and the chart screen is shown.
            IntakeDisplayName = snap.DisplayName ?? "";
            IntakeQuestion = snap.Question ?? "";
            IntakeThemeText = snap.Theme ?? "";
            ApplyCastResult(result, snap.DisplayName ?? "", snap.Question ?? "", snap.Theme ?? "", false);
            StatusMessage = "過去の鑑定を再現しました。";
            SelectedScreen = AppScreen.Chart;
        }
        catch (Exception ex)
        {
            StatusMessage = $"鑑定履歴の再現でエラーが発生しました: {ex.Message}";
        }
    }
    [RelayCommand]
    private void RefreshCustomerAlerts()
    {
        BirthdayAlerts.Clear();
        // For each client the birthday is placed in the current year and moved to next year if it
        // has passed. The day is clamped to the month's length, so a 29 February birthday becomes
        // 28 February in a non-leap year.
        var today = DateOnly.FromDateTime(DateTime.Today);
        foreach (var c in Customers)
        {
            var next = new DateOnly(today.Year, c.BirthDate.Month, Math.Min(c.BirthDate.Day, DateTime.DaysInMonth(today.Year, c.BirthDate.Month)));
            if (next < today)
                next = new DateOnly(today.Year + 1, c.BirthDate.Month, Math.Min(c.BirthDate.Day, DateTime.DaysInMonth(today.Year + 1, c.BirthDate.Month)));
            // Example: today is 20 December and the birthday is 5 January; this year's date has
            // passed, so next is 5 January of next year and days is 16, which falls within the
            // 30-day window.
            var days = next.DayNumber - today.DayNumber;
            if (days is >= 0 and <= 30)
                BirthdayAlerts.Add(new CustomerAlert(c.DisplayName, $"{next:M/d}（あと{days}日）", "誕生日"));
        }
        AlertSummary = $"今後30日の誕生日 {BirthdayAlerts.Count} 件";
    }

    [RelayCommand]
    private void AddAppointment()
    {
        // The date text must parse before anything else runs; a bad date aborts without touching
        // the list.
        if (!DateTime.TryParse(NewAppointmentDate, out var when))
        {
            StatusMessage = "予約日時は yyyy/MM/dd HH:mm 形式で入力してください。";
            return;
        }

        // A fee that does not parse leaves fee at 0 instead of rejecting the booking.
        _ = int.TryParse(NewAppointmentFee, out var fee);
        // The title is the trimmed typed name, then the selected client's name, then the fixed
        // default text.
        var title = !string.IsNullOrWhiteSpace(NewAppointmentName)
            ? NewAppointmentName.Trim()
            : SelectedCustomer?.DisplayName ?? "新規予約";

        try
        {
            // The parsed DateTime has no offset of its own, so the DateTimeOffset constructor
            // gives it the local machine's offset.
            var dto = _createAppointment
                .ExecuteAsync(new CreateAppointmentRequest(
                    title,
                    new DateTimeOffset(when),
                    fee,
                    NewAppointmentTheme.Trim(),
                    "予約",
                    ""))
                .GetAwaiter().GetResult();

            // The new appointment goes to the top of the list, and revenue is recomputed because
            // the counts include it.
            Appointments.Insert(0, dto);
            RefreshRevenue();
            NewAppointmentName = "";
            StatusMessage = $"予約「{title}（{when:yyyy/MM/dd HH:mm}）」を登録しました。";
        }
        catch (Exception ex)
        {
            StatusMessage = "予約の登録に失敗しました: " + ex.Message;
        }
    }

    private void LoadPractice()
    {
        try
        {
            // The practice store is initialised before the appointment list is read; the list
            // holds at most 50 entries and is rebuilt from scratch each time.
            _initializePractice.ExecuteAsync().GetAwaiter().GetResult();

            Appointments.Clear();
            foreach (var a in _listAppointments.ExecuteAsync(50).GetAwaiter().GetResult())
            {
                Appointments.Add(a);
            }

            RefreshRevenue();
        }
        catch (Exception ex)
        {
            StatusMessage = "予約一覧の読み込みに失敗しました: " + ex.Message;
            RefreshRevenue();
        }
    }

    private void RefreshRevenue()
    {
        try
        {
            // The summary line and the 12-entry monthly list come from separate calls; if either
            // call throws, the summary text is replaced by the fallback message.
            var summary = _getRevenue.ExecuteAsync().GetAwaiter().GetResult();
            RevenueSummaryText =
                $"今月 {summary.MonthCount} 件 / 今月売上 {summary.MonthRevenue:N0} 円　｜　通算 {summary.TotalCount} 件 / {summary.TotalRevenue:N0} 円　｜　今後の予約 {summary.UpcomingCount} 件";

            MonthlyRevenue.Clear();
            foreach (var m in _getMonthlyRevenue.ExecuteAsync(12).GetAwaiter().GetResult())
            {
                MonthlyRevenue.Add(m);
            }
        }
        catch
        {
            RevenueSummaryText = "売上集計は利用できません（DB未接続）。";
        }
    }
    [RelayCommand]
    private void RunQuickLookup()
    {
        var q = (QuickLookupInput ?? "").Trim();
        Hexagram? hex = null;
        // The six-character 0/1 test must run before the number test: "000001" is read as line
        // pattern and not as hexagram 1, while "10" falls through to hexagram number 10.
        if (q.Length == 6 && q.All(c => c is '0' or '1'))
        {
            hex = _master.FindByLines(q);
        }
        else if (int.TryParse(q, out var no) && no is >= 1 and <= 64)
        {
            hex = _master.GetHexagram(no);
        }

        // A null result covers empty input, numbers outside 1–64 and patterns the master does not
        // recognise.
        QuickLookupResult = hex is null
            ? "該当する卦が見つかりませんでした。King Wen番号（1〜64）か、6桁の陰陽文字列（例: 111111、位置1=初爻〜位置6=上爻）を入力してください。"
            : $"第{hex.No}卦 {hex.Name}（{hex.Reading}）／上卦: {hex.UpperTrigramName}／下卦: {hex.LowerTrigramName}／キーワード: {hex.Keyword}／lines: {hex.Lines}";
    }

    [RelayCommand]
    private void ExportReadingJson()
    {
        if (LastReading is null)
        {
            JsonExportStatus = "立筮実行後にエクスポートできます。";
            return;
        }

        try
        {
            // Exports go to a fixed folder under the user's Documents folder; CreateDirectory does
            // nothing if the folder already exists.
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "ZhouyiPro",
                "Exports");
            Directory.CreateDirectory(folder);
            // Characters not allowed in file names split the name and are replaced by underscores,
            // so "A/B" becomes "A_B"; the timestamp suffix keeps repeated exports from overwriting
            // each other.
            var safeName = string.Join("_", LastReading.Subject.DisplayName.Split(Path.GetInvalidFileNameChars()));
            var fileName = $"{safeName}_{DateTime.Now:yyyyMMdd_HHmmss}.json";
            var path = Path.Combine(folder, fileName);

            // RulesetId is the ruleset selected at export time, read from the view model and not
            // from the reading itself.
            var payload = new
            {
                DisplayName = LastReading.Subject.DisplayName,
                Question = LastReading.Subject.Question,
                Theme = LastReading.Subject.Theme,
                CastMethod = LastReading.Cast.Method.ToString(),
                Seed = LastReading.Cast.Seed,
                CastAt = LastReading.Cast.Timestamp.ToString("o"),
                Lines = LastReading.Cast.Lines.Select(l => (int)l).ToArray(),
                Primary = new { LastReading.Primary.No, LastReading.Primary.Name, LastReading.Primary.Lines },
                Transformed = new { LastReading.Transformed.No, LastReading.Transformed.Name },
                Mutual = new { LastReading.Mutual.No, LastReading.Mutual.Name },
                Opposite = new { LastReading.Opposite.No, LastReading.Opposite.Name },
                Inverted = new { LastReading.Inverted.No, LastReading.Inverted.Name },
                ChangingLines = LastReading.ChangingLinePositions,
                InterpretationRule = LastReading.InterpretationRuleSet.ToString(),
                FocusRule = LastReading.FocusRule.ToString(),
                FocusTargets = LastReading.FocusTargets,
                MasterVersion = LastReading.MasterVersion,
                RulesetId = SelectedRulesetId,
                Signature = LastReading.CastSignatureValue
            };

            File.WriteAllText(path, JsonSerializer.Serialize(
                payload,
                new JsonSerializerOptions { WriteIndented = true }));

            JsonExportStatus = $"JSONを書き出しました:\n{path}";
            StatusMessage = "鑑定結果JSONをエクスポートしました。";
        }
        catch (Exception ex)
        {
            JsonExportStatus = $"エクスポートに失敗しました: {ex.Message}";
        }
    }

    /// <summary>
    /// Any screen not listed here is titled with the product name.
    /// </summary>
    public string CurrentScreenTitle => SelectedScreen switch
    {
        AppScreen.FirstRun => "初回起動・自動診断",
        AppScreen.Activation => "手動認証（オフライン認証）",
        AppScreen.Dashboard => "ダッシュボード",
        AppScreen.Customers => "顧客管理",
        AppScreen.Intake => "鑑定入力・立筮実行",
        AppScreen.Chart => "卦象盤（五卦一望）",
        AppScreen.Details => "詳細（爻辞・爻位論・八卦象意）",
        AppScreen.Fortune => "運勢（年運・月運・日運）",
        AppScreen.Comparison => "流派比較",
        AppScreen.Compatibility => "相性鑑定",
        AppScreen.Group => "グループ相性",
        AppScreen.Editor => "鑑定文エディタ",
        AppScreen.Pdf => "PDF鑑定書作成",
        AppScreen.ReportStudio => "鑑定書スタジオ",
        AppScreen.Practice => "予約・売上",
        AppScreen.Dictionary => "六十四卦事典",
        AppScreen.LibraryViewer => "解説文庫",
        AppScreen.DailyHexagram => "今日の一卦",
        AppScreen.LiveCockpit => "ライブ鑑定コックピット",
        AppScreen.MailReadingPack => "メール鑑定パック",
        AppScreen.PresentationMode => "プレゼンモード",
        AppScreen.Tools => "ツール",
        AppScreen.RulesetSettings => "流派・設定",
        AppScreen.Master => "マスタ",
        AppScreen.Settings => "設定・バックアップ・ライセンス",
        AppScreen.Ai => "AIアシスタント（使い方・用語の案内）",
        _ => ProductName
    };

    private void SyncNavSelection()
    {
        // The first-run and activation screens are never selected in navigation; they map to the
        // start screen, which is Intake for trial users and Dashboard otherwise.
        var startFallback = IsTrial ? AppScreen.Intake : AppScreen.Dashboard;
        var target = SelectedScreen is AppScreen.Activation or AppScreen.FirstRun
            ? startFallback
            : SelectedScreen;

        // The flag is raised only while SelectedNavItem is assigned, so code that reads it can
        // tell this change came from here. The finally block clears it even if the assignment
        // throws.
        _isSyncingNav = true;
        try
        {
            // If no item matches the target, the start screen is tried, then the first item;
            // SelectedNavItem stays null only when NavItems is empty.
            SelectedNavItem = NavItems.FirstOrDefault(n => n.Screen == target)
                              ?? NavItems.FirstOrDefault(n => n.Screen == startFallback)
                              ?? NavItems.FirstOrDefault();
        }
        finally
        {
            _isSyncingNav = false;
        }
    }

    /// <summary>
    /// The prompt has three parts in order: FAQ entries matched to the question, the first 14
    /// glossary entries and a summary of the displayed reading. The client's display name is not
    /// included.
    /// </summary>
    protected override string BuildAssistantSystemPrompt(string question)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"あなたは「{ProductName}」の操作アシスタントです。以下の使い方ガイド・用語辞典・現在の鑑定結果だけを根拠に、簡潔な日本語で答えてください。");
        sb.AppendLine("断易（五行易/六爻占術）・梅花心易・六壬・奇門遁甲など、本ソフトの対象である周易とは別体系の占術については、別体系である旨を伝えるにとどめてください。");
        sb.AppendLine();
        sb.AppendLine("【使い方ガイド】");
        foreach (var fact in SelectRelevantFaq(question))
        {
            sb.AppendLine($"・{fact}");
        }
        sb.AppendLine();
        sb.AppendLine("【用語辞典（抜粋）】");
        foreach (var entry in MasterCatalog.Glossary.Take(14))
        {
            sb.AppendLine($"・{entry.Label}：{entry.Value}");
        }
        sb.AppendLine();
        sb.AppendLine("【今の鑑定（表示中の卦）】");
        sb.AppendLine(CurrentReadingSummaryForAi());
        return sb.ToString();
    }

    private static List<string> SelectRelevantFaq(string question)
    {
        // Each FAQ entry's score is the number of its keywords found in the question by
        // case-sensitive substring match. For example, an entry matching two keywords ranks above
        // one matching one, and ties keep catalog order.
        var hits = MasterCatalog.Faq
            .Select(e => (Text: e.Answer, Score: e.Keywords.Count(k => question.Contains(k, StringComparison.Ordinal))))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .Take(2)
            .Select(x => x.Text)
            .ToList();
        // With no matches, the first two FAQ entries are used, so the catalog must hold at least
        // two.
        return hits.Count > 0 ? hits : [MasterCatalog.Faq[0].Answer, MasterCatalog.Faq[1].Answer];
    }

    private string CurrentReadingSummaryForAi()
    {
        var r = LastReading;
        if (r is null)
        {
            return "まだ立筮を実行していません。";
        }

        var primary = r.Primary;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"本卦: {PrimaryTitle(r)}");
        // Each derived hexagram is compared with the primary by number; a match is reported as
        // identical rather than repeated as a separate hexagram.
        sb.AppendLine(r.Transformed.No == primary.No
            ? $"之卦: 変爻が無いため本卦と同一（第{primary.No}卦 {primary.Name}（{primary.Reading}））"
            : $"之卦: 第{r.Transformed.No}卦 {r.Transformed.Name}（{r.Transformed.Reading}）");
        sb.AppendLine(r.Mutual.No == primary.No
            ? $"互卦: 本卦と同一（自互卦。第{primary.No}卦 {primary.Name}（{primary.Reading}））"
            : $"互卦: 第{r.Mutual.No}卦 {r.Mutual.Name}（{r.Mutual.Reading}）");
        sb.AppendLine($"錯卦: 第{r.Opposite.No}卦 {r.Opposite.Name}（{r.Opposite.Reading}）");
        sb.AppendLine(r.Inverted.No == primary.No
            ? $"綜卦: 本卦と同一（自綜卦。第{primary.No}卦 {primary.Name}（{primary.Reading}））"
            : $"綜卦: 第{r.Inverted.No}卦 {r.Inverted.Name}（{r.Inverted.Reading}）");
        // Changing lines are listed by position counted from the bottom, for example "2爻（下から2番目）".
        sb.AppendLine($"変爻: {r.ChangingLinePositions.Count}本" +
                      (r.ChangingLinePositions.Count > 0
                          ? "（" + string.Join("、", r.ChangingLinePositions.Select(pos => $"{pos}爻（下から{pos}番目）")) + "）"
                          : ""));
        sb.AppendLine($"焦点: {FocusLabel(r)}");
        sb.AppendLine($"テーマ: {r.Subject.Theme}");
        return sb.ToString();
    }

    protected override string? BuildSocialPostTopicSummary()
    {
        // Without a reading there is no topic, and null is returned instead of empty text.
        var r = LastReading;
        if (r is null)
        {
            return null;
        }

        var sb = new System.Text.StringBuilder();
        // Only hexagram facts and the theme are given; the changing lines are reported as a count
        // and the transformed hexagram only when it differs.
        sb.AppendLine($"占術: 易占（周易）／本卦: 第{r.Primary.No}卦 {r.Primary.Name}（{r.Primary.Reading}）／キーワード: {r.Primary.Keyword}／テーマ: {r.Subject.Theme}");
        if (r.ChangingLinePositions.Count > 0)
        {
            sb.AppendLine($"変爻: {r.ChangingLinePositions.Count}本");
        }
        if (r.Transformed.No != r.Primary.No)
        {
            sb.AppendLine($"之卦: 第{r.Transformed.No}卦 {r.Transformed.Name}（{r.Transformed.Reading}）");
        }
        return sb.ToString();
    }

    protected override IReadOnlyList<string>? SocialPostForbiddenTerms
    {
        get
        {
            // The typed intake name and the selected client's name are both added, trimmed. Null
            // is returned when neither is set, not an empty list.
            var terms = new List<string>();
            if (!string.IsNullOrWhiteSpace(IntakeDisplayName))
            {
                terms.Add(IntakeDisplayName.Trim());
            }
            if (SelectedCustomer is not null && !string.IsNullOrWhiteSpace(SelectedCustomer.DisplayName))
            {
                terms.Add(SelectedCustomer.DisplayName.Trim());
            }
            return terms.Count > 0 ? terms : null;
        }
    }
}
