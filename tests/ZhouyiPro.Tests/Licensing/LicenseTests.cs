/*
 * Runs the license flow end to end with an ECDSA P-256 key pair that is new for each test. Each
 * LicenseManager is built from the public key PEM and a token path under a temporary folder, and
 * NewManager is called again to read the stored state back. The tests cover four cases: a request
 * code is decoded and used to issue a bound token, a batch token has no machine hash, a refused
 * token must not be stored, and having no token means Trial.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FortuneKit.Licensing;

namespace ZhouyiPro.Tests.Licensing;

public sealed class LicenseTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zhouyi-license-").FullName;
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly LicenseService _service = new(policy: null);

    /// <summary>
    /// The "app" subfolder does not exist yet when the test starts.
    /// </summary>
    private string TokenPath => Path.Combine(_dir, "app", "license-premium.token");

    /// <summary>
    /// A new manager on each call, so status is read from the stored token rather than from a
    /// previous instance.
    /// </summary>
    private LicenseManager NewManager() => new(_service, _key.ExportSubjectPublicKeyInfoPem(), TokenPath);

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public void RequestIssueActivateAndReadBack()
    {
        // App: --license-request with MachineName|UserName.
        var identity = Environment.MachineName + "|" + Environment.UserName;
        var request = new CreateManualActivationRequestUseCase(NewManager()).Execute("PRO-LICENSE", identity);

        // LicenseCli.DecodeRequest: base64url, UTF-8, JSON with licenseKey and machineHash.
        var code = request.RequestCode.Replace('-', '+').Replace('_', '/');
        // Restores the base64 padding removed by base64url; for example, a length of 10 gets (4 -
        // 2) % 4 = 2 '=' characters, and a length of 12 gets none.
        code = code.PadRight(code.Length + (4 - code.Length % 4) % 4, '=');
        using var json = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(code)));
        var licenseKey = json.RootElement.GetProperty("licenseKey").GetString()!;
        var machineHash = json.RootElement.GetProperty("machineHash").GetString()!;
        Assert.Equal("PRO-LICENSE", licenseKey);

        // LicenseCli.IssueToken --out, then App: --license-activate <token file>.
        var tokenFile = Path.Combine(_dir, "token.txt");
        // The token is bound to the machine hash read from the request code and signed with the
        // test key.
        File.WriteAllText(tokenFile, _service.IssueToken(licenseKey, [machineHash], _key, "purchase").Compact);
        var status = new ActivateLicenseUseCase(NewManager()).Execute(tokenFile);

        Assert.True(status.IsActivated, status.Detail);
        Assert.Contains("PRO-LICENSE", status.Detail);
        // A separate manager still reports activation, which shows the token was stored.
        Assert.True(new GetLicenseStatusUseCase(NewManager()).Execute().IsActivated);
    }

    [Fact]
    public void BatchTokenWithoutMachineHashActivatesFromItsText()
    {
        // A token with no machine hashes is not bound to any machine.
        var token = _service.IssueToken("ZHY-00001", [], _key, "batch");

        Assert.True(NewManager().Activate(token.Compact).IsActivated);
        Assert.True(NewManager().GetStatus().IsActivated);
    }

    [Theory]
    [InlineData("other-machine", "端末")]
    [InlineData("other-key", "署名")]
    [InlineData("damaged", "形式")]
    public void RefusedTokensAreNotKept(string kind, string detailPart)
    {
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // This hash is computed from the current machine's identity.
        var hash = LicenseIdentity.ComputeMachineHash(LicenseIdentity.Current);
        var compact = kind switch
        {
            "other-machine" => _service.IssueToken("PRO-LICENSE", [LicenseIdentity.ComputeMachineHash("OTHER-PC|user")], _key, "purchase").Compact,
            "other-key" => _service.IssueToken("PRO-LICENSE", [hash], otherKey, "purchase").Compact,
            _ => _service.IssueToken("PRO-LICENSE", [hash], _key, "purchase").Compact[..20],
        };

        var status = NewManager().Activate(compact);

        Assert.False(status.IsActivated);
        Assert.Contains(detailPart, status.Detail);
        // A refused token must not be written to the token path.
        Assert.False(File.Exists(TokenPath));
    }

    [Fact]
    public void NoTokenMeansTrial()
    {
        var status = NewManager().GetStatus();

        Assert.False(status.IsActivated);
        Assert.Equal("Trial", status.Edition);
    }
}
