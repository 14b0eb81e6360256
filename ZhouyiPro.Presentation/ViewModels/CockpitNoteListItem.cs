/*
 * Immutable record pairing a saved note's raw fields with its display string.
 */
namespace ZhouyiPro.Presentation.ViewModels;

public sealed record CockpitNoteListItem(
    string EntryId,
    DateTimeOffset SavedAt,
    string Theme,
    int ElapsedSeconds,
    string Text,
    string DisplayText);
