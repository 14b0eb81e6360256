/*
 * Assembles one long Japanese reading text in a single StringBuilder, section by section, and
 * returns it with trailing whitespace trimmed. Generate is the only public entry point. It calls
 * private Append helpers in a fixed order, and most of them write a bracketed heading, their body
 * lines and a blank line. Premium sections are slotted between them whenever the static
 * PremiumReadingLibrary.Enabled flag is set. Content comes from the HexagramReading passed in, the
 * injected master provider (focus lines, theme text, line stages) and the engine's line-position
 * analysis of the primary hexagram.
 */
using System;
using System.Linq;
using System.Text;
using ZhouyiPro.Application.Operations;
using ZhouyiPro.Application.Readings;
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Core.Services;
using ZhouyiPro.Text.Library;

namespace ZhouyiPro.Text;

public sealed class ZhouyiReadingTextGenerator : IZhouyiReadingTextGenerator
{
    /// <summary>
    /// Used for focus-line resolution, theme-specific category text and line stage meanings.
    /// </summary>
    private readonly IHexagramMasterProvider _master;
    /// <summary>
    /// Used only to analyse line positions of the primary hexagram.
    /// </summary>
    private readonly IZhouyiEngine _engine;

    public ZhouyiReadingTextGenerator(IHexagramMasterProvider master, IZhouyiEngine engine)
    {
        // Both collaborators are rejected up front, so the Append helpers never need their own
        // null checks on these fields.
        ArgumentNullException.ThrowIfNull(master);
        ArgumentNullException.ThrowIfNull(engine);
        _master = master;
        _engine = engine;
    }

    /// <summary>
    /// Wires the embedded master data and a default engine for callers that inject nothing.
    /// </summary>
    public ZhouyiReadingTextGenerator()
        : this(new EmbeddedHexagramMasterProvider(), new ZhouyiEngine())
    {
    }

    /// <summary>
    /// The order of calls below is the order of sections in the output. theme is not null-checked
    /// here and goes straight to NormalizeThemeLabel.
    /// </summary>
    public string Generate(HexagramReading reading, string theme)
    {
        ArgumentNullException.ThrowIfNull(reading);

        string themeLabel = ReadingMaster.NormalizeThemeLabel(theme);
        // A null or whitespace display name falls back to a fixed generic form of address, so the
        // greeting line always has a name.
        string name = string.IsNullOrWhiteSpace(reading.Subject.DisplayName) ? "ご相談者" : reading.Subject.DisplayName;
        var sb = new StringBuilder();

        AppendOverview(sb, reading, themeLabel, name);
        if (PremiumReadingLibrary.Enabled)
        {
            PremiumDeepDiveAppender.AppendRisshiGuideDeepDive(sb, reading.Cast.Method);
        }
        AppendPrimaryMeaning(sb, reading);
        if (PremiumReadingLibrary.Enabled)
        {
            PremiumDeepDiveAppender.AppendTrigramPairDeepDive(sb, reading.Primary.No);
            PremiumDeepDiveAppender.AppendHexagramKeywordDeepDive(sb, reading.Primary.No);
        }
        AppendFocusLines(sb, reading);

        if (PremiumReadingLibrary.Enabled)
        {
            PremiumDeepDiveAppender.AppendChangingCountDeepDive(sb, reading.ChangingLinePositions.Count);
        }

        AppendFiveHexagramStructure(sb, reading);

        if (PremiumReadingLibrary.Enabled)
        {
            PremiumDeepDiveAppender.AppendDerivedReadingDeepDive(sb, reading.Primary.UpperTrigramName);
        }

        AppendLinePositionAnalysis(sb, reading);

        if (PremiumReadingLibrary.Enabled)
        {
            PremiumDeepDiveAppender.AppendLinePositionDeepDive(sb, reading);
            // This analysis feeds the premium guide and domain reading. AppendLinePositionAnalysis
            // computes its own analysis from the same primary hexagram.
            LinePositionAnalysis linePositions = _engine.Analyze(reading.Primary);
            PremiumDeepDiveAppender.AppendLinePositionGuide(sb, reading, linePositions);
            PremiumDeepDiveAppender.AppendDomainReading(sb, reading, linePositions);
        }

        AppendThemeDeepDive(sb, reading, themeLabel);

        if (PremiumReadingLibrary.Enabled)
        {
            PremiumDeepDiveAppender.AppendHexagramDomainDeepDive(sb, reading.Primary.No, themeLabel);
        }

        AppendAdvice(sb, reading);
        AppendClosing(sb);

        // AppendClosing ends with a newline, and TrimEnd removes it so the text ends on its last
        // sentence.
        return sb.ToString().TrimEnd();
    }

