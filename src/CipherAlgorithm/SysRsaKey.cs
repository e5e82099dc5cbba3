/*
 * Turns RSA key material into a .NET RSA provider, either from key text or from an
 * X509Certificate2. Text keys lose any PEM boundary lines, leaving Base64 that BouncyCastle parses
 * into key parameters. Those parameters are re-serialised as .NET RSAKeyValue XML and loaded with
 * FromXmlString. The constructor hands its input to an abstract BuildProvider, so the public or
 * private subclass picks the helper that runs, and the Provider then stays fixed for the object's
 * lifetime.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Quill.Foundation.Common.Extensions;

namespace Quill.Foundation.Common.CipherAlgorithm;

public abstract class SysRsaKey
{
    /// <summary>
    /// Splitting on both LF and CRLF lets PEM text with either line ending lose its boundary lines.
    /// </summary>
    private static readonly string[] _newLineSeparators = new string[] { "\n", "\r\n" };
    /// <summary>
    /// Matches a boundary line such as -----BEGIN PUBLIC KEY----- or -----END PRIVATE KEY-----:
    /// dashes, BEGIN or END, any uppercase words, then KEY.
    /// </summary>
    private const string _pemFlagPattern = "-+\\s*(BEGIN|END)\\s+([A-Z]+\\s+)*KEY\\s*-+";

    /// <summary>
    /// BuildProvider dispatches virtually here, so the subclass override runs before the subclass
    /// constructor body and must not rely on subclass state.
    /// </summary>
    public SysRsaKey(string value)
    {
        Provider = BuildProvider(value);
    }

    public SysRsaKey(X509Certificate2 x509)
    {
        Provider = BuildProvider(x509);
    }

    /// <summary>
    /// RSA 加解密提供器
    /// </summary>
    public RSA Provider { get; }

    /// <summary>
    /// 获取公钥的加解密提供器
    /// </summary>
    /// <param name="publicKeyPkcs8"></param>
    /// <returns></returns>
    public static RSA GetPublicProvider(string publicKeyPkcs8)
    {
        var publicKeyXml = GetPublicKeyXml(ConvertPemToBase64(publicKeyPkcs8));
        // The caller owns the returned RSA instance.
        var rsa = RSA.Create();
        rsa.FromXmlString(publicKeyXml);
        return rsa;
    }

    /// <summary>
    /// 获取私钥的加解密提供器
    /// </summary>
    /// <param name="privateKeyPkcs8"></param>
    /// <returns></returns>
    public static RSA GetPrivateProvider(string privateKeyPkcs8)
    {
        var privateKeyXml = GetPrivateKeyXml(ConvertPemToBase64(privateKeyPkcs8));
        var rsa = RSA.Create();
        rsa.FromXmlString(privateKeyXml);
        return rsa;
    }

    /// <summary>
    /// 获取公钥的加解密提供器
    /// </summary>
    /// <param name="x509"></param>
    /// <returns></returns>
    public static RSA GetPublicProvider(X509Certificate2 x509)
    {
        return x509.GetRSAPublicKey()!;
    }

    /// <summary>
    /// 获取私钥的加解密提供器
    /// </summary>
    /// <param name="x509"></param>
    /// <returns></returns>
    public static RSA GetPrivateProvider(X509Certificate2 x509)
    {
        // The certificate must carry a private key, as one loaded from a PFX by
        // ConvertPfxToCertificate can.
        return x509.GetRSAPrivateKey()!;
    }

    /// <summary>
    /// 获取公钥 XML 字符串
    /// </summary>
    /// <param name="publicKeyPkcs8"></param>
    /// <returns></returns>
    public static string GetPublicKeyXml(string publicKeyPkcs8)
    {
        // Expects Base64 of a DER SubjectPublicKeyInfo; the cast fails when the key inside is not
        // RSA.
        var parameter = (RsaKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKeyPkcs8));
        // ToByteArrayUnsigned drops the sign byte, giving the unsigned big-endian values that the
        // XML format expects in Base64.
        return string.Format(
            "<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent></RSAKeyValue>",
            Convert.ToBase64String(parameter.Modulus.ToByteArrayUnsigned()),
            Convert.ToBase64String(parameter.Exponent.ToByteArrayUnsigned()));
    }

    /// <summary>
    /// 获取私钥 XML 字符串
    /// </summary>
    /// <param name="privateKeyPkcs8"></param>
    /// <returns></returns>
    public static string GetPrivateKeyXml(string privateKeyPkcs8)
    {
        // Expects a PKCS#8 PrivateKeyInfo that carries CRT components, which supply P, Q, DP, DQ
        // and InverseQ.
        var parameter = (RsaPrivateCrtKeyParameters)PrivateKeyFactory.CreateKey(Convert.FromBase64String(privateKeyPkcs8));
        // BouncyCastle's Exponent here is the private exponent and goes into D, while
        // PublicExponent becomes the XML Exponent.
        return string.Format(
            "<RSAKeyValue>" +
            "<Modulus>{0}</Modulus>" +
            "<Exponent>{1}</Exponent>" +
            "<P>{2}</P>" +
            "<Q>{3}</Q>" +
            "<DP>{4}</DP>" +
            "<DQ>{5}</DQ>" +
            "<InverseQ>{6}</InverseQ>" +
            "<D>{7}</D>" +
            "</RSAKeyValue>",
            Convert.ToBase64String(parameter.Modulus.ToByteArrayUnsigned()),
            Convert.ToBase64String(parameter.PublicExponent.ToByteArrayUnsigned()),
            Convert.ToBase64String(parameter.P.ToByteArrayUnsigned()),
            Convert.ToBase64String(parameter.Q.ToByteArrayUnsigned()),
            Convert.ToBase64String(parameter.DP.ToByteArrayUnsigned()),
            Convert.ToBase64String(parameter.DQ.ToByteArrayUnsigned()),
            Convert.ToBase64String(parameter.QInv.ToByteArrayUnsigned()),
            Convert.ToBase64String(parameter.Exponent.ToByteArrayUnsigned()));
    }

    /// <summary>
    /// 转换 pem 密钥为 base64，若不是 pem 密钥则不转化
    /// </summary>
    /// <param name="keyPem"></param>
    /// <returns></returns>
    public static string ConvertPemToBase64(string keyPem)
    {
        // Text with no boundary line is taken to be Base64 already and is returned untouched.
        if (keyPem.IsMatch(_pemFlagPattern))
        {
            // Empty lines and boundary lines are dropped, and the body lines are joined without
            // separators into one Base64 string.
            var lines = keyPem
                .Split(_newLineSeparators, StringSplitOptions.RemoveEmptyEntries)
                .Where(x => !x.IsMatch(_pemFlagPattern));
            return string.Join(string.Empty, lines);
        }

        return keyPem;
    }

    /// <summary>
    /// 将 PFX 证书的 Stream 对象转化为 X509Certificate2 类
    /// </summary>
    /// <param name="pfxStream"></param>
    /// <param name="password"></param>
    /// <returns></returns>
    public static X509Certificate2 ConvertPfxToCertificate(Stream pfxStream, string password)
    {
        // The password opens the PFX, which can hold the private key that SysRsaPrivateKey needs.
        return new X509Certificate2(pfxStream.ToBytes(), password);
    }

    /// <summary>
    /// 将 CER 证书、DER 证书，PEM 证书的 Stream 对象转化为 X509Certificate2 类
    /// </summary>
    /// <param name="cerStream"></param>
    /// <returns></returns>
    public static X509Certificate2 ConvertCerToCertificate(Stream cerStream)
    {
        return new X509Certificate2(cerStream.ToBytes());
    }

    /// <summary>
    /// 由子类实现构建加解密提供器
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    protected abstract RSA BuildProvider(string value);

    /// <summary>
    /// Certificate counterpart of BuildProvider, called by the certificate constructor.
    /// </summary>
    protected abstract RSA BuildProvider(X509Certificate2 x509);
}
