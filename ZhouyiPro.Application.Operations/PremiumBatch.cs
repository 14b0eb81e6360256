/*
 * Planning for the premium batch export: which kinds of PDF to make (parsed from a comma list such
 * as "techo,diff,monthly"; blank means all three) and which customers to make them for. A customer
 * without a name is skipped, because every PDF is addressed to the customer by name.
 */
namespace ZhouyiPro.Application.Operations;

/// <summary>一括量産する PDF の種類。</summary>
public enum PremiumBatchKind
{
    Techo,
    Diff,
    Monthly,
}

public static class PremiumBatchKinds
{
    /// <summary>カンマ区切りの種類名（大文字小文字は問わない）を順に読む。空なら全種類。未知の名前は無視する。</summary>
    public static IReadOnlyList<PremiumBatchKind> Parse(string? text)
        => string.IsNullOrWhiteSpace(text)
            ? Enum.GetValues<PremiumBatchKind>()
            : text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(t => Enum.TryParse<PremiumBatchKind>(t, ignoreCase: true, out var kind) ? kind : (PremiumBatchKind?)null)
                .OfType<PremiumBatchKind>()
                .Distinct()
                .ToArray();
}

/// <summary>一括量産の対象と、対象外にした顧客。</summary>
public sealed record PremiumBatchSelection(
    IReadOnlyList<(string CustomerId, string DisplayName)> Targets,
    IReadOnlyList<string> SkippedNames);

public static class PremiumBatchPlanner
{
    public static PremiumBatchSelection SelectTargets(IEnumerable<(string CustomerId, string DisplayName)> customers)
    {
        var targets = new List<(string CustomerId, string DisplayName)>();
        var skipped = new List<string>();
        foreach (var customer in customers)
        {
            if (string.IsNullOrWhiteSpace(customer.DisplayName))
                skipped.Add($"（氏名未登録：{customer.CustomerId}）");
            else
                targets.Add((customer.CustomerId, customer.DisplayName.Trim()));
        }
        return new PremiumBatchSelection(targets, skipped);
    }
}