    private static void AppendOverview(StringBuilder sb, HexagramReading reading, string themeLabel, string name)
    {
        CastResult cast = reading.Cast;
        int changingCount = reading.ChangingLinePositions.Count;

        sb.AppendLine($"【総論（{themeLabel}）】");
        // The casting method is shown through ZhouyiCodes.Label, not as its raw value.
        sb.AppendLine($"{name}様のご相談を、{ZhouyiCodes.Label(cast.Method)}による立筮で読み解きます。");

        string question = reading.Subject.Question;
        // The question line is written only when the question has visible text, and it is trimmed
        // first.
        if (!string.IsNullOrWhiteSpace(question))
        {
            sb.AppendLine($"ご相談のテーマは「{question.Trim()}」です。このお気持ちを軸に、卦を読み解いていきます。");
        }

        // For two changing lines this reads "変爻は2つ出ました", followed by the framing text that
        // ReadingMaster returns for a count of 2.
        sb.AppendLine($"本卦は第{reading.Primary.No}卦「{reading.Primary.Name}（{reading.Primary.Reading}）」、変爻は{changingCount}つ出ました。{ReadingMaster.ChangingCountFraming(changingCount)}");
        // Only the date part of the timestamp is printed. Digital casts are marked as reproducible
        // by seed, and every other cast is marked as manual input.
        sb.AppendLine($"立筮日時：{cast.Timestamp:yyyy年M月d日}（{(cast.IsDigital ? "デジタル立筮・シードにより再現可能" : "手動入力")}／{ZhouyiCodes.Label(reading.InterpretationRuleSet)}）。");
        sb.AppendLine();
    }

    private static void AppendPrimaryMeaning(StringBuilder sb, HexagramReading reading)
    {
        Hexagram h = reading.Primary;

        sb.AppendLine("【本卦の意味】");
        // A blank ReadingNote adds nothing after the name.
        sb.AppendLine($"第{h.No}卦「{h.Name}（{h.Reading}）」{(string.IsNullOrWhiteSpace(h.ReadingNote) ? "" : "※" + h.ReadingNote)}".TrimEnd());
        sb.AppendLine($"キーワード：{h.Keyword}");
        sb.AppendLine($"卦辞：{ReadingMaster.HexagramStatementBody(h)}");
        if (!string.IsNullOrWhiteSpace(h.DaxiangSummary))
        {
            sb.AppendLine($"大象伝：{h.DaxiangSummary}");
        }
        sb.AppendLine(ReadingMaster.HexagramOverviewBody(h));
        // The lower element is passed first and the upper second, so swapping them would change
        // the relation text.
        sb.AppendLine($"上卦は{h.UpperTrigramName}（{h.UpperElement}）、下卦は{h.LowerTrigramName}（{h.LowerElement}）。{ReadingMaster.TrigramElementRelation(h.LowerElement, h.UpperElement)}");
        sb.AppendLine(ReadingMaster.FortuneScoreNote(h));
        sb.AppendLine();
    }

