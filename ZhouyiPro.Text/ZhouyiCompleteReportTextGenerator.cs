/*
 * Assembles the complete consultation report as one string, writing fixed sections into a single
 * StringBuilder in this order: cast summary, five-hexagram explanations, changing-line reading
 * with a per-line position analysis, seasonal chapter, theme guidance and closing. When
 * PremiumReadingLibrary.Enabled is true, PremiumDeepDiveAppender sections are inserted after
 * specific chapters, so the final order depends on that flag. The master provider supplies focus
 * line texts, monthly hexagrams and category text. The engine supplies the line analysis of the
 * primary hexagram.
 */
using System.Linq;
using System.Text;
using ZhouyiPro.Application.Readings;
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Core.Services;
using ZhouyiPro.Text.Library;

namespace ZhouyiPro.Text;

public sealed class ZhouyiCompleteReportTextGenerator : IZhouyiCompleteReportTextGenerator
{
    private readonly IHexagramMasterProvider _master;
    private readonly IZhouyiEngine _engine;

    public ZhouyiCompleteReportTextGenerator(IHexagramMasterProvider master, IZhouyiEngine engine)
    {
        ArgumentNullException.ThrowIfNull(master);
        ArgumentNullException.ThrowIfNull(engine);
        _master = master;
        _engine = engine;
    }

    /// <summary>
    /// Uses the embedded master data and a new engine, so callers without dependency injection
    /// still get a working generator.
    /// </summary>
    public ZhouyiCompleteReportTextGenerator()
        : this(new EmbeddedHexagramMasterProvider(), new ZhouyiEngine())
    {
    }

    /// <summary>
    /// Each helper writes its own heading and ends with a blank line, so the call order below is
    /// exactly the section order of the output. The theme is normalized once, and that label is
    /// reused by the summary, theme guidance and premium domain sections.
    /// </summary>
    public string Generate(HexagramReading reading, string theme)
    {
        ArgumentNullException.ThrowIfNull(reading);

        var themeLabel = ReadingMaster.NormalizeThemeLabel(theme);
        // A missing or whitespace-only display name falls back to a generic term for the client,
        // so the greeting never shows an empty name.
        var name = string.IsNullOrWhiteSpace(reading.Subject.DisplayName) ? "ご相談者" : reading.Subject.DisplayName;

        var sb = new StringBuilder();
        AppendCastSummary(sb, reading, themeLabel, name);
        if (PremiumReadingLibrary.Enabled)
        {
            PremiumDeepDiveAppender.AppendHexagramKeywordDeepDive(sb, reading.Primary.No);
        }
        AppendFiveHexagramFullExplain(sb, reading);
        if (PremiumReadingLibrary.Enabled)
        {
            PremiumDeepDiveAppender.AppendTrigramPairDeepDive(sb, reading.Primary.No);
            PremiumDeepDiveAppender.AppendDerivedReadingDeepDive(sb, reading.Primary.UpperTrigramName);
        }
        AppendChangingLineDeepDive(sb, reading);
        if (PremiumReadingLibrary.Enabled)
        {
            PremiumDeepDiveAppender.AppendChangingCountDeepDive(sb, reading.ChangingLinePositions.Count);
            // The engine analysis of the same primary hexagram is computed here, again for the
            // domain reading, and once more inside the changing-line chapter.
            PremiumDeepDiveAppender.AppendLinePositionGuide(sb, reading, _engine.Analyze(reading.Primary));
        }
        AppendSeasonalChapter(sb, reading);
        if (PremiumReadingLibrary.Enabled)
        {
            // Uses the same month-to-monthly-hexagram lookup as the seasonal chapter, so both
            // sections describe the same hexagram.
            PremiumDeepDiveAppender.AppendShousokuDeepDive(sb, SeasonalContextFor(reading.Cast.Timestamp.Month));
        }
        AppendThemeGuidance(sb, reading, themeLabel);
        if (PremiumReadingLibrary.Enabled)
        {
            PremiumDeepDiveAppender.AppendHexagramDomainDeepDive(sb, reading.Primary.No, themeLabel);
            PremiumDeepDiveAppender.AppendDomainReading(sb, reading, _engine.Analyze(reading.Primary));
        }
        AppendClosing(sb);

        return sb.ToString().TrimEnd();
    }

