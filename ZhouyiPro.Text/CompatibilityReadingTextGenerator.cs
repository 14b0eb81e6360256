/*
 * Formats a two-person compatibility reading by writing a fixed series of sections into one shared
 * StringBuilder: overall score, primary-hexagram comparison, five-element relation,
 * opposite/inverted pairing, themed scores, an optional premium deep dive, hints and a closing
 * disclaimer. Each section helper writes a bracketed heading, its body lines and a trailing blank
 * line, so the order of calls in Generate is the order of the text. The closing is the only
 * section without a trailing blank line, and Generate trims what remains at the end.
 */
using System.Text;
using ZhouyiPro.Application.Operations;
using ZhouyiPro.Application.Readings;
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Text.Library;

namespace ZhouyiPro.Text;

/// <summary>二人の本卦を比較し、総合所見・卦の比較・五行・綜卦錯卦・テーマ・ヒントの鑑定文へ整形する。</summary>
public sealed class CompatibilityReadingTextGenerator : ICompatibilityReadingTextGenerator
{
    public string Generate(ZhouyiCompatibilityResult compatibility)
    {
        // Checked once here, so the section helpers read members of the result without checking it
        // again.
        ArgumentNullException.ThrowIfNull(compatibility);

        StringBuilder sb = new();

        AppendOverall(sb, compatibility);
        AppendHexagramComparison(sb, compatibility);
        AppendElementRelation(sb, compatibility);
        AppendMirrorRelation(sb, compatibility);
        AppendThemes(sb, compatibility);

        // 上位プランの鑑定導線。
        if (PremiumReadingLibrary.Enabled)
        {
            // The deep dive is written after the themed scores and before the hints, and only
            // while the library flag is on; with it off, the hints follow the themes directly.
            PremiumDeepDiveAppender.AppendCompatibilityDeepDive(sb, compatibility);
        }

        AppendHints(sb, compatibility);
        AppendClosing(sb);

        // The closing's last AppendLine leaves a line break at the end, and TrimEnd removes it so
        // the text ends on the final sentence.
        return sb.ToString().TrimEnd();
    }

    /// <summary>総合点・見出し</summary>
    private static void AppendOverall(StringBuilder sb, ZhouyiCompatibilityResult c)
    {
        sb.AppendLine("【総合所見】");
        // 点数は「およそ」を付けて伝え、断定を避ける。
        sb.AppendLine($"{c.NameA}様と{c.NameB}様、相性筮による総合的な傾向はおよそ{c.OverallScore}点です。");

        // A missing or blank headline is skipped completely, so no empty line takes its place.
        if (!string.IsNullOrWhiteSpace(c.Headline))
        {
            sb.AppendLine(c.Headline);
        }

        sb.AppendLine();
    }

    /// <summary>本卦単位の比較（卦名・骨子・上下卦）</summary>
    private static void AppendHexagramComparison(StringBuilder sb, ZhouyiCompatibilityResult c)
    {
        // Only the primary hexagrams are compared here; the transformed hexagrams and changing
        // lines of each reading are not used in this section.
        Hexagram hexagramA = c.ReadingA.Primary;
        Hexagram hexagramB = c.ReadingB.Primary;

        sb.AppendLine("【本卦の比較】");
        sb.AppendLine(
            $"{c.NameA}様の直近の本卦は第{hexagramA.No}卦「{hexagramA.Name}（{hexagramA.Reading}）」／{hexagramA.Keyword}。");
        sb.AppendLine(
            $"{c.NameB}様の直近の本卦は第{hexagramB.No}卦「{hexagramB.Name}（{hexagramB.Reading}）」／{hexagramB.Keyword}。");
        sb.AppendLine(
            $"上卦・下卦は、{c.NameA}様が{hexagramA.UpperTrigramName}（{hexagramA.UpperElement}）と{hexagramA.LowerTrigramName}（{hexagramA.LowerElement}）、" +
            $"{c.NameB}様が{hexagramB.UpperTrigramName}（{hexagramB.UpperElement}）と{hexagramB.LowerTrigramName}（{hexagramB.LowerElement}）です。");
        sb.AppendLine();
    }