    private void AppendFocusLines(StringBuilder sb, HexagramReading reading)
    {
        // FocusResolver chooses the focus material from the reading and the master data. This
        // section prints its rule note, then whole-hexagram statements, then individual line
        // texts.
        FocusMaterial material = FocusResolver.Resolve(reading, _master);

        sb.AppendLine("【変爻と焦点爻辞】");
        sb.AppendLine(material.RuleNote);

        foreach (FocusStatementItem statement in material.Statements)
        {
            sb.AppendLine($"■ {statement.RoleLabel}：第{statement.Hexagram.No}卦「{statement.Hexagram.Name}（{statement.Hexagram.Reading}）」");
            sb.AppendLine(ReadingMaster.HexagramStatementBody(statement.Hexagram));
        }

        foreach (FocusLineItem item in material.Lines)
        {
            sb.AppendLine($"■ {item.PositionLabel}（{item.RoleLabel}・第{item.HexagramNo}卦「{item.HexagramName}」）");
            // A missing line record prints a not-found message rather than failing the whole
            // report.
            sb.AppendLine(item.Line is null ? "該当する爻辞データが見つかりませんでした。" : ReadingMaster.LineTextBody(item.Line));
        }

        sb.AppendLine();
    }

    private static void AppendFiveHexagramStructure(StringBuilder sb, HexagramReading reading)
    {
        Hexagram h = reading.Primary;

        sb.AppendLine("【五卦の構造（之卦・互卦・錯卦・綜卦）】");
        // With no changing lines the transformed hexagram is not described, because it equals the
        // primary.
        sb.AppendLine(reading.HasNoChangingLine
            ? $"・之卦：変爻が無いため、本卦「{h.Name}」と同一です。"
            : $"・之卦：第{reading.Transformed.No}卦「{reading.Transformed.Name}（{reading.Transformed.Reading}）」／{reading.Transformed.Keyword}。変化した後に向かう姿です。焦点爻辞とあわせて、状況がどこへ動こうとしているかを示します。");
        // The mutual and inverted hexagrams are compared by number with the primary, and a match
        // prints the self-referential wording instead of a second hexagram.
        sb.AppendLine(reading.Mutual.No == h.No
            ? $"・互卦：本卦「{h.Name}」自身と同一（自互卦。乾為天・坤為地のみに起こる性質です）。"
            : $"・互卦：第{reading.Mutual.No}卦「{reading.Mutual.Name}（{reading.Mutual.Reading}）」／{reading.Mutual.Keyword}。2・3・4爻と3・4・5爻から組む、物事の内側にある構造・隠れた事情を示します。");
        // The opposite hexagram is always printed in full, with no comparison against the primary.
        sb.AppendLine($"・錯卦：第{reading.Opposite.No}卦「{reading.Opposite.Name}（{reading.Opposite.Reading}）」／{reading.Opposite.Keyword}。全爻を反転した正反対の視点で、今の卦だけでは見えないもう一つの可能性を示します。");
        sb.AppendLine(reading.Inverted.No == h.No
            ? $"・綜卦：本卦「{h.Name}」自身と同一（自綜卦。上下対称の卦に起こる性質です）。"
            : $"・綜卦：第{reading.Inverted.No}卦「{reading.Inverted.Name}（{reading.Inverted.Reading}）」／{reading.Inverted.Keyword}。爻の並びを上下反転した、視点を変えたときに見える面です。相手や周囲からどう映るかの手がかりになります。");
        sb.AppendLine();
    }

