namespace FortuneKit.Application.Customers;

/// <summary>顧客ごとに保存した鑑定1回分（鑑定文と盤面スナップショット JSON）。</summary>
public sealed record ReadingSessionDto(
    string SessionId,
    string CustomerId,
    DateTimeOffset CreatedAt,
    string RulesetId,
    string Theme,
    string SubjectName,
    string Question,
    string Memo,
    string ReadingText,
    string ChartSnapshotJson);