    /// <summary>五行の生剋関係</summary>
    private static void AppendElementRelation(StringBuilder sb, ZhouyiCompatibilityResult c)
    {
        sb.AppendLine("【五行の関係】");
        // A null or whitespace relation becomes a fixed "not calculated" sentence, and the caution
        // line after it is always written.
        sb.AppendLine(string.IsNullOrWhiteSpace(c.ElementRelation)
            ? "五行の生剋関係は算出されていません。"
            : c.ElementRelation);
        sb.AppendLine("五行の生剋は相性の優劣そのものではなく、力の伝わり方の傾向として捉えてください。");
        sb.AppendLine();
    }

    /// <summary>綜卦・錯卦の関係</summary>
    private static void AppendMirrorRelation(StringBuilder sb, ZhouyiCompatibilityResult c)
    {
        sb.AppendLine("【綜卦・錯卦の関係】");

        // Both flags can be true at once, and then both sentences appear; the fallback sentence is
        // written only when neither flag is set.
        bool hasMirrorRelation = false;

        if (c.IsOppositeHexagramPair)
        {
            sb.AppendLine("お二人の本卦は互いに錯卦（全爻反転）の関係にあります。物事の捉え方が正反対になりやすく、違いを補い合える組合せです。");
            hasMirrorRelation = true;
        }

        if (c.IsInvertedHexagramPair)
        {
            sb.AppendLine("お二人の本卦は互いに綜卦（上下反転）の関係にあります。同じ状況を異なる立場から見ている組合せで、視点を共有できるかが鍵になります。");
            hasMirrorRelation = true;
        }

        if (!hasMirrorRelation)
        {
            sb.AppendLine("お二人の本卦の間に、錯卦・綜卦のような直接の対応関係は見られません。それぞれの卦が示す個性を、そのまま尊重して読んでください。");
        }

        sb.AppendLine();
    }

    /// <summary>テーマ別スコアと所見</summary>
    private static void AppendThemes(StringBuilder sb, ZhouyiCompatibilityResult c)
    {
        sb.AppendLine("【テーマ別の傾向】");

        // An empty list yields a single fallback line instead of bullets.
        if (c.Themes.Count == 0)
        {
            sb.AppendLine("テーマ別のスコアは算出されていません。");
        }
        else
        {
            // 点数は「およそ」付きで明文化する。
            foreach (ZhouyiCompatibilityTheme theme in c.Themes)
            {
                // For example, a theme "仕事" with Score 72 and Grade "B" renders as
                // "・仕事：およそ72点（B）。" followed directly by its Comment.
                sb.AppendLine($"・{theme.Theme}：およそ{theme.Score}点（{theme.Grade}）。{theme.Comment}");
            }
        }

        sb.AppendLine();
    }

    /// <summary>実生活で試しやすい提案・注意点</summary>
    private static void AppendHints(StringBuilder sb, ZhouyiCompatibilityResult c)
    {
        sb.AppendLine("【関係を深めるヒント】");

        // With no notes, one generic piece of advice stands in, so the section is never empty.
        if (c.Notes.Count == 0)
        {
            sb.AppendLine("それぞれの本卦が示す持ち味を認め合い、違いを否定せず補い合う意識を持つと、関係はより安定します。");
        }
        else
        {
            foreach (string note in c.Notes)
            {
                sb.AppendLine($"・{note}");
            }
        }

        sb.AppendLine();
    }

    /// <summary>締め（非断定・エンタメ免責）</summary>
    private static void AppendClosing(StringBuilder sb)
    {
        sb.AppendLine("【鑑定にあたって】");
        // The branding profile's disclaimer comes first, then a fixed sentence saying the reading
        // does not rank the relationship.
        sb.AppendLine(ZhouyiBranding.DefaultProfile.Disclaimer);
        sb.AppendLine("本鑑定は相性の優劣を断定するものではなく、周易に基づく関係性の傾向を整理したものです。相手との関係を決めつけず、対話の参考としてお使いください。");
    }
}
