/*
 * Builds a reproducible text identifier for a cast from its method, seed and lines.
 */
namespace ZhouyiPro.Core.Domain;

public sealed record CastSignature(
    CastMethod Method,
    long? Seed,
    IReadOnlyList<LineValue> Lines,
    DateTimeOffset CastAt,
    string Question,
    string Theme
)
{
    /// <summary>
    /// Question, theme and timestamp don't enter Value; a null seed prints as manual, and lines
    /// print as enum integers.
    /// </summary>
    public string Value =>
        $"zhouyi.v1;method={Method};seed={Seed?.ToString() ?? "manual"};" +
        $"lines={string.Join("", Lines.Select(l => (int)l))}";

    public static CastSignature From(CastResult result) => new(
        Method: result.Method,
        Seed: result.Seed,
        Lines: result.Lines,
        CastAt: result.Timestamp,
        Question: result.Question,
        Theme: result.Theme
    );
}
