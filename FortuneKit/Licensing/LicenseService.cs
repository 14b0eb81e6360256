/*
 * Signs and verifies licence tokens with ECDSA P-256. A token's compact form is
 * base64url(payload JSON) + "." + base64url(signature over those payload bytes); the payload holds
 * the licence key, the machine hashes it is bound to (none for a batch key), the reason and the
 * issue time. Verification checks the signature against a public key PEM and, when the token
 * names machine hashes, that the given machine hash is among them. No I/O happens here.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace FortuneKit.Licensing;

/// <summary>署名済みトークンの中身。MachineHashes が空なら端末を問わない（汎用キー）。</summary>
public sealed record LicenseTokenPayload(
    string LicenseKey, IReadOnlyList<string> MachineHashes, string Reason, DateTimeOffset IssuedAt);

/// <summary>署名済みライセンストークン。Compact が顧客へ渡す1本の文字列。</summary>
public sealed record SignedLicenseToken(LicenseTokenPayload Payload, string Compact);

/// <summary>検証時の追加規則（現在は既定のみ）。</summary>
public sealed record LicensePolicy;

/// <summary>トークンの発行（販売者側）と検証（アプリ側）。</summary>
public interface ILicenseService
{
    SignedLicenseToken IssueToken(string licenseKey, IReadOnlyList<string> machineHashes, ECDsa signingKey, string reason);

    /// <summary>署名と端末の一致を確かめ、結果を状態として返す。</summary>
    LicenseStatus Verify(string compact, string publicKeyPem, string machineHash);
}

/// <summary>ECDSA P-256（SHA-256、IEEE P1363 形式の署名）によるライセンスサービス。</summary>
public sealed class LicenseService : ILicenseService
{
    private const string BadFormat = "認証キーの形式が正しくありません。";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <param name="policy">追加規則。null なら既定。</param>
    public LicenseService(LicensePolicy? policy = null)
    {
    }

    public SignedLicenseToken IssueToken(string licenseKey, IReadOnlyList<string> machineHashes, ECDsa signingKey, string reason)
    {
        var payload = new LicenseTokenPayload(licenseKey, machineHashes, reason, DateTimeOffset.UtcNow);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        byte[] signature = signingKey.SignData(bytes, HashAlgorithmName.SHA256);
        return new SignedLicenseToken(payload, Base64Url.EncodeToString(bytes) + "." + Base64Url.EncodeToString(signature));
    }

    public LicenseStatus Verify(string compact, string publicKeyPem, string machineHash)
    {
        string[] parts = compact.Trim().Split('.');
        byte[] bytes, signature;
        LicenseTokenPayload? payload;
        try
        {
            if (parts.Length != 2) return LicenseStatus.Trial(BadFormat);
            bytes = Base64Url.DecodeFromChars(parts[0]);
            signature = Base64Url.DecodeFromChars(parts[1]);
            using ECDsa key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            if (!key.VerifyData(bytes, signature, HashAlgorithmName.SHA256))
                return LicenseStatus.Trial("認証キーの署名が正しくありません。");
            payload = JsonSerializer.Deserialize<LicenseTokenPayload>(bytes, Json);
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return LicenseStatus.Trial(BadFormat);
        }

        if (payload is null) return LicenseStatus.Trial(BadFormat);
        if (payload.MachineHashes.Count > 0 && !payload.MachineHashes.Contains(machineHash))
            return LicenseStatus.Trial("この端末向けの認証キーではありません。");
        return LicenseStatus.Activated($"認証済み（ライセンスキー: {payload.LicenseKey} / 発行日: {payload.IssuedAt:yyyy-MM-dd}）");
    }
}
