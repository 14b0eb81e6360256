/*
 * The gender recorded for a customer; Unknown covers blank or unrecognised input.
 */
namespace FortuneKit.Domain;

/// <summary>顧客の性別（不明を含む）。</summary>
public enum Gender
{
    Male,
    Female,
    Unknown,
}
