/*
 * Public-key form of SysRsaKey: both BuildProvider overrides pick the public helpers, giving a
 * Provider for encryption and verification. Implicit conversions turn a key string or certificate
 * into this type.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Quill.Foundation.Common.CipherAlgorithm;

public class SysRsaPublicKey : SysRsaKey
{
    public SysRsaPublicKey(string value)
        : base(value)
    {
    }

    public SysRsaPublicKey(X509Certificate2 x509)
        : base(x509)
    {
    }

    protected override RSA BuildProvider(string value)
    {
        return GetPublicProvider(value);
    }

    protected override RSA BuildProvider(X509Certificate2 x509)
    {
        // When the certificate also holds a private key, only the public half is used.
        return GetPublicProvider(x509);
    }

    /// <summary>
    /// 从 base64 字符串密钥隐式转换为 SysRsaPublicKey 对象
    /// </summary>
    /// <param name="value"></param>
    public static implicit operator SysRsaPublicKey(string value)
    {
        return new SysRsaPublicKey(value);
    }

    /// <summary>
    /// 从 X509Certificate2 类隐式转换为 SysRsaPublicKey 对象
    /// </summary>
    /// <param name="x509"></param>
    public static implicit operator SysRsaPublicKey(X509Certificate2 x509)
    {
        return new SysRsaPublicKey(x509);
    }
}
