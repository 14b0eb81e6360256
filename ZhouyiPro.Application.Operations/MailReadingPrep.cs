/*
 * Manages the editable greeting, closing and disclaimer text for mail readings, and defines the
 * request and result records for producing a written reading. `MailTemplateSet.Default` supplies
 * the built-in wording. `JsonMailTemplateStore` loads a saved set from one JSON file and falls
 * back to that default whenever the file is absent or unusable. `Save` writes the set back to the
 * same file.
 */
using FortuneKit.Application.Operations;
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Core.Services;

namespace ZhouyiPro.Application.Operations;

/// <summary>メール鑑定の文面テンプレート。挨拶・結び・免責は取得後に変更できる。</summary>
public sealed record MailTemplateSet(string Greeting, string Closing, string Disclaimer)
{
    /// <summary>
    /// Built-in wording that is returned whenever no usable saved set exists; the `{customerName}`
    /// and `{category}` tokens stay as literal text, since nothing in this record replaces them.
    /// </summary>
    public static MailTemplateSet Default { get; } = new(
        """
        {customerName} 様

        この度はメール鑑定にお申し込みいただき、誠にありがとうございます。
        ご依頼いただきましたテーマ「{category}」について、周易（六十四卦）による立筮をもとに鑑定いたしましたので、下記のとおりお届けいたします。
        """,
        """
        以上、{customerName} 様の鑑定内容をお届けいたします。
        ご不明な点や、さらに深掘りしたい点がございましたら、お気軽にご返信ください。
        """,
        """
        ※ 本鑑定は周易に基づく傾向の整理であり、将来の結果を保証するものではありません。医療・法律・税務・投資など専門領域の判断は、必ず各分野の専門家へご相談ください。
        """);
}

/// <summary>文面テンプレートの保存先。欠損・破損時は既定値にフォールバック。</summary>
public sealed class JsonMailTemplateStore : IMailTemplateStore
{
    /// <summary>
    /// Web defaults give camelCase property names on write and case-insensitive matching on read,
    /// so saved files use greeting/closing/disclaimer keys.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _path;

    public JsonMailTemplateStore(string path)
    {
        _path = path;
    }

    /// <summary>
    /// Never throws: a missing file, unreadable content or malformed JSON all yield the default
    /// set, so callers always receive a value.
    /// </summary>
    public MailTemplateSet Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return MailTemplateSet.Default;
            }
            // A file whose whole content is the JSON literal null deserializes to null, which is
            // also mapped to the default.
            return System.Text.Json.JsonSerializer.Deserialize<MailTemplateSet>(File.ReadAllText(_path), Options)
                   ?? MailTemplateSet.Default;
        }
        catch
        {
            return MailTemplateSet.Default;
        }
    }

    /// <summary>
    /// Unlike `Load`, this does not catch I/O errors, so a failed write reaches the caller;
    /// creating the parent directory first lets the first save to a fresh location succeed.
    /// </summary>
    public void Save(MailTemplateSet templates)
    {
        var directory = Path.GetDirectoryName(_path);
        Directory.CreateDirectory(directory!);
        File.WriteAllText(_path, System.Text.Json.JsonSerializer.Serialize(templates, Options));
    }
}

/// <summary>メール鑑定PDF出力の入力。</summary>
public sealed record MailReadingPdfRequest(
    string CustomerName,
    string CategoryLabel,
    int TargetChars,
    string DraftBody,
    string Greeting,
    string Closing,
    string Disclaimer,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false);

/// <summary>出力済みメール鑑定PDF／テキストの結果。</summary>
public sealed record MailReadingPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    int CharCount,
    DateTimeOffset CreatedAt,
    string Message);
