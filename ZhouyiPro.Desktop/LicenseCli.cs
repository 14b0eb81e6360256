/*
 * Seller-side licensing commands: GenerateKeys writes a P-256 key pair as PEM files, IssueToken
 * signs a token for one customer's license key and machine hash decoded from a request code, and
 * GenerateBatch signs tokens with no machine hash for numbered keys and writes them to a TSV file.
 * Both issuing commands load the private key PEM first and then pass the signing to
 * LicenseService.IssueToken. All output goes through Log, which writes to the console and to a log
 * file in the temp folder. A missing key file, request code or valid count is reported through
 * Log, and the command returns without writing anything.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FortuneKit.Licensing;

namespace ZhouyiPro.Desktop;

/// <summary>
/// 公開鍵方式のライセンス発行CLI（販売者専用）。鍵ペアの生成、申請コードからの認証キー発行、
/// 汎用キーの一括生成を行う。秘密鍵は販売者のみが保管し、アプリには公開鍵のみを埋め込む。
/// </summary>
internal static class LicenseCli
{
    /// <summary>ライセンス鍵ペアを生成して <paramref name="dir"/> に書き出す。秘密鍵は販売者のみが保管する。</summary>
    public static void GenerateKeys(string dir)
    {
        // GetFullPath resolves a relative dir against the current working directory; the file
        // paths below use the same dir, so they land in the same folder.
        Directory.CreateDirectory(Path.GetFullPath(dir));
        using ECDsa ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Both PEMs are exported from the same in-memory key, so the private and public files
        // always form a matching pair.
        string privatePem = ecdsa.ExportPkcs8PrivateKeyPem();
        string publicPem = ecdsa.ExportSubjectPublicKeyInfoPem();
        string privatePath = Path.Combine(dir, "license-private-key.pem");
        string publicPath = Path.Combine(dir, "license-public-key.pem");
        // WriteAllText overwrites existing files, so running this again in the same folder
        // replaces the previous key pair.
        File.WriteAllText(privatePath, privatePem);
        File.WriteAllText(publicPath, publicPem);
        Log($"秘密鍵を書き出しました（販売者のみ保管・配布禁止）: {privatePath}");
        Log($"公開鍵を書き出しました（アプリへ埋め込む）: {publicPath}");
        Log("");
        Log("=== 公開鍵PEM（ZhouyiAppPlatform.LicensePublicKeyPem へ貼り付け）===");
        Log(publicPem);
    }

    /// <summary>申請コード（ライセンスキー＋端末ハッシュ）に対して、指定端末・指定キーだけで認証できる
    /// 認証キー（署名トークン）を発行する。秘密鍵PEMのECDSAで署名する。</summary>
    public static void IssueToken(string privateKeyPath, string requestCode, string reason, string outPath)
    {
        if (string.IsNullOrWhiteSpace(privateKeyPath) || !File.Exists(privateKeyPath))
        {
            Log("エラー: --key に秘密鍵PEMのパスを指定してください。");
            return;
        }

        if (string.IsNullOrWhiteSpace(requestCode))
        {
            Log("エラー: --request に顧客の申請コードを指定してください。");
            return;
        }

        using ECDsa ecdsa = ECDsa.Create();
        // ImportFromPem reads the curve from the PEM, so Create() needs no curve argument; it
        // throws if the file holds no usable key block.
        ecdsa.ImportFromPem(File.ReadAllText(privateKeyPath).AsSpan());

        (string licenseKey, string machineHash) = DecodeRequest(requestCode.Trim());
        LicenseService service = new(policy: null);
        SignedLicenseToken token = service.IssueToken(licenseKey, [machineHash], ecdsa, reason);
        string code = token.Compact;
        // The token file is written only when an output path is given; the code is logged in both
        // cases.
        if (!string.IsNullOrWhiteSpace(outPath))
        {
            File.WriteAllText(outPath, code);
            Log($"認証キーを書き出しました: {outPath}");
        }

        Log("=== 認証キー（顧客へ返送）===");
        Log(code);
        Log("");
        Log($"対象マシンハッシュ: {machineHash} / ライセンスキー: {licenseKey} / 事由: {reason}");
    }

    /// <summary>汎用ライセンスキーと認証コード（<see cref="SignedLicenseToken.Compact"/>）を一括生成してファイルに
    /// 書き出す。端末ハッシュは扱わず、署名のみで完全オフライン認証とする。</summary>
    public static void GenerateBatch(string privateKeyPath, int count, string outPath, string prefix)
    {
        if (string.IsNullOrWhiteSpace(privateKeyPath) || !File.Exists(privateKeyPath))
        {
            Log("エラー: --key に秘密鍵PEMのパスを指定してください。");
            return;
        }

        // Accepts 1 to 100000; zero, negative or larger counts end the command before the key is
        // loaded.
        if (count <= 0 || count > 100000)
        {
            Log("エラー: --count は1〜100000で指定してください。");
            return;
        }

        using ECDsa ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(File.ReadAllText(privateKeyPath).AsSpan());

        LicenseService service = new(policy: null);
        List<string> lines = ["serial\tlicense_key"];
        for (int i = 1; i <= count; i++)
        {
            // D5 zero-pads the serial: prefix "ZY" with i = 7 gives "ZY-00007", and i = 100000
            // gives six digits, "ZY-100000".
            string licenseKey = $"{prefix}-{i:D5}";
            SignedLicenseToken token = service.IssueToken(licenseKey, [], ecdsa, "batch");
            lines.Add(licenseKey + "\t" + token.Compact);
        }

        // With no output path, the file goes to the temp folder with a timestamped name, so
        // repeated runs do not overwrite each other.
        string path = string.IsNullOrWhiteSpace(outPath)
            ? Path.Combine(Path.GetTempPath(), $"license-keys-{DateTime.Now:yyyyMMdd_HHmmss}.tsv")
            : outPath;
        // The header row comes first, and the file always ends with a newline.
        File.WriteAllText(path, string.Join(Environment.NewLine, lines) + Environment.NewLine);
        Log($"汎用ライセンスキーを {count} 個生成しました（PC非固定・完全オフラインで認証可）。");
        Log($"書き出し先（TSV: 1列目=管理用シリアル, 2列目=お客様へ渡すキー）: {path}");
        Log("購入ごとに 2列目のキーを1個ずつコピーしてお渡しください。");
    }

    /// <summary>申請コード（base64url(JSON)）から licenseKey と machineHash を取り出す。
    /// JSON キーは camelCase と PascalCase のどちらも受け付ける。</summary>
    private static (string licenseKey, string machineHash) DecodeRequest(string requestCode)
    {
        // Decoding is base64url, then UTF-8, then JSON; bad base64 throws FormatException and bad
        // JSON throws JsonException, and neither is caught here.
        string json = Encoding.UTF8.GetString(FromBase64Url(requestCode));
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        string licenseKey = GetProp(root, "licenseKey", "LicenseKey");
        string machineHash = GetProp(root, "machineHash", "MachineHash");
        return (licenseKey, machineHash);
    }

    /// <summary>
    /// Tries each name in order and returns the first one present with a string value; if none
    /// match, or the value is a number or null, it returns "".
    /// </summary>
    private static string GetProp(JsonElement root, params string[] names)
    {
        foreach (string name in names)
        {
            // A JSON null has ValueKind Null, so it is skipped like an absent property.
            if (root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String)
            {
                return value.GetString() ?? "";
            }
        }

        return "";
    }

    private static byte[] FromBase64Url(string value)
    {
        string s = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding that base64url drops: a length of 10 gives 10 % 4 = 2 and (4 - 2) %
        // 4 = 2, so "==" is added; a length of 12 adds nothing.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }

    private static void Log(string message)
    {
        // Appends to one shared log file in the temp folder across all runs, then echoes the same
        // line to the console.
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "zhouyi-license-cli.log"), message + Environment.NewLine);
        Console.WriteLine(message);
    }
}