    private void AppendLinePositionAnalysis(StringBuilder sb, HexagramReading reading)
    {
        LinePositionAnalysis analysis = _engine.Analyze(reading.Primary);
        int number = reading.Primary.No;

        sb.AppendLine("【爻位論】");
        sb.AppendLine("得位（陽爻が奇数位・陰爻が偶数位）・中（二爻五爻）・応（初四／二五／三上の組で陰陽が異なる）・比（隣り合う爻の陰陽が異なる）を、各爻の吉凶傾向の構造的な根拠として示します。");

        // Each line's entry is built from optional pieces, and an empty piece adds nothing. For
        // example, a yang line in position 5 that holds its proper place, is central and
        // corresponds with position 2 prints as "・<label>：陽・得位・中・<label of 2>と正応".
        foreach (LinePosition pos in analysis.Lines)
        {
            // A line is tagged as changing when its position appears in ChangingLinePositions.
            string changing = reading.ChangingLinePositions.Contains(pos.Position) ? "（変爻）" : "";
            string dignity = pos.IsProperPosition ? "得位" : "失位";
            string central = pos.IsCentral ? "・中" : "";
            string correspondence = pos.IsCorresponding
                ? $"・{ReadingMaster.PositionLabel(number, pos.CorrespondingPosition)}と正応"
                : $"・{ReadingMaster.PositionLabel(number, pos.CorrespondingPosition)}とは不応";
            // Supporting neighbours are joined with "、". When there are none, the 比 suffix is left
            // out entirely.
            string support = pos.SupportiveAdjacentPositions.Count > 0
                ? $"・{string.Join("、", pos.SupportiveAdjacentPositions.Select(p => ReadingMaster.PositionLabel(number, p)))}と比"
                : "";
            sb.AppendLine($"・{ReadingMaster.PositionLabel(number, pos.Position)}{changing}：{(pos.IsYang ? "陽" : "陰")}・{dignity}{central}{correspondence}{support}");
        }

        sb.AppendLine();
    }

    private void AppendThemeDeepDive(StringBuilder sb, HexagramReading reading, string themeLabel)
    {
        sb.AppendLine($"【テーマ別の深掘り（{themeLabel}）】");
        sb.AppendLine(ReadingMaster.ThemeFraming(themeLabel));

        // Theme text from the master provider takes priority. A null result falls back to text
        // synthesized from the primary hexagram.
        string? themed = ReadingMaster.ResolveCategoryText(_master, reading.Primary.No, themeLabel);
        sb.AppendLine(themed ?? ReadingMaster.SynthesizeThemeText(reading.Primary, themeLabel));

        if (!reading.HasNoChangingLine)
        {
            // The last changing position is the focus, so positions [2, 5] focus on 5. The
            // HasNoChangingLine check guards the ^1 index, which would throw on an empty list.
            int focusPosition = reading.ChangingLinePositions[^1];
            string? lineStage = _master.FindLineStageMeaning(focusPosition);
            // If the master data has no stage text for that position, the sentence is skipped.
            if (!string.IsNullOrWhiteSpace(lineStage))
            {
                sb.AppendLine($"変化の中心となる{ReadingMaster.PositionLabel(reading.Primary.No, focusPosition)}は、爻位としては「{lineStage}」の段階にあたります。");
            }
        }

        sb.AppendLine();
    }

    private static void AppendAdvice(StringBuilder sb, HexagramReading reading)
    {
        sb.AppendLine("【開運のヒント】");
        sb.AppendLine(reading.Primary.Advice);

        if (!reading.HasNoChangingLine)
        {
            // Advice points at the first changing position, while the theme section uses the last.
            // With [2, 5], advice cites position 2 and the theme section cites position 5.
            sb.AppendLine($"今回の変爻が示す変化を無理に押さえ込まず、{ReadingMaster.PositionLabel(reading.Primary.No, reading.ChangingLinePositions[0])}が示すところから順に整えていくと流れに乗りやすくなります。");
        }

        sb.AppendLine();
    }

    private static void AppendClosing(StringBuilder sb)
    {
        sb.AppendLine("【鑑定にあたって】");
        // The disclaimer comes from the default branding profile, not from the reading.
        sb.AppendLine(ZhouyiBranding.DefaultProfile.Disclaimer);
        // No blank line follows here, because this is the final section.
        sb.AppendLine("採用した立筮法・変爻解釈規則・立筮シードは、鑑定情報欄とPDFでご確認いただけます。");
    }
}
