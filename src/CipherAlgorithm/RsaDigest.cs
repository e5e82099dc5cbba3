/*
 * Hash algorithms that RSA signing and OAEP digest settings choose from.
 */
namespace Quill.Foundation.Common.CipherAlgorithm
{
    /// <summary>
    /// RSA摘要算法
    /// </summary>
    public enum RsaDigest
    {
        MD2,
        MD5,
        SHA1,
        SHA224,
        SHA256,
        SHA384,
        SHA512
    }
}
