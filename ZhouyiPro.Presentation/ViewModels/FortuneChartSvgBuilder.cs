/*
 * Builds two fixed-coordinate SVG strings for the fortune report by appending elements to a
 * StringBuilder. One is a line chart of 1-5 scores over months, the other a band of bars showing
 * the yang-line count of each monthly hexagram. Every number passes through F so the markup does
 * not depend on culture, and data text in the band chart passes through Esc.
 */
using System.Globalization;
using System.Text;
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Presentation.Models;

namespace ZhouyiPro.Presentation.ViewModels;

/// <summary>
/// SVG builders for the fortune report's monthly charts.
///
/// The charts are viewBox-based SVG strings with fixed coordinates, so that they draw the same on any display.
/// </summary>
public static class FortuneChartSvgBuilder
{
    private const string Navy = "#0C2236";
    private const string Gold = "#B08534";
    private const string Enji = "#8A2433";       // months with changing lines / highlighted month
    private const string Ink = "#1A1410";
    private const string Line = "#D8CDB6";
    private const string Washi = "#FBF7EE";

    /// <summary>Line chart of the monthly fortune scores (1-5); months with changing lines get a darker marker.</summary>
    public static string MonthlyFortuneTrendSvg(IReadOnlyList<MonthlyFortuneRow> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        // The plot area spans x 40-544 and y 40-186; each score step is 146/4 = 36.5 units, so
        // score 1 sits at y 186 and score 5 at y 40.
        const double plotW = 504, plotH = 146; // total 560 x 220
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(560)} {F(220)}' font-family='serif'>");
        sb.Append($"<text x='{F(40)}' y='18' font-size='12.5' font-weight='bold' fill='{Navy}'>月運の傾向スコア推移</text>");
        sb.Append($"<text x='{F(40)}' y='32' font-size='9' fill='{Ink}'>1から5の本製品独自の指標。丸印が濃い色の月は変爻あり。</text>");
        // 5 gridlines, equally spaced for scores "1"-"5"
        for (int level = 1; level <= 5; level++)
        {
            // Example: level 3 gives 40 + 146 - 2 × 36.5 = 113.
            var gy = 40 + plotH - (level - 1) * (plotH / 4d);
            sb.Append($"<line x1='{F(40)}' y1='{F(gy)}' x2='{F(544)}' y2='{F(gy)}' stroke='{Line}' stroke-width='0.4'/>");
            sb.Append($"<text x='{F(32)}' y='{F(gy + 3)}' text-anchor='end' font-size='9' fill='{Ink}'>{level}</text>");
        }
        // Gridlines are drawn even for an empty list, so the chart keeps its frame, with a message
        // in place of the line.
        if (points.Count == 0)
        {
            sb.Append($"<text x='{F(40)}' y='{F(40 + plotH / 2)}' font-size='10.5' fill='{Ink}'>月運データがありません</text>");
            sb.Append("</svg>");
            return sb.ToString();
        }
        // Points are spread evenly across the width: with 12 points last is 11 and the step is
        // 504/11 ≈ 45.8, so the final point lands at x 544, while a single point sits at x 40.
        var last = Math.Max(1, points.Count - 1);
        string PointX(int i) => F(40 + (last == 0 ? plotW / 2d : plotW * i / last));
        // Scores outside 1-5 are clamped onto the edge gridlines; score 4 maps to y 76.5.
        string PointY(int score) => F(40 + plotH - (Math.Clamp(score, 1, 5) - 1) * (plotH / 4d));
        var path = new StringBuilder();
        for (var i = 0; i < points.Count; i++)
        {
            path.Append(i == 0 ? "M" : "L").Append(PointX(i)).Append(',').Append(PointY(points[i].FortuneScore)).Append(' ');
        }
        sb.Append($"<path d='{path}' fill='none' stroke='{Navy}' stroke-width='2'/>");
        // Markers and month labels are appended after the path so they draw on top of the line;
        // labels sit at y 200, below the plot.
        for (var i = 0; i < points.Count; i++)
        {
            var row = points[i];
            var cx = PointX(i);
            var cy = PointY(row.FortuneScore);
            var stroke = row.HasChangingLines ? Enji : Navy;
            sb.Append($"<circle cx='{cx}' cy='{cy}' r='4' fill='{stroke}'/>");
            sb.Append($"<text x='{cx}' y='{F(200)}' text-anchor='middle' font-size='9' fill='{Ink}'>{row.Month}</text>");
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>Bar chart of the yang line count of each monthly hexagram, labelled with earthly branch and solar term;
    /// the month whose sequence index matches <paramref name="highlightSequenceIndex"/> is drawn in the highlight color.</summary>
    public static string MonthlyHexagramBandSvg(IReadOnlyList<MonthlyHexagram> months, int? highlightSequenceIndex = null)
    {
        ArgumentNullException.ThrowIfNull(months);
        // Each month takes a 44-unit slot (a 36-wide bar plus an 8-unit gap) after a 16-unit left
        // margin.
        var w = 32 + months.Count * 44d; // total width (12 months: 560) + height 148
        var h = 148d;
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(w)} {F(h)}' font-family='serif'>");
        sb.Append($"<text x='{F(16)}' y='20' font-size='12.5' font-weight='bold' fill='{Navy}'>十二消息卦（陽爻数の推移）</text>");
        for (var i = 0; i < months.Count; i++)
        {
            var m = months[i];
            var x = 16 + i * 44d;
            // Six yang lines give the full 60-unit bar, rising from baseline y 106 to y 46; three
            // yang lines give 30, with the top at y 76.
            var barH = 60 * m.YangLineCount / 6d;
            // A null highlight never equals an int, so no month is highlighted then.
            var fill = highlightSequenceIndex == m.SequenceIndex ? Enji : Navy;
            // The height is at least 1, so a month with no yang lines still shows a stub on the
            // baseline.
            sb.Append($"<rect x='{F(x)}' y='{F(106 - barH)}' width='{F(36)}' height='{F(Math.Max(barH, 1))}' fill='{fill}'/>");
            sb.Append($"<text x='{F(x + 18)}' y='{F(120)}' text-anchor='middle' font-size='9' fill='{Ink}'>{Esc(m.EarthlyBranch)}</text>");
            sb.Append($"<text x='{F(x + 18)}' y='{F(132)}' text-anchor='middle' font-size='8' fill='{Ink}'>{Esc(Trunc(m.SolarTerm, 4))}</text>");
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// Invariant culture keeps a period as the decimal mark whatever the system locale; at most one
    /// decimal is kept, so 40 becomes "40" and 76.5 stays "76.5".
    /// </summary>
    private static string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// The ampersand is replaced first so the entities added afterwards are not escaped again; null
    /// becomes an empty string.
    /// </summary>
    private static string Esc(string s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// A longer text keeps its first max characters and gains an ellipsis, so a six-character term
    /// shows four characters plus "…".
    /// </summary>
    private static string Trunc(string s, int max) => s.Length <= max ? s : s[..max] + "…";
}
