/*
 * Chooses which hexagram statements or line texts a reading should focus on, based on the
 * reading's FocusRule. Resolve builds a rule note from the number of changing lines, the
 * interpretation rule set and the Qian/Kun all-changing flag. It then returns either statements or
 * line items, never both. Line items are looked up one by one in the master provider from the
 * reading's FocusTargets positions. Each item's role label is chosen by its index in that list, so
 * the order of FocusTargets decides which line is labelled main and which is labelled reference.
 */
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Core.Services;

namespace ZhouyiPro.Text;

/// <summary>焦点として読む卦辞の1件。</summary>
internal sealed record FocusStatementItem(Hexagram Hexagram, string RoleLabel);

/// <summary>焦点として読む爻辞の1件。</summary>
internal sealed record FocusLineItem(
    int HexagramNo,
    string HexagramName,
    int Position,
    string PositionLabel,
    string RoleLabel,
    LineText? Line);

/// <summary>焦点の規則説明と、読むべき卦辞・爻辞の一式。</summary>
internal sealed record FocusMaterial(
    string RuleNote,
    IReadOnlyList<FocusStatementItem> Statements,
    IReadOnlyList<FocusLineItem> Lines);

/// <summary>鑑定の焦点規則から、読むべき卦辞・爻辞を決める。</summary>
internal static class FocusResolver
{
    public static FocusMaterial Resolve(HexagramReading reading, IHexagramMasterProvider master)
    {
        // The count comes from ChangingLinePositions, not FocusTargets; it drives the rule note
        // and the three-changing-lines branch below.
        int changingCount = reading.ChangingLinePositions.Count;
        string ruleNote = ReadingMaster.RuleDescription(changingCount, reading.InterpretationRuleSet, reading.IsQianKunAllChanging);
        // The rule set changes only the changing-line labels; it does not change which case is
        // taken.
        bool isZhuXi = reading.InterpretationRuleSet == ChangingLineRuleSet.ZhuXi;

        switch (reading.FocusRule)
        {
            case FocusRule.PrimaryHexagramStatement:
                // With exactly three changing lines, both statements are returned, the primary
                // first as main and the transformed as reference; any other count under this rule
                // yields the primary statement alone.
                if (changingCount == 3)
                {
                    return new FocusMaterial(
                        ruleNote,
                        new[]
                        {
                            new FocusStatementItem(reading.Primary, "主（本卦）"),
                            new FocusStatementItem(reading.Transformed, "従（之卦・参考）"),
                        },
                        Array.Empty<FocusLineItem>());
                }

                return new FocusMaterial(
                    ruleNote,
                    new[] { new FocusStatementItem(reading.Primary, "本卦") },
                    Array.Empty<FocusLineItem>());
            case FocusRule.TransformedHexagramStatement:
                return new FocusMaterial(
                    ruleNote,
                    new[] { new FocusStatementItem(reading.Transformed, "之卦") },
                    Array.Empty<FocusLineItem>());
            case FocusRule.ChangingLines:
                return new FocusMaterial(
                    ruleNote,
                    Array.Empty<FocusStatementItem>(),
                    BuildLineItems(reading.Primary, reading.FocusTargets, master, BuildChangingRoleLabel(reading.FocusTargets.Count, isZhuXi)));
            case FocusRule.UnchangedLines:
                return new FocusMaterial(
                    ruleNote,
                    Array.Empty<FocusStatementItem>(),
                    BuildLineItems(reading.Transformed, reading.FocusTargets, master, BuildUnchangedRoleLabel(reading.FocusTargets.Count)));
            // Both the QianUseNine and KunUseSix cases read from the primary hexagram at the
            // FocusTargets positions and give every item one constant label.
            case FocusRule.QianUseNine:
                return new FocusMaterial(
                    ruleNote,
                    Array.Empty<FocusStatementItem>(),
                    BuildLineItems(reading.Primary, reading.FocusTargets, master, _ => "用九"));
            case FocusRule.KunUseSix:
                return new FocusMaterial(
                    ruleNote,
                    Array.Empty<FocusStatementItem>(),
                    BuildLineItems(reading.Primary, reading.FocusTargets, master, _ => "用六"));
            // Any other FocusRule value falls back to the primary statement alone.
            default:
                return new FocusMaterial(
                    ruleNote,
                    new[] { new FocusStatementItem(reading.Primary, "本卦") },
                    Array.Empty<FocusLineItem>());
        }
    }

    /// <summary>変爻の役割名。朱子の規則で変爻が二つなら上を主、下を参考とする。</summary>
    private static Func<int, string> BuildChangingRoleLabel(int total, bool isZhuXi)
    {
        // Only the ZhuXi rule with exactly two lines splits the roles: index 0 becomes "主（上の変爻）"
        // and index 1 "参考（下の変爻）", so the upper line must come first. With one line, three lines or
        // another rule set, every item reads "変爻".
        return index => isZhuXi && total == 2
            ? index == 0 ? "主（上の変爻）" : "参考（下の変爻）"
            : "変爻";
    }

    /// <summary>不変爻の役割名。二つなら下を主、上を参考とする。</summary>
    private static Func<int, string> BuildUnchangedRoleLabel(int total)
    {
        // This split ignores the rule set, and index 0 is labelled as the lower line, the reverse
        // of the changing-line case; any count other than two gives "不変爻" for each item.
        return index => total == 2
            ? index == 0 ? "主（下の不変爻）" : "参考（上の不変爻）"
            : "不変爻";
    }

    private static IReadOnlyList<FocusLineItem> BuildLineItems(
        Hexagram hexagram,
        IReadOnlyList<int> positions,
        IHexagramMasterProvider master,
        Func<int, string> roleForIndex)
    {
        // Items keep the order of the positions list, which is what lets the role function tie an
        // index to main or reference.
        List<FocusLineItem> items = new(positions.Count);
        for (int index = 0; index < positions.Count; index++)
        {
            int position = positions[index];
            // The line text and the position label are both keyed by the hexagram number and the
            // position, so the same position can carry a different label in a different hexagram.
            LineText? line = master.FindLineText(hexagram.No, position);
            items.Add(new FocusLineItem(
                hexagram.No,
                hexagram.Name,
                position,
                ReadingMaster.PositionLabel(hexagram.No, position),
                roleForIndex(index),
                line));
        }

        return items;
    }
}
