/*
 * Reads its text as a private key: BuildParameter sends Value through GetPrivateKeyParameter,
 * which takes PKCS#8 or PKCS#1 PEM or PKCS#8 Base64. Construction parses at once, so invalid text
 * throws when the object is created.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Quill.Foundation.Common.Extensions;

namespace Quill.Foundation.Common.CipherAlgorithm
{
    /// <summary>
    /// RSA私钥
    /// </summary>
    public class RsaPrivateKey : RsaKey
    {
        /// <summary>
        /// 构造器
        /// </summary>
        public RsaPrivateKey(string value) : base(value)
        {
        }
        
        /// <summary>
        /// 构造器
        /// </summary>
        public RsaPrivateKey(string value, RsaKeySize size) : base(value, size)
        {
        }

        /// <summary>
        /// 构建BouncyCastle私钥参数对象
        /// </summary>
        protected override AsymmetricKeyParameter BuildParameter() => GetPrivateKeyParameter(Value);
        
        /// <summary>
        /// The given size is stored as is, without measuring the key.
        /// </summary>
        public static RsaPrivateKey Of(string value, RsaKeySize size)
        {
            return new RsaPrivateKey(value, size);
        }
        
        /// <summary>
        /// Lets a plain string be assigned where an RsaPrivateKey is expected; the size is measured
        /// from the parsed key, and any parse error surfaces at the assignment.
        /// </summary>
        public static implicit operator RsaPrivateKey(string value)
        {
            return new RsaPrivateKey(value);
        }
    }
}
