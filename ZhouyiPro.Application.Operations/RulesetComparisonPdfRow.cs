namespace ZhouyiPro.Application.Operations;

/// <summary>ルールセット比較の 1 行分の材料。</summary>
public sealed record RulesetComparisonPdfRow(
    string CastMethodLabel,
    bool IsDigital,
    string ChangingLineRuleSetLabel,
    string PrimaryLabel,
    string TransformedLabel,
    string ChangingLinesLabel,
    string FocusLabel);
