/*
 * Rebuilds six line values from a hexagram and one changing position. Every line keeps the
 * hexagram's polarity, and only the named position is made old. For example, a yang line at
 * position 3 with changing position 3 gives OldYang at index 2, while every other yang line
 * becomes YoungYang.
 */
using System;
using System.Collections.Generic;
using ZhouyiPro.Core.Domain;

namespace ZhouyiPro.Core.Services.Casting;

/// <summary>
/// 略筮・八卦自動抽出の共有回復ロジック。本卦と変爻の情報から六爻の爻値列を組み直す:
/// 指定の変爻は陽爻なら<see cref="LineValue.OldYang"/>（老陽/9）、
/// 陰爻なら<see cref="LineValue.OldYin"/>（老陰/6）、
/// それ以外の爻は<see cref="LineValue.YoungYang"/>（少陽/7）/
/// <see cref="LineValue.YoungYin"/>（少陰/8）に置く。
/// </summary>
public static class RyakuzeiRecovery
{
    /// <param name="hexagram">本卦（master正本由来）。</param>
    /// <param name="changingLinePosition">変爻の爻位（1=初爻〜6=上爻）。</param>
    public static IReadOnlyList<LineValue> Recover(Hexagram hexagram, int changingLinePosition)
    {
        ArgumentNullException.ThrowIfNull(hexagram);
        if (changingLinePosition is < 1 or > 6)
            throw new ArgumentOutOfRangeException(
                nameof(changingLinePosition), changingLinePosition, "変爻の爻位は1〜6の範囲で指定する。");

        var result = new LineValue[6];
        for (var p = 1; p <= 6; p++)
        {
            var isYang = hexagram.IsYang(p);
            // Index p − 1 holds position p, so index 0 is the bottom line.
            result[p - 1] = p == changingLinePosition
                ? (isYang ? LineValue.OldYang : LineValue.OldYin)
                : (isYang ? LineValue.YoungYang : LineValue.YoungYin);
        }
        return result;
    }
}
