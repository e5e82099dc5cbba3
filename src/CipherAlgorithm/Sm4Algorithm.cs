using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using CipherUtilities = Org.BouncyCastle.Security.CipherUtilities;

namespace Quill.Foundation.Common.CipherAlgorithm;

/// <summary>
/// SM4 cipher whose key, optional IV, mode and padding are fixed per instance. Each call creates a
/// new BouncyCastle cipher, so concurrent calls share no cipher state.
/// </summary>
public class Sm4Algorithm
{
    public enum CipherMode
    {
        CBC,
        ECB,
        OFB,
        CFB,
        CTS,
        CTR
    }

    public enum CipherPadding
    {
        /// <summary>
        /// With NOPadding, ECB or CBC input must be a multiple of 16 bytes, or DoFinal throws.
        /// </summary>
        NOPadding,
        PKCS7Padding,
        /// <summary>
        /// Decryption strips every trailing zero byte, so plaintext that itself ends in zeros comes
        /// back shorter.
        /// </summary>
        ZeroBytePadding,
        X923Padding,
        ISO10126Padding
    }

    private readonly CipherMode _mode;
    private readonly CipherPadding _padding;
    private readonly Encoding _encoding;
    private readonly ICipherParameters _parameter;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="keyBytes">128bit密钥</param>
    /// <param name="mode">加密模式</param>
    /// <param name="padding">填充模式</param>
    /// <param name="encoding">字符编码器</param>
    public Sm4Algorithm(byte[] keyBytes, CipherMode mode, CipherPadding padding, Encoding? encoding = null)
    {
        _mode = mode;
        _padding = padding;
        _encoding = encoding ?? Encoding.UTF8;

        // The key must be exactly 16 bytes. The string constructors always read key and IV as
        // UTF-8, whatever encoding is passed. Sixteen ASCII characters fit, but one Chinese
        // character already takes 3 of the 16 bytes.
        if (keyBytes.Length != 16)
        {
            throw new ArgumentException("SM4 要求密钥必须是128bit");
        }

        _parameter = ParameterUtilities.CreateKeyParameter("SM4", keyBytes);
    }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="key">128bit密钥</param>
    /// <param name="mode">加密模式</param>
    /// <param name="padding">填充模式</param>
    /// <param name="encoding">字符编码器</param>
    public Sm4Algorithm(string key, CipherMode mode, CipherPadding padding, Encoding? encoding = null)
        : this(Encoding.UTF8.GetBytes(key), mode, padding, encoding)
    {
    }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="keyBytes">128bit密钥</param>
    /// <param name="ivBytes">128bit偏移</param>
    /// <param name="mode">加密模式</param>
    /// <param name="padding">填充模式</param>
    /// <param name="encoding">字符编码器</param>
    public Sm4Algorithm(byte[] keyBytes, byte[] ivBytes, CipherMode mode, CipherPadding padding, Encoding? encoding = null)
        : this(keyBytes, mode, padding, encoding)
    {
        // Runs after the chained constructor, so a bad key is reported before a bad IV.
        if (ivBytes.Length != 16)
        {
            throw new ArgumentException("SM4 要求偏移必须是128bit");
        }

        // Wraps the key parameter set by the chained constructor; every call then reuses this one
        // IV.
        _parameter = new ParametersWithIV(_parameter, ivBytes);
    }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="key">128bit密钥</param>
    /// <param name="iv">128bit偏移</param>
    /// <param name="mode">加密模式</param>
    /// <param name="padding">填充模式</param>
    /// <param name="encoding">字符编码器</param>
    public Sm4Algorithm(string key, string iv, CipherMode mode, CipherPadding padding, Encoding? encoding = null)
        : this(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(iv), mode, padding, encoding)
    {
    }

    /// <summary>
    /// 加密
    /// </summary>
    /// <param name="plaintextBytes">待加密字节数组</param>
    /// <returns>密文字节数组</returns>
    public byte[] Encrypt(byte[] plaintextBytes)
    {
        // The transformation name comes from the enum member names, for example
        // "SM4/CBC/PKCS7Padding", so renaming a member changes the lookup.
        var cipher = CipherUtilities.GetCipher($"SM4/{_mode}/{_padding}");
        cipher.Init(true, _parameter);
        return cipher.DoFinal(plaintextBytes);
    }

    /// <summary>
    /// 解密
    /// </summary>
    /// <param name="ciphertextBytes">待解密字节数组</param>
    /// <returns>明文字节数组</returns>
    public byte[] Decrypt(byte[] ciphertextBytes)
    {
        var cipher = CipherUtilities.GetCipher($"SM4/{_mode}/{_padding}");
        cipher.Init(false, _parameter);
        return cipher.DoFinal(ciphertextBytes);
    }

    /// <summary>
    /// 加密并使用 Base64 编码文本
    /// </summary>
    /// <param name="plaintext">明文</param>
    /// <returns>Base64 密文字符串</returns>
    public string EncryptBase64(string plaintext)
    {
        var plainBytes = _encoding.GetBytes(plaintext);
        var cipherBytes = Encrypt(plainBytes);
        return Convert.ToBase64String(cipherBytes);
    }

    /// <summary>
    /// 解密 Base64 编码文本
    /// </summary>
    /// <param name="ciphertextBase64">Base64 密文</param>
    /// <returns>明文字符串</returns>
    public string DecryptBase64(string ciphertextBase64)
    {
        var cipherBytes = Convert.FromBase64String(ciphertextBase64);
        var plainBytes = Decrypt(cipherBytes);
        return _encoding.GetString(plainBytes);
    }

    /// <summary>
    /// 加密并使用 Hex 编码文本
    /// </summary>
    /// <param name="plaintext">明文</param>
    /// <returns>Hex 密文字符串</returns>
    public string EncryptHex(string plaintext)
    {
        var plainBytes = _encoding.GetBytes(plaintext);
        var cipherBytes = Encrypt(plainBytes);
        return Convert.ToHexString(cipherBytes);
    }

    /// <summary>
    /// 解密 Hex 编码文本
    /// </summary>
    /// <param name="ciphertextHex">Hex 密文</param>
    /// <returns>明文字符串</returns>
    public string DecryptHex(string ciphertextHex)
    {
        var cipherBytes = Convert.FromHexString(ciphertextHex);
        var plainBytes = Decrypt(cipherBytes);
        return _encoding.GetString(plainBytes);
    }
}
