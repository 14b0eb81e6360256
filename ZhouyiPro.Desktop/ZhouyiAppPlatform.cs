/*
 * Gathers app-wide constants and storage settings. Per-user files live under
 * LocalApplicationData\ZhouyiPro. CreateDataOptions chooses the SQLite database path and
 * encryption key from environment overrides or defaults. Static option objects configure the local
 * AI model and the backup format. Text constants supply the license public key, the PDF seal
 * character, the AI polisher prompt and the fallback wording used when the local AI is not
 * available.
 */
using System.Security.Cryptography;
using System.Text;
using FortuneKit.Data.Sqlite;
using FortuneKit.LocalAi;
using FortuneKit.Security;
using Microsoft.Data.Sqlite;

namespace ZhouyiPro.Desktop;

internal static class ZhouyiAppPlatform
{
    /// <summary>
    /// Shared folder name under LocalApplicationData; changing it moves every path below, so
    /// existing data would no longer be found.
    /// </summary>
    public const string AppDataFolderName = "ZhouyiPro";
    /// <summary>
    /// ライセンス署名の検証に使う公開鍵PEM。
    /// </summary>
    public const string LicensePublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEUXJ3fQuSVoCOtxxSZE4ykx/g6mSo\nYQlzQTxnhZF0skPb0hhAyOE73sCXpxS/eBQ97ksEql/rh8jJFmdECSIhcg==\n-----END PUBLIC KEY-----";
    /// <summary>
    /// 周易の実体PDF専用の朱印漢字（周易は易経がモチーフ）。
    /// </summary>
    public const string PdfSealKanji = "易";
    /// <summary>
    /// The instruction text tells the local AI to smooth wording only: it must keep divination
    /// terms, drawn line values, 【…】 headings and structure unchanged, and return only the polished
    /// body.
    /// </summary>
    public const string PolisherSystemPrompt =
        "あなたは周易（易占）の鑑定文を整える日本語の編集者です。" +
        "渡された鑑定文を、意味・事実・占いの判断を一切変えずに、より自然で読みやすい敬体の日本語へ整えてください。" +
        "卦名（乾為天・地天泰 等）、爻位（初爻〜上爻・用九・用六）、本卦・之卦・互卦・錯卦・綜卦、変爻解釈規則などの占い用語は意味を解釈し直さず、そのままの表記で残すこと。" +
        "立筮結果（引かれた爻の値）を勝手に変えないこと。" +
        "新しい主張・断定・運勢の予言・誇張は決して追加しないこと。" +
        "同じ内容を繰り返さないこと。" +
        "セクション見出し【...】と文章の構成はそのまま保つこと。" +
        "出力は整えた鑑定文の本文のみとし、説明や前置き・箇条書き化は行わないこと。";
    /// <summary>
    /// ローカルAIが使えずフォールバック文言で鑑定文を返すときの固定追記。
    /// </summary>
    public const string OfflinePolisherTrailer = "本鑑定は周易上の傾向整理としてお読みください。";
    /// <summary>軽量AIが動かないPC向けのフォールバック案内文。操作方法と用語の参照先だけを案内する。</summary>
    public const string ChatUnavailableGuidance =
        "このPCでは軽量AIが利用できないため、AIによる回答はできません。操作方法は「お読みください」ガイド、占いの用語は「六十四卦事典」の用語辞典をご覧ください。";

