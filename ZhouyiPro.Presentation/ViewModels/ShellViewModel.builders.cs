/*
 * Fills the chart screen from the last reading and runs the fortune, ruleset comparison,
 * reference-data check and compatibility commands of the shell view model. Every fortune and
 * compatibility reading goes through DeriveFromSeed. A seed built from a customer key and period,
 * or from two names and a theme, is cast with the standard coin method. The cast is then derived
 * under the current ruleset's changing-line rule. The refresh methods clear and refill bound
 * collections and string properties. The commands catch any exception and put its message into
 * their own output text, leaving StatusMessage unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using FortuneKit.Presentation.ViewModels;
using CommunityToolkit.Mvvm.Input;
using ZhouyiPro.Application.Readings;
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Core.Services;
using ZhouyiPro.Presentation.Models;
using ZhouyiPro.Rulesets;
using ZhouyiPro.Text;
namespace ZhouyiPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    // チャート（六十四卦図）表示
    private void RefreshChartPresentation()
    {
        // Clearing before the null check means stale rows from an earlier reading disappear even
        // when there is no reading to show.
        FiveHexagrams.Clear(); PrimaryLineTexts.Clear(); LinePositionRows.Clear();
        // The trigram details are computed from LastReading, so their bindings are told to read again.
        OnPropertyChanged(nameof(UpperTrigramDetail));
        OnPropertyChanged(nameof(LowerTrigramDetail));
        if (LastReading is null)
        {
            // Chained assignment empties all three diagram strings at once.
            HexagramBoardSvg = LinePositionSvg = FiveHexagramMapSvg = "";
            ChartHeaderLine = "立筮を実行すると、ここに卦象盤が表示されます。";
            ChangingSummaryText = CastSignatureText = "";
            return;
        }
        var r = LastReading;
        // Only the primary row gets true as its last argument, which sets it apart from the
        // derived-hexagram rows.
        FiveHexagrams.Add(new HexagramSummaryRow("本卦", r.Primary.No, r.Primary.Symbol, r.Primary.Name, r.Primary.Reading, r.Primary.UpperTrigramName, r.Primary.LowerTrigramName, r.Primary.Keyword, true));
        FiveHexagrams.Add(new HexagramSummaryRow("之卦", r.Transformed.No, r.Transformed.Symbol, r.Transformed.Name, r.Transformed.Reading, r.Transformed.UpperTrigramName, r.Transformed.LowerTrigramName, r.Transformed.Keyword, false));
        // The mutual, opposite and inverted rows appear only under the AllFive display mode;
        // otherwise the table holds just the primary and transformed rows.
        if (CurrentRuleset.DisplayMode == DerivedHexagramDisplayMode.AllFive)
        {
            FiveHexagrams.Add(new HexagramSummaryRow("互卦", r.Mutual.No, r.Mutual.Symbol, r.Mutual.Name, r.Mutual.Reading, r.Mutual.UpperTrigramName, r.Mutual.LowerTrigramName, r.Mutual.Keyword, false));
            FiveHexagrams.Add(new HexagramSummaryRow("錯卦", r.Opposite.No, r.Opposite.Symbol, r.Opposite.Name, r.Opposite.Reading, r.Opposite.UpperTrigramName, r.Opposite.LowerTrigramName, r.Opposite.Keyword, false));
            FiveHexagrams.Add(new HexagramSummaryRow("綜卦", r.Inverted.No, r.Inverted.Symbol, r.Inverted.Name, r.Inverted.Reading, r.Inverted.UpperTrigramName, r.Inverted.LowerTrigramName, r.Inverted.Keyword, false));
        }

        // Line texts are taken in ascending position order, and position 7 is the extra text after
        // the six ordinary lines.
        foreach (var l in _master.GetLineTexts(r.Primary.No).OrderBy(l => l.LinePosition))
        {
            // Position 7 is labelled 用九 when the primary is hexagram 1 and 用六 otherwise; it counts
            // as yang only for hexagram 1.
            var isSpecial = l.LinePosition == 7;
            var positionLabel = isSpecial ? (r.Primary.No == 1 ? "用九" : "用六") : DictionaryViewModel.PositionLabelOf(l.LinePosition);
            var isChanging = isSpecial ? r.IsQianKunAllChanging : r.ChangingLinePositions.Contains(l.LinePosition);
            // Because `is ... or ...` binds tighter than &&, an ordinary line is focus only when
            // it is in FocusTargets and the rule is ChangingLines or UnchangedLines. The
            // special line is focus exactly when all lines of Qian or Kun change.
            var isFocus = isSpecial ? r.IsQianKunAllChanging
                : r.FocusTargets.Contains(l.LinePosition) && r.FocusRule is FocusRule.ChangingLines or FocusRule.UnchangedLines;
            var isYang = isSpecial ? r.Primary.No == 1 : r.Primary.IsYang(l.LinePosition);
            PrimaryLineTexts.Add(new LineTextRow(l.LinePosition, positionLabel, isYang, isChanging, isFocus, l.Original, l.Yomikudashi, l.Commentary, string.Join("・", l.Verdicts)));
        }

        var analysis = _engine.Analyze(r.Primary);
        // Descending order lists position 6 first, so the rows read top line first, the way a
        // hexagram is drawn from the bottom up.
        foreach (var lp in analysis.Lines.OrderByDescending(l => l.Position))
            LinePositionRows.Add(new LinePositionRow(lp.Position, DictionaryViewModel.PositionLabelOf(lp.Position), lp.IsYang, lp.IsProperPosition, lp.IsCentral, lp.CorrespondingPosition, lp.IsCorresponding, lp.SupportiveAdjacentPositions.Count));

        HexagramBoardSvg = HexagramSvgBuilder.HexagramBoardSvg(r);
        LinePositionSvg = HexagramSvgBuilder.LinePositionSvg(r, analysis);
        FiveHexagramMapSvg = HexagramSvgBuilder.FiveHexagramMapSvg(r);
        ChartHeaderLine = $"{r.Subject.DisplayName} 様　／　テーマ: {r.Subject.Theme}　／　{PrimaryTitle(r)}";
        ChangingSummaryText = BuildChangingSummaryText(r);
        // A null seed marks a manually entered cast, and the cast timestamp is converted to local
        // time before formatting.
        CastSignatureText = $"立筮法: {ZhouyiCodes.Label(r.Cast.Method)}　／　シード: {r.Cast.Seed?.ToString() ?? "手動入力"}　／　" + $"日時: {r.Cast.Timestamp.ToLocalTime():yyyy/MM/dd HH:mm}　／　流派: {CurrentRuleset.DisplayName}（{ZhouyiCodes.Label(r.InterpretationRuleSet)}）　／　" + $"master: {r.MasterVersion}";
    }
    private static string PrimaryTitle(HexagramReading reading) => $"第{reading.Primary.No}卦 {reading.Primary.Name}（{reading.Primary.Reading}）";
    private static string BuildChangingSummaryText(HexagramReading reading)
    {
        var count = reading.ChangingLinePositions.Count;
        return $"変爻{count}本。{FocusLabel(reading)}";
    }
    /// <summary>
    /// Maps each focus rule to a sentence. Both line-based rules list their target positions with
    /// position labels, and any rule not listed yields an empty string.
    /// </summary>
    private static string FocusLabel(HexagramReading reading) => reading.FocusRule switch
    {
        FocusRule.PrimaryHexagramStatement => "本卦の卦辞が焦点です。",
        FocusRule.TransformedHexagramStatement => "之卦の卦辞が焦点です。",
        FocusRule.ChangingLines => $"変爻（{string.Join("、", reading.FocusTargets.Select(DictionaryViewModel.PositionLabelOf))}）の爻辞が焦点です。",
        FocusRule.UnchangedLines => $"之卦側の不変爻（{string.Join("、", reading.FocusTargets.Select(DictionaryViewModel.PositionLabelOf))}）の爻辞が焦点です。",
        FocusRule.QianUseNine => "乾為天の用九が焦点です。",
        FocusRule.KunUseSix => "坤為地の用六が焦点です。",
        _ => "",
    };


    // 三画解説画面
    public IReadOnlyList<TrigramRow> TrigramRows => _master.GetTrigrams().Select(t => new TrigramRow(t.Name, t.Reading, t.Element, MasterCatalog.TrigramWuxing.GetValueOrDefault(t.Name, ""), t.BinaryValue, t.Notes)).ToArray();
    /// <summary>
    /// TrigramRows builds a new array on every get, and the detail lookups match by trigram name,
    /// giving null when there is no reading or no matching name.
    /// </summary>
    public TrigramRow? UpperTrigramDetail => LastReading is null ? null : TrigramRows.FirstOrDefault(t => t.Name == LastReading.Primary.UpperTrigramName);
    public TrigramRow? LowerTrigramDetail => LastReading is null ? null : TrigramRows.FirstOrDefault(t => t.Name == LastReading.Primary.LowerTrigramName);

    /// <summary>
    /// The key feeds the seeds and the name feeds the display. Both prefer the selected customer,
    /// then the trimmed intake name, then a fixed fallback, so all unnamed guests share the key
    /// GUEST and therefore the same seeds.
    /// </summary>
    private string FortuneCustomerKey => SelectedCustomer?.CustomerId ?? (string.IsNullOrWhiteSpace(IntakeDisplayName) ? "GUEST" : IntakeDisplayName.Trim());
    private string FortuneCustomerName => SelectedCustomer?.DisplayName ?? (string.IsNullOrWhiteSpace(IntakeDisplayName) ? "ご相談者" : IntakeDisplayName.Trim());

    /// <summary>
    /// The cast method is always Coin whatever the ruleset's default. Only the
    /// changing-line rule comes from the current ruleset, so switching rulesets can change the
    /// derived result for the same seed.
    /// </summary>
    private HexagramReading DeriveFromSeed(string name, string theme, long seed, string question = "")
    {
        var cast = _engine.Cast(new CastRequest(CastMethod.Coin, question, theme, Seed: seed));
        return _engine.Derive(new ReadingSubject(name, question, theme), cast, CurrentRuleset.ChangingLineRuleSet);
    }

    public MonthlyHexagram SeasonalContextFor(int gregorianMonth)
    {
        var label = $"{gregorianMonth}月";
        var months = _master.GetMonthlyHexagrams();
        // Months are matched by the label "{n}月", for example 3 becomes "3月". With no match the
        // first entry is used, and an empty list makes months[0] throw.
        return months.FirstOrDefault(m => m.LunarMonthLabel == label) ?? months[0];
    }

    /// <summary>
    /// The annual seed depends only on the customer key and the year.
    /// </summary>
    public HexagramReading ComputeAnnualFortuneReading(int year) { var seed = ZhouyiSeedFactory.ForAnnual(FortuneCustomerKey, year); return DeriveFromSeed(FortuneCustomerName, "総合", seed); }

    public IReadOnlyList<MonthlyFortunePoint> ComputeMonthlyFortunePoints(int year)
    {
        var list = new List<MonthlyFortunePoint>();
        // Each month 1 through 12 gets its own seed from the key, year and month, so the twelve
        // readings are independent of each other and of the annual one.
        for (var m = 1; m <= 12; m++)
        {
            var seed = ZhouyiSeedFactory.ForMonthly(FortuneCustomerKey, year, m);
            var reading = DeriveFromSeed(FortuneCustomerName, "総合", seed);
            list.Add(new MonthlyFortunePoint(m, reading));
        }
        return list;
    }

    [RelayCommand]
    private void ComputeAnnualFortune()
    {
        try
        {
            var reading = ComputeAnnualFortuneReading(FortuneYear);
            // The annual text always takes the seasonal context of month 1.
            var month = SeasonalContextFor(1);
            AnnualFortuneText = _fortuneTextGenerator.GenerateAnnual(reading, FortuneYear, month);
            StatusMessage = $"{FortuneYear}年の年運を計算しました。";
        }
        catch (Exception ex) { AnnualFortuneText = "年運の計算でエラーが発生しました: " + ex.Message; }
    }

    [RelayCommand]
    private void ComputeMonthlyFortune()
    {
        try
        {
            var all = ComputeMonthlyFortunePoints(FortuneYear);
            // The overview is refilled before the focused month is looked up, so if FortuneMonth
            // is outside 1 to 12, First throws after the table is already updated, and the catch
            // shows the error text.
            MonthlyOverview.Clear();
            foreach (var p in all)
            {
                var r = p.Reading;
                MonthlyOverview.Add(new MonthlyFortuneRow(p.Month, r.Primary.No, r.Primary.Name, r.Primary.Reading, r.Primary.FortuneScore, r.ChangingLinePositions.Count > 0));
            }
            var focused = all.First(p => p.Month == FortuneMonth);
            var month = SeasonalContextFor(FortuneMonth);
            MonthlyFortuneText = _fortuneTextGenerator.GenerateMonthly(focused.Reading, FortuneYear, FortuneMonth, month, all);
            MonthlyFortuneChartSvg = FortuneChartSvgBuilder.MonthlyFortuneTrendSvg(MonthlyOverview);
            MonthlyHexagramBandSvg = FortuneChartSvgBuilder.MonthlyHexagramBandSvg(_master.GetMonthlyHexagrams(), null);
            StatusMessage = $"{FortuneYear}年{FortuneMonth}月の月運を計算しました（12ヶ月一覧つき）。";
        }
        catch (Exception ex) { MonthlyFortuneText = "月運の計算でエラーが発生しました: " + ex.Message; }
    }


    [RelayCommand]
    private void ComputeDailyFortune()
    {
        try
        {
            // DateTime.Today is the local date, so the daily seed, and with it the reading,
            // changes at local midnight.
            var today = DateOnly.FromDateTime(DateTime.Today);
            var seed = ZhouyiSeedFactory.ForDaily(FortuneCustomerKey, today);
            var reading = DeriveFromSeed(FortuneCustomerName, "総合", seed);
            DailyFortuneText = _fortuneTextGenerator.GenerateDaily(reading, today);
            StatusMessage = $"今日の一卦を計算しました。";
        }
        catch (Exception ex) { DailyFortuneText = "日運の計算でエラーが発生しました: " + ex.Message; }
    }
    // 流派比較画面
    private void RefreshRulesetComparison()
    {
        // ToDictionary throws on a duplicate RulesetId. The local label functions return "-" for
        // any of the four fixed ids that are absent.
        var all = _rulesetCatalog.GetAll().ToDictionary(p => p.RulesetId);
        string CastLabel(string id) => all.TryGetValue(id, out var p) ? ZhouyiCodes.Label(p.DefaultCastMethod) : "-";
        string RuleLabel(string id) => all.TryGetValue(id, out var p) ? ZhouyiCodes.Label(p.ChangingLineRuleSet) : "-";
        string QianKunLabel(string id) => all.TryGetValue(id, out var p) ? (p.UseQianKunSpecialLines ? "採用" : "不採用") : "-";
        string DisplayLabel(string id) => all.TryGetValue(id, out var p) ? (p.DisplayMode == DerivedHexagramDisplayMode.AllFive ? "五卦一望" : "本卦・之卦のみ") : "-";
        RulesetComparisonRows.Clear();
        // Columns are the four built-in ruleset ids in fixed order, and the last column always
        // reflects CurrentRuleset, including a user-defined one.
        RulesetComparisonRows.Add(new RulesetAxisRow("立筮法", CastLabel("STANDARD_COIN"), CastLabel("HONZEI"), CastLabel("RYAKUZEI"), CastLabel("SIMPLE"), ZhouyiCodes.Label(CurrentRuleset.DefaultCastMethod)));
        RulesetComparisonRows.Add(new RulesetAxisRow("変爻解釈規則", RuleLabel("STANDARD_COIN"), RuleLabel("HONZEI"), RuleLabel("RYAKUZEI"), RuleLabel("SIMPLE"), ZhouyiCodes.Label(CurrentRuleset.ChangingLineRuleSet)));
        RulesetComparisonRows.Add(new RulesetAxisRow("用九・用六", QianKunLabel("STANDARD_COIN"), QianKunLabel("HONZEI"), QianKunLabel("RYAKUZEI"), QianKunLabel("SIMPLE"), CurrentRuleset.UseQianKunSpecialLines ? "採用" : "不採用"));
        RulesetComparisonRows.Add(new RulesetAxisRow("導出卦の表示", DisplayLabel("STANDARD_COIN"), DisplayLabel("HONZEI"), DisplayLabel("RYAKUZEI"), DisplayLabel("SIMPLE"), CurrentRuleset.DisplayMode == DerivedHexagramDisplayMode.AllFive ? "五卦一望" : "本卦・之卦のみ"));
        // Raising RulesetOptions makes the selection list re-read the refreshed catalog.
        OnPropertyChanged(nameof(RulesetOptions));
    }


    [RelayCommand]
    private void SaveUserDefinedRuleset()
    {
        // The profile always uses the id USER_DEFINED, and its display mode is AllFive or
        // PrimaryAndTransformedOnly depending on the checkbox.
        var profile = new ZhouyiRulesetProfile(
            "USER_DEFINED",
            "zhouyi_ruleset_v1",
            "ユーザー定義",
            ParseCastMethod(UserDefinedCastMethodLabel),
            ParseChangingRule(UserDefinedChangingRuleLabel),
            UserDefinedUseQianKun,
            UserDefinedShowAllFive ? DerivedHexagramDisplayMode.AllFive : DerivedHexagramDisplayMode.PrimaryAndTransformedOnly,
            "各軸（立筮法・変爻解釈規則・用九用六の採否・導出卦の表示範囲）を自分で組み合わせた流派です。");
        // Saving and refreshing the catalog come before selecting USER_DEFINED, so the catalog
        // holds the new profile by the time the selection and comparison table read it.
        _userRulesetStore.Save(profile);
        _rulesetCatalog.Refresh();
        SelectedRulesetId = "USER_DEFINED";
        RefreshRulesetComparison();
        StatusMessage = "ユーザー定義の流派を保存しました。";
    }

    // 辞典画面
    private void RefreshMasterIntegrity()
    {
        var report = _engine.VerifyMaster();
        // A valid report shows the hexagram, line text and trigram counts; otherwise all issues
        // are joined with " / ".
        MasterIntegritySummary = report.IsValid
            ? $"master整合性: 正常（六十四卦{report.HexagramCount}件／爻辞{report.LineTextCount}本／八卦{report.TrigramCount}件）"
            : "master整合性: 異常あり - " + string.Join(" / ", report.Issues);
    }

    // 相性鑑定画面
    public ZhouyiCompatibilityResult? LastCompatibility { get => _lastCompatibility; private set => SetProperty(ref _lastCompatibility, value); }

    /// <summary>
    /// The partner is the explicit B selection, else the first customer whose id differs from the
    /// selected one, else the first customer at all, which may be the same person, else null for an
    /// empty list.
    /// </summary>
    private CustomerListItem? ResolveCompatibilityPartner()
        => SelectedCompatibilityCustomerB ?? Customers.FirstOrDefault(c => c.CustomerId != SelectedCustomer?.CustomerId) ?? Customers.FirstOrDefault();

    public ZhouyiCompatibilityResult ComputeCompatibility(string nameA, string nameB, string theme)
    {
        // unchecked lets the multiply-add that derives the second seed wrap on overflow instead of
        // throwing in a checked build.
        unchecked
        {
            var seedA = ZhouyiSeedFactory.ForCompatibility(nameA, nameB, theme);
            // B's seed is a fixed function of A's seed, so one seed from the names and theme
            // determines both readings.
            var seedB = seedA * 6364136223846793005L + 1442695040888963407L;
            var readingA = DeriveFromSeed(nameA, theme, seedA);
            var readingB = DeriveFromSeed(nameB, theme, seedB);

            // Elements come from each primary's lower trigram, and a trigram missing from the
            // table gives an empty string.
            var wuxingA = MasterCatalog.TrigramWuxing.GetValueOrDefault(readingA.Primary.LowerTrigramName, "");
            var wuxingB = MasterCatalog.TrigramWuxing.GetValueOrDefault(readingB.Primary.LowerTrigramName, "");
            var elementLine = DescribeElementRelation(nameA, readingA.Primary.LowerTrigramName, wuxingA, nameB, readingB.Primary.LowerTrigramName, wuxingB);
            // These flags are true when B's primary hexagram number equals A's opposite or
            // inverted hexagram number.
            var oppositeA = readingB.Primary.No == readingA.Opposite.No;
            var invertedA = readingB.Primary.No == readingA.Inverted.No;
            var themeScores = BuildCompatibilityThemeScores(readingA, readingB, wuxingA, wuxingB);
            // The overall score is the rounded mean of the theme scores. With theme scores 69, 72,
            // 71, 68 and 69, the mean is 69.8 and the overall score is 70; Math.Round sends exact
            // halves to the even neighbour.
            var overall = themeScores.Count == 0 ? 50 : (int)Math.Round(themeScores.Average(t => t.Score));
            var headline = BuildCompatibilityHeadline(overall, oppositeA, invertedA);
            var notes = BuildCompatibilityNotes(oppositeA, invertedA);

            return new ZhouyiCompatibilityResult(nameA, nameB, readingA, readingB, elementLine, oppositeA, invertedA, overall, headline, themeScores.Select(t => new ZhouyiCompatibilityTheme(t.Theme, t.Score, t.Grade, t.Comment)).ToArray(), notes);
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins: same element, A generates B, B
    /// generates A, A overcomes B, B overcomes A. Two empty elements compare equal and take the
    /// first branch.
    /// </summary>
    private static string DescribeElementRelation(string nameA, string lowerA, string wuxingA, string nameB, string lowerB, string wuxingB)
    {
        string relation;
        if (wuxingA == wuxingB) relation = "同じ五行同士（比和）で、似た気質が響き合う組み合わせです。";
        else if (MasterCatalog.ShengNext(wuxingA) == wuxingB) relation = $"{nameA}様の気（{wuxingA}）が{nameB}様の気（{wuxingB}）を生む、相生の関係です。";
        else if (MasterCatalog.ShengNext(wuxingB) == wuxingA) relation = $"{nameB}様の気（{wuxingB}）が{nameA}様の気（{wuxingA}）を生む、相生の関係です。";
        else if (MasterCatalog.KeTarget(wuxingA) == wuxingB) relation = $"{nameA}様の気（{wuxingA}）が{nameB}様の気（{wuxingB}）を剋する、力の強弱が出やすい関係です。";
        else if (MasterCatalog.KeTarget(wuxingB) == wuxingA) relation = $"{nameB}様の気（{wuxingB}）が{nameA}様の気（{wuxingA}）を剋する、力の強弱が出やすい関係です。";
        else relation = "五行の関係は算出されていません。";

        return $"{nameA}様は下卦「{lowerA}」（{wuxingA}）、{nameB}様は下卦「{lowerB}」（{wuxingB}）を持ちます。{relation}";
    }

    private static List<CompatibilityThemeRow> BuildCompatibilityThemeScores(HexagramReading a, HexagramReading b, string wuxingA, string wuxingB)
    {
        // Each relation is tested in both directions, so it does not matter which person generates
        // or overcomes the other.
        var shengPair = MasterCatalog.ShengNext(wuxingA) == wuxingB || MasterCatalog.ShengNext(wuxingB) == wuxingA;
        var keRelation = MasterCatalog.KeTarget(wuxingA) == wuxingB || MasterCatalog.KeTarget(wuxingB) == wuxingA;
        // Requiring a non-empty element keeps two missing lookups from earning the same-element
        // bonus.
        var sameWuxing = wuxingA == wuxingB && wuxingA.Length > 0;
        var baseScore = a.Primary.FortuneScore + b.Primary.FortuneScore;
        // The generating relation takes precedence, then same element, then overcoming: +14, +8 or
        // -10, and 0 when none applies.
        var wuxingBonus = shengPair ? 14 : sameWuxing ? 8 : keRelation ? -10 : 0;
        var themes = new[] { "総合", "恋愛・結婚", "対人", "仕事・転職", "金運" };
        var list = new List<CompatibilityThemeRow>();
        foreach (var theme in themes)
        {
            // Only the love, people and work themes are adjusted (+3, +2, -1); the overall and
            // money themes use the base score unchanged.
            var themeAdj = theme switch { "恋愛・結婚" => 3, "対人" => 2, "仕事・転職" => -1, _ => 0 };
            // Each point of combined fortune score above 6 adds 5. For example, scores 4 and 3
            // with a generating relation give 50 + (7 − 6)·5 + 14 + 3 = 72 for the love theme, and
            // results are clamped to 20 through 98.
            var score = Math.Clamp(50 + (baseScore - 6) * 5 + wuxingBonus + themeAdj, 20, 98);
            var grade = GradeOf(score);
            // The comment depends only on the element relation, so every theme gets the same text.
            var comment = shengPair ? "互いを補い合いやすい五行の関係です。" : keRelation ? "力の強弱が出やすいため、譲り合いを意識すると良い関係です。" : "落ち着いた距離感を保ちやすい関係です。";
            list.Add(new CompatibilityThemeRow(theme, score, grade, comment));
        }
        return list;
    }

    /// <summary>
    /// Thresholds are 80, 65, 50 and 35. A score of 72 grades 良い, and 49 grades やや注意.
    /// </summary>
    private static string GradeOf(int score) => score >= 80 ? "非常に良い" : score >= 65 ? "良い" : score >= 50 ? "普通" : score >= 35 ? "やや注意" : "要配慮";
}
