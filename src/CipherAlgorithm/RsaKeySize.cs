/*
 * RSA key sizes whose numeric values are the modulus bit counts themselves.
 */
namespace Quill.Foundation.Common.CipherAlgorithm
{
    /// <summary>
    /// RSA密钥长度（模数位数）
    /// </summary>
    public enum RsaKeySize
    {
        RSA1024 = 1024,
        RSA2048 = 2048,
        RSA4096 = 4096
    }
}
