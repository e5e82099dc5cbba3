/*
 * Padding schemes for RSA signing and verifying: PKCS1 or PSS.
 */
namespace Quill.Foundation.Common.CipherAlgorithm
{
    /// <summary>
    /// RSA签名填充模式
    /// </summary>
    public enum RsaSignerPadding
    {
        PKCS1,
        PSS
    }
}