    private static void AppendCastSummary(StringBuilder sb, HexagramReading reading, string themeLabel, string name)
    {
        var cast = reading.Cast;
        var primary = reading.Primary;

        sb.AppendLine("【立筮の要約】");
        sb.AppendLine($"{name}様のご相談（テーマ：{themeLabel}）を、{ZhouyiCodes.Label(cast.Method)}による立筮で読み解く完全鑑定書です。");
        var question = reading.Subject.Question;
        if (!string.IsNullOrWhiteSpace(question))
        {
            sb.AppendLine($"ご相談内容：{question.Trim()}");
        }
        // The parenthesized list of position labels appears only when there is at least one
        // changing line. For example, positions 2 and 5 give the count 2 followed by both labels
        // joined with 、, while zero gives just the count 0.
        sb.AppendLine($"得卦：本卦は第{primary.No}卦「{primary.Name}（{primary.Reading}）」、変爻は{reading.ChangingLinePositions.Count}本" +
                      (reading.ChangingLinePositions.Count > 0 ? "（" + string.Join("、", reading.ChangingLinePositions.Select(pos => ReadingMaster.PositionLabel(primary.No, pos))) + "）" : "") +
                      "です。");
        sb.AppendLine($"立筮日時：{cast.Timestamp:yyyy年M月d日}（{(cast.IsDigital ? "デジタル立筮・シードにより再現可能" : "手動入力")}／{ZhouyiCodes.Label(reading.InterpretationRuleSet)}）。");
        sb.AppendLine("以下、五卦一望（本卦・之卦・互卦・錯卦・綜卦）のすべてを、卦辞・大象・現代語解説・読み筋まで展開します。");
        sb.AppendLine();
    }

    private static void AppendFiveHexagramFullExplain(StringBuilder sb, HexagramReading reading)
    {
        var primary = reading.Primary;

        sb.AppendLine("【五卦一望完全解説】");
        AppendHexagramEntry(sb, "本卦", primary, "ご相談内容全体の土台となる、今の状況そのものを示します。");
        // With no changing line, a one-line note stands in for the transformed hexagram instead of
        // a full entry.
        if (reading.HasNoChangingLine)
        {
            sb.AppendLine($"■ 之卦：変爻が無いため、本卦「{primary.Name}」と同一です。");
            sb.AppendLine();
        }
        else
        {
            AppendHexagramEntry(sb, "之卦", reading.Transformed, "変化した後に向かう姿です。焦点爻辞とあわせて、状況がどこへ動こうとしているかを示します。");
        }
        // Mutual and inverted entries are likewise reduced to a note when their number matches the
        // primary's. The opposite hexagram is always written out in full.
        if (reading.Mutual.No == primary.No)
        {
            sb.AppendLine($"■ 互卦：本卦「{primary.Name}」自身と同一です（自互卦。乾為天・坤為地のみに起こる性質です）。");
            sb.AppendLine();
        }
        else
        {
            AppendHexagramEntry(sb, "互卦", reading.Mutual, "2・3・4爻と3・4・5爻から組む、物事の内側にある構造・隠れた事情を示します。");
        }
        AppendHexagramEntry(sb, "錯卦", reading.Opposite, "全爻を反転した正反対の視点で、今の卦だけでは見えないもう一つの可能性を示します。");
        if (reading.Inverted.No == primary.No)
        {
            sb.AppendLine($"■ 綜卦：本卦「{primary.Name}」自身と同一です（自綜卦。上下対称の卦に起こる性質です）。");
            sb.AppendLine();
        }
        else
        {
            AppendHexagramEntry(sb, "綜卦", reading.Inverted, "爻の並びを上下反転した、視点を変えたときに見える面です。相手や周囲からどう映るかの手がかりになります。");
        }
    }

    /// <summary>
    /// The big-image line is written only when a summary exists. The block always ends with a blank
    /// separator line.
    /// </summary>
    private static void AppendHexagramEntry(StringBuilder sb, string role, Hexagram h, string readingNote)
    {
        sb.AppendLine($"■ {role}：第{h.No}卦「{h.Name}（{h.Reading}）」／{h.Keyword}");
        sb.AppendLine($"卦辞：{ReadingMaster.HexagramStatementBody(h)}");
        if (!string.IsNullOrWhiteSpace(h.DaxiangSummary))
        {
            sb.AppendLine($"大象：{h.DaxiangSummary}");
        }
        sb.AppendLine($"現代語解説：{ReadingMaster.HexagramOverviewBody(h)}");
        sb.AppendLine($"読み筋：{readingNote}");
        sb.AppendLine();
    }

