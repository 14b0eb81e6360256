/*
 * Builds four standalone SVG documents as strings from values that were already computed: a
 * five-hexagram board, a polarity map centred on the primary hexagram, a per-line position chart,
 * and a two-person compatibility chart. Each public method fixes its own viewBox size and appends
 * elements to one StringBuilder in paint order, so later shapes cover earlier ones. It then
 * returns the finished markup. All four share the palette constants and three helpers: F formats
 * numbers, Esc escapes element text, and Trunc shortens names. No state is kept between calls, so
 * the methods can run in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ZhouyiPro.Core.Domain;

namespace ZhouyiPro.Presentation.ViewModels;

/// <summary>
/// 可視化図表（卦象盤・五卦一望マップ・爻位論図・相性図）の SVG 生成。
/// すべて Core.Domain の既存値から描画し、外部ライブラリ・外部データに依存しない。
/// 値は XML エスケープする。
/// </summary>
public static class HexagramSvgBuilder
{
    // 配色。
    private const string Navy = "#0C2236";   // 紺碧玉。見出し・図の主色。
    private const string Gold = "#B08534";   // 金鉄茶。強調・変爻。
    private const string Enji = "#8A2433";   // 臙脂紅。本卦・変爻の強調。
    private const string Ink = "#1A1410";    // 濃墨。本文。
    /// <summary>
    /// Besides borders, this colour marks the inactive case in other charts, such as dashed
    /// non-matching links and non-corresponding lines.
    /// </summary>
    private const string Line = "#D8CDB6";   // 淡い境界線。
    private const string Washi = "#FBF7EE";  // 生成り白。
    private const string Soft = "#EFE6D0";   // 淡金の地。変爻行の強調。

    /// <summary>
    /// 卦象盤：本卦・之卦・互卦・錯卦・綜卦の五卦を横に並べ、六爻を示す SVG。
    /// 変爻行には網掛けを付け、本卦の変爻には老陽・老陰の印を付ける。
    /// </summary>
    public static string HexagramBoardSvg(HexagramReading reading)
    {
        ArgumentNullException.ThrowIfNull(reading);

        double totalW = 676;
        // The height works out to 18 + 165 + 76 = 259. The bars end at 66 + 5 * 19.5 + 15 = 178.5,
        // so the name row at boardTop + 16 = 199 sits clear below them.
        double topTitle = 18 + 165;          // タイトル行の高さ＋余白
        double boardTop = topTitle;          // 盤の上端
        double totalH = boardTop + 76;       // 盤の高さ（ラベル行＋爻行群）

        // Only the first two flags can enable changing-line shading. The mutual, opposite and
        // inverted columns never shade a row, even at a changing position.
        var entries = new (Hexagram Hex, string Label, bool Primary, bool Transformed)[]
        {
            (reading.Primary, "ホンカ", true, false),
            (reading.Transformed, "シカ", false, true),
            (reading.Mutual, "ゴカ", false, false),
            (reading.Opposite, "サクカ", false, false),
            (reading.Inverted, "ソウカ", false, false)
        };

        IReadOnlyList<int> changingLines = reading.ChangingLinePositions;

        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(totalW)} {F(totalH)}' font-family='serif'>");
        sb.Append($"<rect x='0' y='0' width='{F(totalW)}' height='{F(totalH)}' fill='#FFFFFF'/>");
        sb.Append($"<text x='{F(18)}' y='24' font-size='14' font-weight='bold' fill='{Navy}'>卦象盤</text>");
        sb.Append($"<text x='{F(18)}' y='42' font-size='10' fill='{Ink}'>本卦から見た五卦（本卦－之卦－互卦－錯卦－綜卦）の並び。網掛けは変爻の爻位を示す。</text>");

        for (int c = 0; c < entries.Length; c++)
        {
            var (hex, label, isPrimary, isTransformed) = entries[c];
            // Columns are 96 wide on a 128 pitch, which leaves a 32-unit gap. The last column
            // starts at 530, and its mark at 636 still fits inside the width of 676.
            double colX = 18 + (c * 128);

            // 列見出し（ラベル）。
            sb.Append($"<rect x='{F(colX)}' y='{F(44)}' width='{F(96)}' height='18' rx='3' fill='{Navy}'/>");
            sb.Append($"<text x='{F(colX + 48)}' y='{F(57)}' text-anchor='middle' font-size='10.5' fill='#FFFFFF'>{Esc(label)}</text>");

            // 爻群を上爻（6）から初爻（1）へ、上から順に積む。
            for (int pos = 6; pos >= 1; pos--)
            {
                int rowIndex = 6 - pos;
                double rowY = 66 + (rowIndex * 19.5);
                bool changing = changingLines.Contains(pos) && (isPrimary || isTransformed);

                string rowFill = changing ? Soft : "#FFFFFF";
                // The background rectangle is appended before the bar so the shading stays behind
                // it. It starts 1.5 above the 15-high bar and is 18 high, so it shows 1.5 above
                // and below.
                sb.Append($"<rect x='{F(colX)}' y='{F(rowY - 1.5)}' width='{F(96)}' height='{F(18)}' fill='{rowFill}'/>");

                string mainColor = changing ? Enji : Navy;
                if (hex.IsYang(pos))
                {
                    sb.Append($"<rect x='{F(colX)}' y='{F(rowY)}' width='{F(96)}' height='{F(15)}' fill='{mainColor}'/>");
                }
                else
                {
                    double segW = 41;
                    // A yin line is two 41-wide segments around a 14 gap: 41 + 14 + 41 = 96. This
                    // matches the full width of a yang bar.
                    sb.Append($"<rect x='{F(colX)}' y='{F(rowY)}' width='{F(segW)}' height='{F(15)}' fill='{mainColor}'/>");
                    sb.Append($"<rect x='{F(colX + segW + 14)}' y='{F(rowY)}' width='{F(segW)}' height='{F(15)}' fill='{mainColor}'/>");
                }

                // 本卦の変爻行には印を付す。
                if (isPrimary && changingLines.Contains(pos))
                {
                    // A mark is drawn only for OldYang or OldYin. A changing position that holds
                    // any other value gets shading but no mark.
                    LineValue v = reading.Cast.Lines[pos - 1]; // 爻位 1..6 を添字 0..5 に対応させる。

                    // 爻棒の右側に印（金の丸＝老陽、バツ＝老陰）を描く。
                    double tx = colX + 96 + 10;
                    double ty = rowY + 7.5;
                    if (v == LineValue.OldYang)
                        sb.Append($"<circle cx='{F(tx)}' cy='{F(ty)}' r='5.5' fill='none' stroke='{Gold}' stroke-width='2'/>");
                    else if (v == LineValue.OldYin)
                    {
                        sb.Append($"<line x1='{F(tx - 5)}' y1='{F(ty - 5)}' x2='{F(tx + 5)}' y2='{F(ty + 5)}' stroke='{Gold}' stroke-width='2'/>");
                        sb.Append($"<line x1='{F(tx - 5)}' y1='{F(ty + 5)}' x2='{F(tx + 5)}' y2='{F(ty - 5)}' stroke='{Gold}' stroke-width='2'/>");
                    }
                }
            }

            // 卦番号と卦名（盤下）。
            double labelY = (boardTop + 16);
            sb.Append($"<circle cx='{F(colX + 12)}' cy='{F(labelY)}' r='11' fill='{Navy}'/>");
            sb.Append($"<text x='{F(colX + 12)}' y='{F(labelY + 4)}' text-anchor='middle' font-size='11' fill='#FFFFFF'>{hex.No}</text>");
            sb.Append($"<text x='{F(colX + 28)}' y='{F(labelY + 4)}' font-size='12.5' font-weight='bold' fill='{Navy}'>{Esc(Trunc(hex.Name, 6))}</text>");
            sb.Append($"<text x='{F(colX)}' y='{F(labelY + 22)}' font-size='9.5' fill='{Ink}'>{Esc(Trunc(hex.Reading, 12))}</text>");
        }

        // The legend is drawn at 259 - 6 = 253, the bottom of the canvas.
        sb.Append($"<text x='{F(18)}' y='{F(totalH - 6)}' font-size='9' fill='{Ink}'>丸印＝老陽（変じて陰へ）　バツ印＝老陰（変じて陽へ）</text>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// 五卦一望マップ：左から錯卦・互卦・本卦・之卦・綜卦の順に列を並べ、本卦を中央に置く。
    /// 各列は上爻から初爻へ爻棒を積む。
    /// 各爻位で本卦と陰陽が一致する行を実線、異なる行を破線で本卦の列と結ぶ。
    /// </summary>
    public static string FiveHexagramMapSvg(HexagramReading reading)
    {
        ArgumentNullException.ThrowIfNull(reading);

        double totalW = 618;
        double colW = 118; // 列幅。
        double barW = 84;  // 爻棒の幅。
        double barH = 13;  // 爻棒の高さ。
        double topGrid = 74; // 爻棒上端。
        // The bars span 6 * 16.6 = 99.6 units, so gridBottom is 173.6. The legend then falls at
        // 225.6 and the total height is 251.6.
        double gridBottom = topGrid + (6 * 16.6); // 爻棒群の下端。
        double legendY = gridBottom + 52;
        double totalH = gridBottom + 78;

        // The primary hexagram must stay at index 2, because the connector loop anchors every line
        // at BarCenterX(2). Reordering this array means changing that index too.
        var cols = new (Hexagram Hex, string Label, bool IsPrimary)[]
        {
            (reading.Opposite, "サクカ", false),
            (reading.Mutual, "ゴカ", false),
            (reading.Primary, "ホンカ", true),
            (reading.Transformed, "シカ", false),
            (reading.Inverted, "ソウカ", false)
        };

        // 列 i の爻棒のセンターX、爻位(1..6)の行上端Y、列 i の左端X。
        double BarCenterX(int i) => ColX(i) + (barW / 2);
        double RowY(int pos) => topGrid + ((6 - pos) * 16.6);
        double ColX(int i) => 14 + (i * colW);

        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(totalW)} {F(totalH)}' font-family='serif'>");
        sb.Append($"<rect x='0' y='0' width='{F(totalW)}' height='{F(totalH)}' fill='#FFFFFF'/>");
        sb.Append($"<text x='{F(14)}' y='22' font-size='14' font-weight='bold' fill='{Navy}'>五卦一望マップ</text>");
        sb.Append($"<text x='{F(14)}' y='38' font-size='9.5' fill='{Ink}'>本卦を中央に、錯卦・互卦・之卦・綜卦を並べ、同じ爻位の陰陽が一致する行を実線、異なる行を破線で結ぶ図です。</text>");

        // 1) 非本卦と本卦の接続線（同じ陰陽＝実線、異なる陰陽＝破線）。
        for (int i = 0; i < cols.Length; i++)
        {
            var (hex, _, isPrimary) = cols[i];
            if (isPrimary)
                continue;

            for (int pos = 1; pos <= 6; pos++) // 初爻(1) から 上爻(6)
            {
                // Each connector runs at the vertical middle of its row's bar, for example RowY(6)
                // + 6.5 = 80.5 for the top line.
                double rowY = RowY(pos) + (barH / 2);
                bool sameYang = hex.IsYang(pos) == reading.Primary.IsYang(pos);
                string lineColor = sameYang ? Navy : Line;
                string lineStyle = sameYang ? "" : " stroke-dasharray='3,3'";
                // Connectors are drawn before any column, as straight lines from the primary
                // centre to the other column's centre. A line to column 0 passes through column 1.
                // The white column backgrounds painted in step 2 hide it there, so each link shows
                // only in the 26-unit gaps between columns.
                sb.Append($"<line x1='{F(BarCenterX(2))}' y1='{F(rowY)}' x2='{F(BarCenterX(i))}' y2='{F(rowY)}' stroke='{lineColor}' stroke-width='1.3'{lineStyle}/>");
            }
        }

        // 2) 列の爻棒群。本卦の列は見出しと爻棒を強調色にする。
        for (int i = 0; i < cols.Length; i++)
        {
            var (hex, label, isPrimary) = cols[i];
            double colX = ColX(i);

            // 各列の地。
            sb.Append($"<rect x='{F(colX - 4)}' y='{F(40)}' width='{F(barW + 8)}' height='{F(gridBottom - topGrid + 44)}' fill='#FFFFFF'/>");

            // 列見出し。
            string headFill = isPrimary ? Enji : Navy;
            sb.Append($"<rect x='{F(colX)}' y='{F(52)}' width='{F(barW)}' height='18' rx='3' fill='{headFill}'/>");
            sb.Append($"<text x='{F(colX + (barW / 2))}' y='{F(65)}' text-anchor='middle' font-size='10.5' fill='#FFFFFF'>{Esc(label)}</text>");

            // 爻棒。上爻→初爻。
            for (int pos = 6; pos >= 1; pos--)
            {
                double rowY = RowY(pos);
                // A white rectangle clears each row before its bar is drawn, so a line never shows
                // through the middle gap of a yin bar.
                sb.Append($"<rect x='{F(colX)}' y='{F(rowY - 1.5)}' width='{F(barW)}' height='{F(barH + 3)}' fill='#FFFFFF'/>");
                string mainColor = isPrimary ? Enji : Navy;
                if (hex.IsYang(pos))
                {
                    sb.Append($"<rect x='{F(colX)}' y='{F(rowY)}' width='{F(barW)}' height='{F(barH)}' fill='{mainColor}'/>");
                }
                else
                {
                    // Here the segments are (84 - 12) / 2 = 36 wide around a 12 gap, so the total
                    // again equals the yang width of 84.
                    double segW = (barW - 12) / 2;
                    sb.Append($"<rect x='{F(colX)}' y='{F(rowY)}' width='{F(segW)}' height='{F(barH)}' fill='{mainColor}'/>");
                    sb.Append($"<rect x='{F(colX + segW + 12)}' y='{F(rowY)}' width='{F(segW)}' height='{F(barH)}' fill='{mainColor}'/>");
                }
            }

            // 卦番号と卦名（盤下）。
            double labelY = gridBottom + 16;
            // The number circle reuses the heading colour, so the primary column is marked in Enji
            // both above and below its bars.
            sb.Append($"<circle cx='{F(colX + 11)}' cy='{F(labelY)}' r='10' fill='{headFill}'/>");
            sb.Append($"<text x='{F(colX + 11)}' y='{F(labelY + 3.5)}' text-anchor='middle' font-size='10' fill='#FFFFFF'>{hex.No}</text>");
            sb.Append($"<text x='{F(colX)}' y='{F(labelY + 22)}' font-size='10.5' font-weight='bold' fill='{Navy}'>{Esc(Trunc(hex.Name, 6))}</text>");
        }

        // 凡例（接続線の意味）。
        // The legend samples copy the connector styles: solid Navy for matching polarity, and
        // dashed Line for differing polarity.
        sb.Append($"<line x1='{F(14)}' y1='{F(legendY - 3)}' x2='{F(40)}' y2='{F(legendY - 3)}' stroke='{Navy}' stroke-width='1.6'/>");
        sb.Append($"<text x='{F(46)}' y='{F(legendY)}' font-size='9.5' fill='{Ink}'>陰陽が一致</text>");
        sb.Append($"<line x1='{F(14 + 150)}' y1='{F(legendY - 3)}' x2='{F(14 + 150 + 26)}' y2='{F(legendY - 3)}' stroke='{Line}' stroke-width='1.3' stroke-dasharray='3,3'/>");
        sb.Append($"<text x='{F(14 + 150 + 32)}' y='{F(legendY)}' font-size='9.5' fill='{Ink}'>陰陽が異なる</text>");
        sb.Append($"<text x='{F(14)}' y='{F(totalH - 8)}' font-size='8.5' fill='{Ink}'>※ 本図は本製品独自の可視化であり、特定流派固有の図法ではありません。</text>");

        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// 爻位論図：六つの爻を上爻から初爻へ六段に並べ、陰陽・得位失位・中・応・比を記号化する SVG。
    /// </summary>
    public static string LinePositionSvg(HexagramReading reading, LinePositionAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(reading);
        ArgumentNullException.ThrowIfNull(analysis);

        double w = 620;

        double rowBase = 50;
        double totalH = 282;

        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(w)} {F(totalH)}' font-family='serif'>");
        sb.Append($"<text x='{F(16)}' y='24' font-size='14' font-weight='bold' fill='{Navy}'>爻位論（第{reading.Primary.No}卦）</text>");
        sb.Append($"<text x='{F(16)}' y='40' font-size='9.5' fill='{Ink}'>陰陽・得位失位・中（二爻五爻）・応（初四／二五／三上）・比（隣接爻）</text>");

        sb.Append($"<line x1='{F(16)}' y1='{F(rowBase)}' x2='{F(w - 16)}' y2='{F(rowBase)}' stroke='{Line}' stroke-width='1'/>");

        // 行は上爻(6) から 初爻(1) の順で、卦図の見た目に合わせて並べる。
        var sorted = analysis.Lines.OrderByDescending(l => l.Position).ToList();
        for (int i = 0; i < sorted.Count; i++)
        {
            var line = sorted[i];
            double rY = 58 + (i * 34); // 行上端。

            // 背景は変爻行をわずかに強調する。
            string rowFill = reading.ChangingLinePositions.Contains(line.Position)
                ? Soft
                : (i % 2 == 1 ? Washi : "#FFFFFF");
            sb.Append($"<rect x='{F(16)}' y='{F(rY - 6)}' width='{F(w - 32)}' height='{F(30)}' fill='{rowFill}'/>");
            sb.Append($"<circle cx='{F(16 + 14)}' cy='{F(rY + 8)}' r='12' fill='{Navy}'/>");
            sb.Append($"<text x='{F(16 + 14)}' y='{F(rY + 12)}' text-anchor='middle' font-size='11' fill='#FFFFFF'>{line.Position}</text>");

            // 陰陽棒。
            double barX = 16 + 44;
            // Both forms are 28 wide: a yang bar is solid, and a yin bar is 12 + 4 gap + 12.
            if (line.IsYang)
                sb.Append($"<rect x='{F(barX)}' y='{F(rY + 2)}' width='28' height='9' fill='{Navy}'/>");
            else
            {
                sb.Append($"<rect x='{F(barX)}' y='{F(rY + 2)}' width='12' height='9' fill='{Navy}'/>");
                sb.Append($"<rect x='{F(barX + 16)}' y='{F(rY + 2)}' width='12' height='9' fill='{Navy}'/>");
            }

            // 得位・失位。
            string posLabel = line.IsProperPosition ? "得位" : "失位";
            string posColor = line.IsProperPosition ? Navy : Ink;
            sb.Append($"<text x='{F(106)}' y='{F(rY + 11)}' font-size='11.5' font-weight='bold' fill='{posColor}'>{Esc(posLabel)}</text>");

            // 中の印（二爻・五爻）。
            if (line.IsCentral)
            {
                sb.Append($"<circle cx='{F(106 + 60)}' cy='{F(rY + 6)}' r='7' fill='none' stroke='{Gold}' stroke-width='2'/>");
                sb.Append($"<text x='{F(106 + 60)}' y='{F(rY + 10)}' text-anchor='middle' font-size='9.5' fill='{Gold}'>中</text>");
            }

            // 応（応爻の位置と正応・不応）。
            double correspX = 106 + 110;
            // The corresponding position number is always drawn. When the pair does not
            // correspond, it is drawn faded in Line colour with the 不応 label.
            string correspColor = line.IsCorresponding ? Navy : Line;
            sb.Append($"<circle cx='{F(correspX)}' cy='{F(rY + 6)}' r='10' fill='none' stroke='{correspColor}' stroke-width='2'/>");
            sb.Append($"<text x='{F(correspX)}' y='{F(rY + 10)}' text-anchor='middle' font-size='10' fill='{correspColor}'>{line.CorrespondingPosition}</text>");
            sb.Append($"<text x='{F(correspX + 16)}' y='{F(rY + 10)}' font-size='9' fill='{correspColor}'>{(line.IsCorresponding ? "正応" : "不応")}</text>");

            // 比（隣接爻の支援）。
            double supX = correspX + 80;
            sb.Append($"<text x='{F(supX)}' y='{F(rY + 10)}' font-size='9.5' fill='{Ink}'>比</text>");
            // The circle turns gold when there is at least one supportive neighbour, and the white
            // text inside shows how many.
            sb.Append($"<circle cx='{F(supX + 22)}' cy='{F(rY + 6)}' r='9' fill='{(line.SupportiveAdjacentPositions.Count > 0 ? Gold : Line)}'/>");
            sb.Append($"<text x='{F(supX + 22)}' y='{F(rY + 10)}' text-anchor='middle' font-size='10' fill='#FFFFFF'>{line.SupportiveAdjacentPositions.Count}</text>");

            // 行下の境界線。
            sb.Append($"<line x1='{F(16)}' y1='{F(rY + 34 - 10)}' x2='{F(w - 16)}' y2='{F(rY + 34 - 10)}' stroke='{Line}' stroke-width='0.5'/>");
        }

        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// 相性図：二人の本卦を左右に並べた盤と、テーマ別スコアの棒グラフの SVG。
    /// </summary>
    public static string CompatibilitySvg(ZhouyiCompatibilityResult compatibility)
    {
        ArgumentNullException.ThrowIfNull(compatibility);

        double w = 560;
        double boardW = 90;
        double boardTop = 44;
        double barH = 13;
        double barGap = 4;
        // Each bar takes barH + barGap = 17 units, so boardBottom is 44 + 6 * 17 = 146 and the
        // theme rows start at 206.
        double boardBottom = boardTop + (6 * (barH + barGap));
        double themeTop = boardBottom + 60;
        var themes = compatibility.Themes;
        // At least one row height is reserved even when there are no themes, so the fallback
        // message still fits. In that case the height is 206 + 30 + 20 = 256.
        double themeH = Math.Max(themes.Count, 1) * 30;
        double totalH = themeTop + themeH + 20;

        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(w)} {F(totalH)}' font-family='serif'>");
        sb.Append($"<text x='{F(16)}' y='22' font-size='13.5' font-weight='bold' fill='{Navy}'>相性　{Esc(Trunc(compatibility.NameA, 8))}　と　{Esc(Trunc(compatibility.NameB, 8))}</text>");

        // 二人の盤（本卦のみ）。
        AppendCompatBoard(sb, compatibility.ReadingA.Primary, 60, boardTop, boardW, barH, barGap);
        // The two boards are 90 wide at x = 60 and x = 340, and each name is printed under its
        // board's left edge.
        AppendCompatBoard(sb, compatibility.ReadingB.Primary, 340, boardTop, boardW, barH, barGap);
        sb.Append($"<text x='{F(60)}' y='{F(boardBottom + 20)}' font-size='11' font-weight='bold' fill='{Navy}'>{Esc(Trunc(compatibility.ReadingA.Primary.Name, 6))}</text>");
        sb.Append($"<text x='{F(340)}' y='{F(boardBottom + 20)}' font-size='11' font-weight='bold' fill='{Navy}'>{Esc(Trunc(compatibility.ReadingB.Primary.Name, 6))}</text>");

        // テーマ別評点。
        sb.Append($"<text x='{F(16)}' y='{F(themeTop - 12)}' font-size='11.5' fill='{Navy}'>テーマ別の傾向（総合スコア {compatibility.OverallScore}）</text>");
        if (themes.Count == 0)
            sb.Append($"<text x='{F(16)}' y='{F(themeTop + 10)}' font-size='10' fill='{Ink}'>テーマ別スコアは算出されていません。</text>");
        else
        {
            for (int i = 0; i < themes.Count; i++)
            {
                var th = themes[i];
                double ty = themeTop + (i * 30);
                sb.Append($"<text x='{F(16)}' y='{F(ty + 12)}' font-size='10.5' fill='{Ink}'>{Esc(Trunc(th.Theme, 6))}</text>");
                double barX = 92;
                sb.Append($"<rect x='{F(barX)}' y='{F(ty + 2)}' width='{F(260)}' height='14' fill='{Washi}' stroke='{Line}' stroke-width='0.6'/>");
                // Only the bar length is clamped to 0..100; the number printed beside it is the
                // raw score. A score of 75 gives 260 * 75 / 100 = 195 units.
                double fillW = 260 * Math.Clamp(th.Score, 0, 100) / 100.0;
                sb.Append($"<rect x='{F(barX)}' y='{F(ty + 2)}' width='{F(fillW)}' height='14' fill='{Navy}'/>");
                sb.Append($"<text x='{F(barX + 260 + 8)}' y='{F(ty + 13)}' font-size='10' fill='{Ink}'>{th.Score}</text>");
            }
        }

        sb.Append("</svg>");
        return sb.ToString();
    }

    private static void AppendCompatBoard(StringBuilder sb, Hexagram hex, double x, double top, double barW, double barH, double barGap)
    {
        for (int pos = 6; pos >= 1; pos--)
        {
            double rowY = top + ((6 - pos) * (barH + barGap));
            if (hex.IsYang(pos))
                sb.Append($"<rect x='{F(x)}' y='{F(rowY)}' width='{F(barW)}' height='{F(barH)}' fill='{Navy}'/>");
            else
            {
                double seg = (barW - 12) / 2;
                sb.Append($"<rect x='{F(x)}' y='{F(rowY)}' width='{F(seg)}' height='{F(barH)}' fill='{Navy}'/>");
                sb.Append($"<rect x='{F(x + seg + 12)}' y='{F(rowY)}' width='{F(seg)}' height='{F(barH)}' fill='{Navy}'/>");
            }
        }
    }

    /// <summary>
    /// The format keeps at most one decimal, for example 173.6 → "173.6" and 4.0 → "4". The
    /// invariant culture keeps the period as the decimal separator in every locale, which SVG
    /// number syntax needs.
    /// </summary>
    private static string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null becomes an empty string. The ampersand is replaced first, so the entities added for
    /// &lt; and &gt; are not escaped a second time. This helper is used only for element text.
    /// </summary>
    private static string Esc(string s) =>
        (s ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// Length is counted in UTF-16 code units, and a truncated result is one longer than max:
    /// "ABCDEFGH" with max 6 becomes "ABCDEF…".
    /// </summary>
    private static string Trunc(string s, int max) => s.Length > max ? s[..max] + "…" : s;
}
