/*
 * Supplies the fixed labels and template sentences shared by the reading text. These cover theme
 * normalisation and legacy aliases, framing sentences, changing-line rule explanations, line
 * position and domain labels, and fallbacks from blank hexagram fields to other fields. It also
 * builds a five-element relation sentence: each trigram image is mapped to an element, and the
 * pair is tested for sameness, then generation and then overcoming in both directions. Every
 * member is a pure function of its arguments.
 */
using System.Collections.Generic;
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Core.Services;

namespace ZhouyiPro.Text;

/// <summary>
/// 読み解き本文で共有するラベル・定型文・五行の判定。
/// </summary>
internal static class ReadingMaster
{
    /// <summary>
    /// Maps current theme labels to older category names so lookups can retry. Themes without an
    /// older name give null.
    /// </summary>
    public static string? LegacyCategoryAlias(string theme) => theme switch
    {
        "恋愛・結婚" => "恋愛",
        "仕事・転職" => "仕事",
        "対人" => "人間関係",
        _ => null,
    };

    public static string NormalizeThemeLabel(string theme)
        => string.IsNullOrWhiteSpace(theme) ? "総合" : theme.Trim();

    /// <summary>
    /// The theme is tried as given first, then its legacy alias, and whitespace-only text counts as
    /// missing. For example, 対人 with no text retries 人間関係, and null means neither name had text.
    /// </summary>
    public static string? ResolveCategoryText(IHexagramMasterProvider master, int hexagramNo, string theme)
    {
        string? text = master.FindCategoryReading(hexagramNo, theme);
        if (!string.IsNullOrWhiteSpace(text)) return text;
        string? alias = LegacyCategoryAlias(theme);
        if (alias is not null)
        {
            text = master.FindCategoryReading(hexagramNo, alias);
            if (!string.IsNullOrWhiteSpace(text)) return text;
        }
        return null;
    }

    /// <summary>
    /// Trim matters when Advice is blank, because it removes the trailing space left by the
    /// template.
    /// </summary>
    public static string SynthesizeThemeText(Hexagram h, string themeLabel)
        => $"{themeLabel}の観点では、「{h.Keyword}」が今回のテーマです。{h.Summary} {h.Advice}".Trim();

    public static string ThemeFraming(string themeLabel) => themeLabel switch
    {
        "恋愛・結婚" or "恋愛" => "関係の距離感と、そこから先の一手を中心に読み解きます。",
        "仕事・転職" or "仕事" => "判断の材料、役割分担、進め方を中心に読み解きます。",
        "対人" or "人間関係" => "対話の姿勢と、相手との境界線の整え方を中心に読み解きます。",
        "金運" => "収支・契約・買い物の判断を中心に読み解きます。特定の投資・金融商品の助言ではありません。",
        "健康" => "生活リズムと養生の視点を中心に読み解きます。医療的な診断・治療の代わりではありません。",
        "今日" => "今日一日の過ごし方のヒントとして読み解きます。",
        _ => "現状・変化・内側の構造をあわせて読み解きます。",
    };

    /// <summary>
    /// Maps a trigram image to its element. An unknown image gives an empty string, which
    /// TrigramElementRelation reports as undeterminable.
    /// </summary>
    private static string WuXingOf(string trigramElement) => trigramElement switch
    {
        "天" or "沢" => "金",
        "雷" or "風" => "木",
        "水" => "水",
        "火" => "火",
        "地" or "山" => "土",
        _ => "",
    };

    /// <summary>
    /// This is the directional generating cycle 木→火→土→金→水→木, so argument order matters.
    /// </summary>
    private static bool Generates(string from, string to) => (from, to) switch
    {
        ("木", "火") or ("火", "土") or ("土", "金") or ("金", "水") or ("水", "木") => true,
        _ => false,
    };

