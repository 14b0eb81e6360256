/*
 * One immutable row per past reading, with its chart snapshot JSON and text.
 */
namespace ZhouyiPro.Presentation.Models;

public sealed record ReadingSessionRow(
    string When,
    string Theme,
    string CastMethodLabel,
    string HexagramSummary,
    string ChartSnapshotJson,
    string ReadingText);
