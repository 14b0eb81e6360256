/*
 * Manual (offline) activation for this machine. CreateManualRequest encodes the licence key and
 * the machine hash as base64url JSON, the request code the seller's CLI decodes. Activate takes a
 * token file path or the compact token text, verifies it with the manager's public key against
 * this machine's hash and, when accepted, keeps it at the token path. GetStatus verifies the kept
 * token again; no token, or one that does not verify, means trial.
 */
using System.Buffers.Text;
using System.Text.Json;
using FortuneKit.Licensing.Storage;

namespace FortuneKit.Licensing;

/// <summary>ライセンス状態。Edition は表示用（"Premium" / "Trial"）。</summary>
public sealed record LicenseStatus(bool IsActivated, string Edition, string Detail)
{
    public static LicenseStatus Activated(string detail) => new(true, "Premium", detail);

    public static LicenseStatus Trial(string detail) => new(false, "Trial", detail);
}

/// <summary>手動認証の申請。RequestCode を販売者へ送る。</summary>
public sealed record ManualActivationRequest(string LicenseKey, string MachineHash, string RequestCode);

/// <summary>手動認証の申請・認証キーの適用・状態の取得。</summary>
public interface ILicenseManager
{
    ManualActivationRequest CreateManualRequest(string licenseKey, string identity);

    LicenseStatus Activate(string tokenOrPath);

    LicenseStatus GetStatus();
}

/// <summary>公開鍵 PEM で認証キーを検証し、受け付けたものを tokenPath に保存するライセンス管理。</summary>
public sealed class LicenseManager(ILicenseService service, string publicKeyPem, string tokenPath) : ILicenseManager
{
    private readonly LicenseTokenFileStore _store = new(tokenPath);

    public ManualActivationRequest CreateManualRequest(string licenseKey, string identity)
    {
        string machineHash = LicenseIdentity.ComputeMachineHash(identity);
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new { licenseKey, machineHash });
        return new ManualActivationRequest(licenseKey, machineHash, Base64Url.EncodeToString(json));
    }

    public LicenseStatus Activate(string tokenOrPath)
    {
        string compact = (File.Exists(tokenOrPath) ? File.ReadAllText(tokenOrPath) : tokenOrPath).Trim();
        LicenseStatus status = Verify(compact);
        if (status.IsActivated) _store.Write(compact);
        return status;
    }

    public LicenseStatus GetStatus()
        => _store.Read() is { } compact ? Verify(compact) : LicenseStatus.Trial("ライセンス未認証（体験版）");

    private LicenseStatus Verify(string compact)
        => service.Verify(compact, publicKeyPem, LicenseIdentity.ComputeMachineHash(LicenseIdentity.Current));
}