    /// <summary>
    /// This is the directional overcoming cycle 木→土→水→火→金→木, and argument order matters here too.
    /// </summary>
    private static bool Overcomes(string from, string to) => (from, to) switch
    {
        ("木", "土") or ("土", "水") or ("水", "火") or ("火", "金") or ("金", "木") => true,
        _ => false,
    };

    /// <summary>
    /// Tests in order: same element, lower generates upper, upper generates lower, lower overcomes
    /// upper, upper overcomes lower. For example, 雷 below 火 gives 木 and 火, and Generates(木, 火)
    /// selects the sentence about inner force flowing outward.
    /// </summary>
    public static string TrigramElementRelation(string lowerSymbol, string upperSymbol)
    {
        string lower = WuXingOf(lowerSymbol);
        string upper = WuXingOf(upperSymbol);
        if (lower.Length == 0 || upper.Length == 0)
            return "五行の対応が判定できませんでした。";
        if (lower == upper)
            return "下卦・上卦とも五行は" + lower + "で、同気が重なる比和の関係です。";
        if (Generates(lower, upper))
            return $"下卦の{lower}が上卦の{upper}を生む相生の関係で、内側の力が外へ素直に流れ出やすい形です。";
        if (Generates(upper, lower))
            return $"上卦の{upper}が下卦の{lower}を生む相生の関係で、外側からの後押しを受けやすい形です。";
        if (Overcomes(lower, upper))
            return $"下卦の{lower}が上卦の{upper}を剋する相剋の関係で、内側の力が外側を抑えようとする緊張があります。";
        if (Overcomes(upper, lower))
            return $"上卦の{upper}が下卦の{lower}を剋する相剋の関係で、外側の圧力を受けやすい緊張があります。";
        return "五行の対応が判定できませんでした。";
    }

    public static string ChangingCountFraming(int count) => count switch
    {
        0 => "六爻に変化はなく、今の状態がそのまま続く落ち着いた局面です。",
        1 => "変化点は1つに絞られており、そこが今回のいちばんのポイントです。",
        2 => "変化点が2つ出ており、複数の要素が同時に動こうとしています。",
        3 => "半分の爻が動く大きな節目で、本卦から之卦へ移り変わること自体が焦点です。",
        4 => "多くの爻が動き、状況は大きく組み替わりつつあります。数少ない不動の部分に手がかりがあります。",
        5 => "ほぼ全ての爻が動く非常に大きな変化の局面です。残る1つの不動の爻が数少ない拠り所です。",
        6 => "六爻すべてが動く、この卦にとって最大級の変化です。",
        _ => "",
    };

    public static string RuleDescription(int count, ChangingLineRuleSet ruleSet, bool isQianKunSpecial)
    {
        // Rule sets are checked before the count. The transformed-statement rule ignores the
        // count, and the all-lines rule applies only with at least one changing line, so a count
        // of 0 falls through to the Zhu Xi text.
        if (ruleSet == ChangingLineRuleSet.TransformedPrimary)
            return "「之卦の卦辞を主とする」方式のため、変爻の数によらず之卦の卦辞を読みます。";
        if (ruleSet == ChangingLineRuleSet.AllChangingLines && count > 0)
            return $"「全変爻を読む」方式のため、変爻{count}つすべての爻辞を読みます。";
        // isQianKunSpecial matters only when the count is 6, and counts outside 0–6 give an empty
        // string.
        return count switch
        {
            0 => "変爻が無いため、朱熹式では本卦の卦辞を読みます。",
            1 => "変爻が1つのため、朱熹式ではその爻の爻辞を読みます。",
            2 => "変爻が2つのため、朱熹式では上の変爻を主、下の変爻を参考として読みます。",
            3 => "変爻が3つのため、朱熹式では本卦の卦辞を主、之卦の卦辞を参考として読みます。",
            4 => "変爻が4つのため、朱熹式では之卦に残る不変爻2つのうち下を主として読みます。",
            5 => "変爻が5つのため、朱熹式では之卦にただ1つ残る不変爻を読みます。",
            6 => isQianKunSpecial
                ? "六爻すべてが変化し、乾為天・坤為地に特有の用九・用六を読みます。"
                : "六爻すべてが変化したため、朱熹式では之卦の卦辞を読みます。",
            _ => "",
        };
    }