    private void AppendChangingLineDeepDive(StringBuilder sb, HexagramReading reading)
    {
        // FocusResolver chooses which statements and line texts apply to this reading and supplies
        // the rule note explaining that choice; this method only formats them.
        var material = FocusResolver.Resolve(reading, _master);

        sb.AppendLine("【変爻深読み】");
        sb.AppendLine(material.RuleNote);

        foreach (var s in material.Statements)
        {
            sb.AppendLine($"■ {s.RoleLabel}：第{s.Hexagram.No}卦「{s.Hexagram.Name}（{s.Hexagram.Reading}）」");
            sb.AppendLine(ReadingMaster.HexagramStatementBody(s.Hexagram));
        }

        foreach (var line in material.Lines)
        {
            sb.AppendLine($"■ {line.PositionLabel}（{line.RoleLabel}・第{line.HexagramNo}卦「{line.HexagramName}」）");
            // A focus line without line-text data still gets its heading, followed by a not-found
            // message.
            sb.AppendLine(line.Line is null ? "該当する爻辞データが見つかりませんでした。" : ReadingMaster.LineTextBody(line.Line));
        }
        sb.AppendLine();

        // 全六爻の爻位論
        sb.AppendLine("〈全六爻の爻位論〉");
        sb.AppendLine("得位（陽爻が奇数位・陰爻が偶数位）・中（二爻五爻）・応（初四／二五／三上の組で陰陽が異なる）・比（隣り合う爻の陰陽が異なる）を、各爻の吉凶傾向の構造的な根拠として示します。");
        var analysis = _engine.Analyze(reading.Primary);
        var hexNo = reading.Primary.No;
        // Writes one row per line from the engine's flags. The changing marker comes from the
        // reading's changing positions, not from the analysis.
        foreach (var lp in analysis.Lines)
        {
            var changing = reading.ChangingLinePositions.Contains(lp.Position) ? "（変爻）" : "";
            var proper = lp.IsProperPosition ? "得位" : "失位";
            var central = lp.IsCentral ? "・中" : "";
            // The correspondence clause is always present, as either a proper correspondence or a
            // non-correspondence with the paired position. The adjacency clause appears only when
            // there are supportive neighbours.
            var corr = lp.IsCorresponding ? "・" + ReadingMaster.PositionLabel(hexNo, lp.CorrespondingPosition) + "と正応" : "・" + ReadingMaster.PositionLabel(hexNo, lp.CorrespondingPosition) + "とは不応";
            var bi = lp.SupportiveAdjacentPositions.Count > 0 ? "・" + string.Join("、", lp.SupportiveAdjacentPositions.Select(pos => ReadingMaster.PositionLabel(hexNo, pos))) + "と比" : "";
            sb.AppendLine($"・{ReadingMaster.PositionLabel(hexNo, lp.Position)}{changing}：{(lp.IsYang ? "陽" : "陰")}・{proper}{central}{corr}{bi}");
        }
        sb.AppendLine();
    }

    private void AppendSeasonalChapter(StringBuilder sb, HexagramReading reading)
    {
        sb.AppendLine("【十二消息・季節】");
        var month = reading.Cast.Timestamp.Month;
        var seasonal = SeasonalContextFor(month);

        // A sequence index up to 5 is described as rising yang and anything higher as rising yin;
        // for example, index 3 gives the yang wording and index 6 the yin wording.
        var trend = seasonal.SequenceIndex <= 5 ? "陽気が増していく" : "陰気が増していく";

        sb.AppendLine($"立筮を行った{month}月は節気でいう「{seasonal.SolarTerm}」の頃にあたり、十二消息卦では" +
                      $"第{seasonal.HexagramNo}卦「{seasonal.HexagramName}」（陽爻{seasonal.YangLineCount}、月建は{seasonal.EarthlyBranch}）の時期です。" +
                      $"一年の流れの中では{trend}局面にあたります。");

        var meaning = _master.FindMonthlyHexagramMeaning(seasonal.SequenceIndex);
        if (!string.IsNullOrWhiteSpace(meaning))
        {
            sb.AppendLine(meaning);
        }
        sb.AppendLine();
    }

    /// <summary>
    /// Matches the Gregorian month number against the lunar month label as text, so 4 is compared
    /// with 4月. When nothing matches, the first monthly hexagram is used, so the provider's list
    /// must not be empty.
    /// </summary>
    private MonthlyHexagram SeasonalContextFor(int gregorianMonth)
    {
        var label = $"{gregorianMonth}月";
        var moons = _master.GetMonthlyHexagrams();
        return moons.FirstOrDefault(m => m.LunarMonthLabel == label) ?? moons[0];
    }

    private void AppendThemeGuidance(StringBuilder sb, HexagramReading reading, string themeLabel)
    {
        sb.AppendLine($"【テーマ別指針（{themeLabel}）】");
        sb.AppendLine(ReadingMaster.ThemeFraming(themeLabel));

        // Category text from the master data takes priority; a theme text is synthesized from the
        // primary hexagram only when it resolves to null.
        var resolved = ReadingMaster.ResolveCategoryText(_master, reading.Primary.No, themeLabel);
        sb.AppendLine(resolved ?? ReadingMaster.SynthesizeThemeText(reading.Primary, themeLabel));
        sb.AppendLine(reading.Primary.Advice);
        sb.AppendLine();
    }

    private static void AppendClosing(StringBuilder sb)
    {
        sb.AppendLine("【鑑定にあたって】");
        sb.AppendLine(Application.Operations.ZhouyiBranding.DefaultProfile.Disclaimer);
        sb.AppendLine("本書は完全鑑定書（プロプレミアム版限定）として、五卦一望・変爻深読み・爻位論・十二消息・テーマ別指針を全展開しています。採用した立筮法・変爻解釈規則・立筮シードは、鑑定情報欄とPDFでご確認いただけます。");
    }
}
