/*
 * Supplies the deterministic numbers behind the seeded casts. NextUInt64 advances a 64-bit counter
 * and scrambles it, and NextInt turns that output into an unbiased integer below a bound.
 * Instances hold mutable state, and each provider's Cast creates its own.
 */
using System;

namespace ZhouyiPro.Core.Services.Casting;

/// <summary>
/// 立筮用決定論的擬似乱数。SplitMix64（Steele・Lea・Flood / Java SplittableRandom と
/// 同一の定数列。64bit状態・単一取り出し・周期2^64）。
/// </summary>
/// <remarks>
/// 同じseedを指定すれば常に同じ乱数列（すなわち同じ爻）が返る。
/// </remarks>
internal sealed class SplitMix64
{
    private ulong _state;

    /// <summary>
    /// Negative seeds are reinterpreted as their two's-complement bits, so every long maps to a
    /// distinct start state.
    /// </summary>
    public SplitMix64(long seed) => _state = unchecked((ulong)seed);

    /// <summary>次の64bit値（Steele・Lea・Flood / Java SplittableRandomの変異式＋ビットミキサー式の正規形）。</summary>
    public ulong NextUInt64()
    {
        _state += 0x9E3779B97F4A7C15UL;                    // 変異定数（Weyl系列の増分＝0x9E3779B97F4A7C15）
        var z = _state;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;         // ビットミキサー（Stafford variant 13＝0xBF58476D1CE4E5B9）
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;         // ビットミキサー（同上＝0x94D049BB133111EB）
        return z ^ (z >> 31);
    }

    /// <summary>拒否法による一様draw（modulo biasの排除）。</summary>
    public int NextInt(int maxExclusive)
    {
        if (maxExclusive <= 0) throw new ArgumentOutOfRangeException(nameof(maxExclusive));
        var bound = unchecked((ulong)maxExclusive);
        // threshold equals 2^64 mod bound, so the accepted range is a whole multiple of bound. For
        // example, bound 6 gives threshold 4, so raw values 0–3 are drawn again.
        var threshold = (ulong.MaxValue - bound + 1UL) % bound;    // 採らない値の上限
        ulong r;
        do r = NextUInt64();
        while (r < threshold);
        return unchecked((int)(r % bound));
    }
}
