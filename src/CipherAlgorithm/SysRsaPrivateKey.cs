/*
 * Private-key form of SysRsaKey: both BuildProvider overrides pick the private helpers, giving a
 * Provider that can decrypt and sign. Implicit conversions let a key string or certificate be
 * passed where SysRsaAlgorithm expects a private key.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Quill.Foundation.Common.CipherAlgorithm;

public class SysRsaPrivateKey : SysRsaKey
{
    public SysRsaPrivateKey(string value)
        : base(value)
    {
    }

    public SysRsaPrivateKey(X509Certificate2 x509)
        : base(x509)
    {
    }

    protected override RSA BuildProvider(string value)
    {
        return GetPrivateProvider(value);
    }

    protected override RSA BuildProvider(X509Certificate2 x509)
    {
        return GetPrivateProvider(x509);
    }

    /// <summary>
    /// 从 base64 字符串密钥隐式转换为 SysRsaPrivateKey 对象
    /// </summary>
    /// <param name="value"></param>
    public static implicit operator SysRsaPrivateKey(string value)
    {
        // The key is parsed during the conversion, so bad key text throws at that point.
        return new SysRsaPrivateKey(value);
    }

    /// <summary>
    /// 从 X509Certificate2 类隐式转换为 SysRsaPrivateKey 对象
    /// </summary>
    /// <param name="x509"></param>
    public static implicit operator SysRsaPrivateKey(X509Certificate2 x509)
    {
        return new SysRsaPrivateKey(x509);
    }
}
