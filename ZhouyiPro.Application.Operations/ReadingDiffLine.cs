using FortuneKit.Application.Customers;
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Core.Services;

namespace ZhouyiPro.Application.Operations;

/// <summary>前回鑑定と今回鑑定の差分の一行。</summary>
public sealed record ReadingDiffLine(
    string Label,
    string? Previous,
    string Current,
    bool Changed);
