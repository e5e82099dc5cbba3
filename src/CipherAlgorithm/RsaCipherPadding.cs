/*
 * Padding choices taken by RSA encryption and decryption: raw, PKCS1 or OAEP.
 */
namespace Quill.Foundation.Common.CipherAlgorithm
{
    /// <summary>
    /// RSA密文填充模式
    /// </summary>
    public enum RsaCipherPadding
    {
        Raw,
        PKCS1,
        OAEP
    }
}