    /// <summary>
    /// Position 7 is the extra statement: 用九 for hexagram 1, 用六 for hexagram 2 and a generic label
    /// otherwise. Any other out-of-range value is shown as its number followed by 爻.
    /// </summary>
    public static string PositionLabel(int hexagramNo, int position) => position switch
    {
        1 => "初爻",
        2 => "二爻",
        3 => "三爻",
        4 => "四爻",
        5 => "五爻",
        6 => "上爻",
        7 => hexagramNo switch
        {
            1 => "用九",
            2 => "用六",
            _ => "特別爻",
        },
        _ => $"{position}爻",
    };

    /// <summary>
    /// When the paraphrase is blank, this falls back to Summary.
    /// </summary>
    public static string HexagramStatementBody(Hexagram h)
        => string.IsNullOrWhiteSpace(h.GuaCiParaphrase) ? h.Summary : h.GuaCiParaphrase;

    /// <summary>
    /// When Overview is blank, this falls back to Summary plus Advice, trimmed so that a blank
    /// Advice leaves no trailing space.
    /// </summary>
    public static string HexagramOverviewBody(Hexagram h)
        => string.IsNullOrWhiteSpace(h.Overview) ? (h.Summary + " " + h.Advice).Trim() : h.Overview;

    /// <summary>
    /// Builds three lines: the original, the yomikudashi, then the commentary (or the gist when
    /// commentary is blank). Verdicts are appended in parentheses only when there are any.
    /// </summary>
    public static string LineTextBody(LineText line)
    {
        string body = string.IsNullOrWhiteSpace(line.Commentary) ? line.Gist : line.Commentary;
        string verdicts = line.Verdicts.Count > 0
            ? "（伝統的評語：" + string.Join("・", line.Verdicts) + "）"
            : "";
        return $"原文「{line.Original}」\n書き下し：{line.Yomikudashi}\n{body}{verdicts}";
    }

    public static string FortuneScoreNote(Hexagram h)
    {
        // The basis gets its closing 。 only when present, so an empty basis leaves no stray
        // punctuation.
        string basis = string.IsNullOrWhiteSpace(h.FortuneScoreBasis) ? "" : h.FortuneScoreBasis + "。";
        return $"傾向指標（本製品独自）：{h.FortuneScore}/5。{basis}伝統的な吉凶の断定ではなく、本製品独自の目安としてお使いください。";
    }

    /// <summary>
    /// Positions outside 1–6, including 7, get an empty label, and the same holds for
    /// LineDomainDescription.
    /// </summary>
    public static string LineDomainLabel(int position) => position switch
    {
        1 => "始まり",
        2 => "現場",
        3 => "中間",
        4 => "岐路",
        5 => "責任",
        6 => "引退",
        _ => "",
    };

    public static string LineDomainDescription(int position) => position switch
    {
        1 => "物事に着手したばかりの、下地づくりの立場です。",
        2 => "下卦の中心にあり、現場に根づいて実務を担う立場です。",
        3 => "下卦の頂点にあり、次の段階へ移ろうとする過渡期・岐路の手前の立場です。",
        4 => "上卦の入口にあり、上位の立場に近づいたばかりで慎重さが求められる立場です。",
        5 => "上卦の中心にあり、全体を主導する責任ある立場です。",
        6 => "物事の極みにあり、退き際や次への引き継ぎを考える立場です。",
        _ => "",
    };

    /// <summary>
    /// Position 7 and any value above 3 map to the upper trigram.
    /// </summary>
    public static string TrigramNameAtPosition(Hexagram h, int position)
        => position > 3 ? h.UpperTrigramName : h.LowerTrigramName;
}
