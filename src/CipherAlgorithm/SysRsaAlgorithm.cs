using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Quill.Foundation.Common.Extensions;

namespace Quill.Foundation.Common.CipherAlgorithm;

/// <summary>
/// RSA encryption and signing through the Provider of each key object. The providers belong to the
/// keys, and this class never disposes them. Key text is parsed when the key objects are built, so
/// bad text fails at conversion, not here.
/// </summary>
public class SysRsaAlgorithm
{
    private readonly SysRsaKey? _publicKey;
    private readonly SysRsaKey? _privateKey;
    private readonly Encoding _encoding;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="publicKey">Pkcs8 公钥</param>
    /// <param name="privateKey">Pkcs8 私钥</param>
    /// <param name="encoding">文本编码器</param>
    public SysRsaAlgorithm(SysRsaPublicKey? publicKey, SysRsaPrivateKey? privateKey, Encoding? encoding = null)
    {
        // Keys are stored as given. A missing key fails only when an operation needs it, through
        // PublicKey or PrivateKey.
        _publicKey = publicKey;
        _privateKey = privateKey;
        _encoding = encoding ?? Encoding.UTF8;
    }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="publicKey">Pkcs8 公钥</param>
    /// <param name="encoding">文本编码器</param>
    public SysRsaAlgorithm(SysRsaPublicKey? publicKey, Encoding? encoding = null)
    {
        _publicKey = publicKey;
        _encoding = encoding ?? Encoding.UTF8;
    }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="privateKey">Pkcs8 私钥</param>
    /// <param name="encoding">文本编码器</param>
    public SysRsaAlgorithm(SysRsaPrivateKey? privateKey, Encoding? encoding = null)
    {
        _privateKey = privateKey;
        _encoding = encoding ?? Encoding.UTF8;
    }

    /// <summary>
    /// 公钥对象
    /// </summary>
    private SysRsaKey PublicKey
    {
        get => _publicKey ?? throw new ArgumentException("尚未配置 RSA 公钥");
    }

    /// <summary>
    /// 私钥对象
    /// </summary>
    private SysRsaKey PrivateKey
    {
        get => _privateKey ?? throw new ArgumentException("尚未配置 RSA 私钥");
    }

    /// <summary>
    /// 加密
    /// </summary>
    /// <param name="plaintextBytes">待加密字节数组</param>
    /// <param name="padding">填充类型</param>
    /// <returns>密文字节数组</returns>
    public byte[] Encrypt(byte[] plaintextBytes, RSAEncryptionPadding padding)
    {
        // Plaintext size is bounded by key size and padding. A 2048-bit key (256 bytes) takes at
        // most 245 bytes with Pkcs1 and 214 with OaepSHA1; longer input throws
        // CryptographicException.
        return PublicKey.Provider.Encrypt(plaintextBytes, padding);
    }

    /// <summary>
    /// 解密
    /// </summary>
    /// <param name="ciphertextBytes">待解密字节数组</param>
    /// <param name="padding">填充类型</param>
    /// <returns>明文字节数组</returns>
    public byte[] Decrypt(byte[] ciphertextBytes, RSAEncryptionPadding padding)
    {
        // The padding must be the one used to encrypt.
        return PrivateKey.Provider.Decrypt(ciphertextBytes, padding);
    }

    /// <summary>
    /// 加密并使用 Base64 编码文本
    /// </summary>
    /// <param name="plaintext">明文</param>
    /// <param name="padding">填充类型</param>
    /// <returns>Base64 密文字符串</returns>
    public string EncryptBase64(string plaintext, RSAEncryptionPadding padding)
    {
        var plaintextBytes = _encoding.GetBytes(plaintext);
        return Convert.ToBase64String(Encrypt(plaintextBytes, padding));
    }

    /// <summary>
    /// 解密 Base64 编码文本
    /// </summary>
    /// <param name="ciphertextBase64">Base64 密文</param>
    /// <param name="padding">填充类型</param>
    /// <returns>明文字符串</returns>
    public string DecryptBase64(string ciphertextBase64, RSAEncryptionPadding padding)
    {
        var ciphertextBytes = Convert.FromBase64String(ciphertextBase64);
        var plaintextBytes = Decrypt(ciphertextBytes, padding);
        // The bytes are decoded with this instance's encoding, which must match the encoding used
        // by the encrypting side.
        return _encoding.GetString(plaintextBytes);
    }

    /// <summary>
    /// 签名
    /// </summary>
    /// <param name="plaintextBytes">待签名数据</param>
    /// <param name="padding">填充类型</param>
    /// <param name="hashAlgorithm">摘要类型</param>
    /// <returns>签名字节数组</returns>
    public byte[] Sign(byte[] plaintextBytes, RSASignaturePadding padding, HashAlgorithmName hashAlgorithm)
    {
        // Verify needs the same hash and padding. Pss signatures differ on every call; Pkcs1
        // signatures repeat for the same input.
        return PrivateKey.Provider.SignData(plaintextBytes, hashAlgorithm, padding);
    }

    /// <summary>
    /// 验签
    /// </summary>
    /// <param name="plaintextBytes">待验签数据</param>
    /// <param name="signatureBytes">签名</param>
    /// <param name="padding">填充类型</param>
    /// <param name="hashAlgorithm">摘要类型</param>
    /// <returns>验签结果</returns>
    public bool Verify(
        byte[] plaintextBytes,
        byte[] signatureBytes,
        RSASignaturePadding padding,
        HashAlgorithmName hashAlgorithm)
    {
        // A mismatched signature returns false rather than throwing.
        return PublicKey.Provider.VerifyData(plaintextBytes, signatureBytes, hashAlgorithm, padding);
    }

    /// <summary>
    /// 签名文本并以 Base64 编码
    /// </summary>
    /// <param name="plaintext">明文</param>
    /// <param name="padding">填充类型</param>
    /// <param name="hashAlgorithm">摘要类型</param>
    /// <returns>Base64 签名字符串</returns>
    public string SignBase64(string plaintext, RSASignaturePadding padding, HashAlgorithmName hashAlgorithm)
    {
        var plaintextBytes = _encoding.GetBytes(plaintext);
        return Convert.ToBase64String(Sign(plaintextBytes, padding, hashAlgorithm));
    }

    /// <summary>
    /// 验签文本并以 Base64 编码
    /// </summary>
    /// <param name="plaintext">明文</param>
    /// <param name="signatureBase64">Base64 签名</param>
    /// <param name="padding">填充类型</param>
    /// <param name="hashAlgorithm">摘要类型</param>
    /// <returns>验签结果</returns>
    public bool VerifyBase64(
        string plaintext,
        string signatureBase64,
        RSASignaturePadding padding,
        HashAlgorithmName hashAlgorithm)
    {
        var plaintextBytes = _encoding.GetBytes(plaintext);
        var signatureBytes = Convert.FromBase64String(signatureBase64);
        return Verify(plaintextBytes, signatureBytes, padding, hashAlgorithm);
    }
}
