/*
 * Reads its text as a public key: BuildParameter sends Value through GetPublicKeyParameter, which
 * takes X.509 or PKCS#1 PEM, certificate PEM or X.509 Base64, and parsing happens during
 * construction.
 */
using System.Buffers.Text;
using Org.BouncyCastle.Crypto;
using Quill.Foundation.Common.Extensions;

namespace Quill.Foundation.Common.CipherAlgorithm
{
    /// <summary>
    /// RSA公钥
    /// </summary>
    public class RsaPublicKey : RsaKey
    {
        /// <summary>
        /// 构造器
        /// </summary>
        public RsaPublicKey(string value) : base(value)
        {
        }
        
        /// <summary>
        /// 构造器
        /// </summary>
        public RsaPublicKey(string value, RsaKeySize size) : base(value, size)
        {
        }

        /// <summary>
        /// 构建BouncyCastle公钥参数对象
        /// </summary>
        protected override AsymmetricKeyParameter BuildParameter() => GetPublicKeyParameter(Value);

        /// <summary>
        /// The size comes from the caller and is not checked against the key.
        /// </summary>
        public static RsaPublicKey Of(string value, RsaKeySize size)
        {
            return new RsaPublicKey(value, size);
        }
        
        /// <summary>
        /// Converts a string implicitly, parsing it and measuring its size right away, so invalid
        /// text throws at the conversion.
        /// </summary>
        public static implicit operator RsaPublicKey(string value)
        {
            return new RsaPublicKey(value);
        }
    }
}
