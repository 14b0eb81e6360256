/*
 * The one place that turns a machine identity into the machine hash a manual licence binds to.
 * The request side (the activation request) and the verification side (the licence manager) both
 * call it, and Current builds the identity the way the application does: machine name, "|",
 * user name.
 */
using System.Security.Cryptography;
using System.Text;

namespace FortuneKit.Licensing;

/// <summary>端末識別子（マシン名|ユーザー名）と、その端末ハッシュを求める。</summary>
public static class LicenseIdentity
{
    /// <summary>この端末・このユーザーの識別子。</summary>
    public static string Current => Environment.MachineName + "|" + Environment.UserName;

    /// <summary>識別子の UTF-8 を SHA-256 にかけた大文字16進文字列。</summary>
    public static string ComputeMachineHash(string identity)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
}