    /// <summary>
    /// Recomputed on each access; the folder is not created here.
    /// </summary>
    public static string LocalAppDataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppDataFolderName);

    /// <summary>
    /// All per-user JSON and token files sit directly in the root folder, while the database goes
    /// under Data unless overridden.
    /// </summary>
    public static string LicenseTokenPath => Path.Combine(LocalAppDataRoot, "license-premium.token");
    public static string AppStatePath => Path.Combine(LocalAppDataRoot, "app-state.json");
    public static string PractitionerProfilePath => Path.Combine(LocalAppDataRoot, "practitioner-profile.json");
    public static string ReportLayoutPath => Path.Combine(LocalAppDataRoot, "report-layout.json");
    public static string CockpitNoteStorePath => Path.Combine(LocalAppDataRoot, "cockpit-notes.json");
    public static string MailTemplatesPath => Path.Combine(LocalAppDataRoot, "mail-templates.json");
    public static string DatabaseKeyPath => Path.Combine(LocalAppDataRoot, "database-key.bin");

    public static SqliteDataOptions CreateDataOptions()
    {
        string? explicitDir = Environment.GetEnvironmentVariable("ZHOUYI_PRO_DATA_DIR");
        // A non-blank ZHOUYI_PRO_DATA_DIR replaces the whole folder after trimming; the file name
        // stays zhouyi-pro.db in either case.
        string databasePath = Path.Combine(string.IsNullOrWhiteSpace(explicitDir) ? Path.Combine(LocalAppDataRoot, "Data") : explicitDir.Trim(), "zhouyi-pro.db");
        string? configuredKey = Environment.GetEnvironmentVariable("ZHOUYI_PRO_DB_KEY");
        // A non-blank ZHOUYI_PRO_DB_KEY is used as given after trimming; otherwise the key is
        // the random one kept for this install.
        string key = string.IsNullOrWhiteSpace(configuredKey) ? LoadOrCreateLocalKey(databasePath) : configuredKey.Trim();
        return new SqliteDataOptions(databasePath, key);
    }

    /// <summary>
    /// The key is made once from random bytes and kept in DatabaseKeyPath, encrypted by DPAPI for
    /// the current Windows account, so the database file alone does not give it away. A database
    /// made under the former key (derived from the account and machine names) is re-encrypted
    /// with the new key once; where that fails, it stays on the former key until the next start.
    /// </summary>
    private static string LoadOrCreateLocalKey(string databasePath)
    {
        if (File.Exists(DatabaseKeyPath))
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(DatabaseKeyPath), null, DataProtectionScope.CurrentUser));
        }
        string key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        Directory.CreateDirectory(LocalAppDataRoot);
        File.WriteAllBytes(DatabaseKeyPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser));
        if (File.Exists(databasePath))
        {
            try
            {
                using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Password = DeriveLocalDevelopmentKey(), Pooling = false }.ToString());
                connection.Open();
                using var quote = connection.CreateCommand();
                quote.CommandText = "SELECT quote($key)";
                quote.Parameters.AddWithValue("$key", key);
                using var rekey = connection.CreateCommand();
                rekey.CommandText = $"PRAGMA rekey = {quote.ExecuteScalar()}";
                rekey.ExecuteNonQuery();
            }
            catch (SqliteException)
            {
                File.Delete(DatabaseKeyPath);
                return DeriveLocalDevelopmentKey();
            }
        }
        return key;
    }

    private static string DeriveLocalDevelopmentKey()
    {
        string material = $"{Environment.UserName}|{Environment.MachineName}|{nameof(ZhouyiPro)}";
        // SHA-256 over "user|machine|ZhouyiPro" gives a 64-character uppercase hex string: the key
        // of databases made before the kept random key, used only until they are re-encrypted.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// Built once at type initialization and shared; the environment variable names, model file
    /// name, hash and expected byte count are passed to the local AI layer unchanged.
    /// </summary>
    public static LocalAiOptions LocalAi { get; } = new(
        AppName: "ZhouyiPro",
        DisableEnvironmentVariable: "ZHOUYI_PRO_DISABLE_LLM",
        ModelPathEnvironmentVariable: "ZHOUYI_PRO_LLM_MODEL",
        ModelFileName: "qwen2.5-1.5b-instruct-q4_k_m.gguf",
        ModelDownloadUrl: "https://huggingface.co/Qwen/Qwen2.5-1.5B-Instruct-GGUF/resolve/main/qwen2.5-1.5b-instruct-q4_k_m.gguf",
        ModelSha256: "6a1a2eb6d15622bf3c96857206351ba97e1af16c30d7a74ee38970e434e9407e",
        ExpectedModelBytes: 1117320736L);

    /// <summary>暗号化バックアップファイルの形式情報。</summary>
    public static BackupFormatOptions BackupFormat { get; } = new("ZHOUYI_BACKUP_V1", "ZhouyiProBackup", "zhouyi-pro");
}
