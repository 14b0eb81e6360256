namespace ZhouyiPro.Application.Operations;

/// <param name="OutputPath">出力先ファイルパス。</param>
/// <param name="BytesWritten">書き出したバイト数。</param>
/// <param name="PageCount">ページ数。</param>
/// <param name="CreatedAt">生成時刻。</param>
/// <param name="Message">受付状況。</param>
public sealed record KaiunTechoPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);
