/*
 * Wraps BouncyCastle RSA for encryption, decryption, signing and verification, built from a public
 * key, a private key or both. Encrypt and Verify use the public key, while Decrypt and Sign use
 * the private key. A missing key surfaces only when an operation asks for it. The static factories
 * map the enum choices to BouncyCastle digests, padded ciphers and signers, and each operation
 * builds a fresh cipher or signer. Long input is cut into chunks that fit one RSA block, and the
 * per-chunk results are concatenated.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Signers;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Quill.Foundation.Common.CipherAlgorithm
{
    /// <summary>
    /// Rsa加密解密
    /// </summary>
    public class RsaAlgorithm
    {
        /// <summary>
        /// Null when the instance was built from a private key alone.
        /// </summary>
        private readonly RsaKey? _publicKey;
        private readonly RsaKey? _privateKey;
        private readonly Encoding _encoding;

        /// <summary>
        /// Chains to the public-key constructor, then sets both keys; the encoding is assigned
        /// again with the same result.
        /// </summary>
        public RsaAlgorithm(RsaPublicKey publicKey, RsaPrivateKey privateKey, Encoding? encoding = null)
        : this(publicKey, encoding)
        {
            _publicKey = publicKey;
            _privateKey = privateKey;
            _encoding = encoding ?? Encoding.UTF8;
        }

        public RsaAlgorithm(RsaPublicKey publicKey, Encoding? encoding = null)
        {
            _publicKey = publicKey;
            _encoding = encoding ?? Encoding.UTF8;
        }

        public RsaAlgorithm(RsaPrivateKey privateKey, Encoding? encoding = null)
        {
            _privateKey = privateKey;
            _encoding = encoding ?? Encoding.UTF8;
        }

        /// <summary>
        /// Throws on first use rather than at construction, so an instance with one key works for
        /// the operations that need only that key.
        /// </summary>
        private RsaKey PublicKey => _publicKey ?? throw new ArgumentException("尚未配置 RSA 公钥");
        private RsaKey PrivateKey => _privateKey ?? throw new ArgumentException("尚未配置 RSA 私钥");

        public byte[] Encrypt(byte[] plaintextBytes, RsaCipherPadding padding, RsaOaepDigest? oaepDigest = null)
        {
            var cipher = GetCipher(padding, oaepDigest);
            cipher.Init(true, PublicKey.Parameter);
            // The chunk size depends on padding: for a 2048-bit key with PKCS1 it is 256 - 11 =
            // 245 bytes, so 500 bytes become chunks of 245, 245 and 10, each encrypting to 256
            // bytes, 768 in all.
            var blockSize = cipher.GetInputBlockSize();
            var remain = plaintextBytes.Length;

            using var stream = new MemoryStream();
            // Empty input never enters the loop and yields an empty array.
            while (remain > 0)
            {
                var start = plaintextBytes.Length - remain;
                var length = Math.Min(remain, blockSize);
                var blockBytes = cipher.ProcessBlock(plaintextBytes, start, length);
                stream.Write(blockBytes, 0, blockBytes.Length);
                remain -= length;
            }
            return stream.ToArray();
        }

        public byte[] Decrypt(byte[] ciphertextBytes, RsaCipherPadding padding, RsaOaepDigest? oaepDigest = null)
        {
            var cipher = GetCipher(padding, oaepDigest);
            cipher.Init(false, PrivateKey.Parameter);
            // Treats Size as a bit count: 2048 gives 256-byte chunks, so the 768-byte example
            // decrypts as three blocks. The ciphertext must therefore be whole blocks, as Encrypt
            // produces.
            var blockSize = PrivateKey.Size / 8;
            var remain = ciphertextBytes.Length;

            using var stream = new MemoryStream();
            while (remain > 0)
            {
                var start = ciphertextBytes.Length - remain;
                var length = Math.Min(remain, blockSize);
                var blockBytes = cipher.ProcessBlock(ciphertextBytes, start, length);
                stream.Write(blockBytes, 0, blockBytes.Length);
                remain -= length;
            }
            return stream.ToArray();
        }

        public string EncryptBase64(string plaintext, RsaCipherPadding padding, RsaOaepDigest? oaepDigest = null)
        {
            var plaintextBytes = _encoding.GetBytes(plaintext);
            return Convert.ToBase64String(Encrypt(plaintextBytes, padding, oaepDigest));
        }
        public string DecryptBase64(string ciphertextBase64, RsaCipherPadding padding, RsaOaepDigest? oaepDigest = null)
        {
            var ciphertextBytes = Convert.FromBase64String(ciphertextBase64);
            var plaintextBytes = Decrypt(ciphertextBytes, padding, oaepDigest);
            return _encoding.GetString(plaintextBytes);
        }

        /// <summary>
        /// Hashes the data with contentDigest; under PSS the salt length equals that digest's size,
        /// and mfgDigest drives the mask function.
        /// </summary>
        public byte[] Sign(byte[] plaintextBytes, RsaSignerPadding padding, RsaDigest contentDigest, RsaDigest? mfgDigest = null)
        {
            var signer = GetSigner(padding, contentDigest, mfgDigest);
            signer.Init(true, PrivateKey.Parameter);
            signer.BlockUpdate(plaintextBytes, 0, plaintextBytes.Length);
            return signer.GenerateSignature();
        }

        public bool Verify(byte[] plaintextBytes, byte[] signatureBytes, RsaSignerPadding padding, RsaDigest contentDigest, RsaDigest? mfgDigest = null)
        {
            var signer = GetSigner(padding, contentDigest, mfgDigest);
            signer.Init(false, PublicKey.Parameter);
            signer.BlockUpdate(plaintextBytes, 0, plaintextBytes.Length);
            // A mismatch is reported as false.
            return signer.VerifySignature(signatureBytes);
        }

        public string SignBase64(string plaintext, RsaSignerPadding padding, RsaDigest contentDigest, RsaDigest? mfgDigest = null)
        {
            var plaintextBytes = _encoding.GetBytes(plaintext);
            return Convert.ToBase64String(Sign(plaintextBytes, padding, contentDigest, mfgDigest));
        }

        public bool VerifyBase64(string plaintext, string signatureBase64, RsaSignerPadding padding, RsaDigest contentDigest, RsaDigest? mfgDigest = null)
        {
            var plaintextBytes = _encoding.GetBytes(plaintext);
            var signatureBytes = Convert.FromBase64String(signatureBase64);
            return Verify(plaintextBytes, signatureBytes, padding, contentDigest, mfgDigest);
        }

        /// <summary>
        /// Shared by the cipher and signer factories; an enum value outside the listed cases throws
        /// NotImplementedException.
        /// </summary>
        public static IDigest GetDigest(RsaDigest digest)
        {
            return digest switch
            {
                RsaDigest.MD2 => new MD2Digest(),
                RsaDigest.MD5 => new MD5Digest(),
                RsaDigest.SHA1 => new Sha1Digest(),
                RsaDigest.SHA224 => new Sha224Digest(),
                RsaDigest.SHA256 => new Sha256Digest(),
                RsaDigest.SHA384 => new Sha384Digest(),
                RsaDigest.SHA512 => new Sha512Digest(),
                _ => throw new NotImplementedException($"未知的摘要算法类型“{digest}”"),
            };
        }

        /// <summary>
        /// Raw applies no padding, and PKCS1 uses v1.5 padding. OAEP needs oaepDigest for both its
        /// hash and mask digests, and passes no label.
        /// </summary>
        public static IAsymmetricBlockCipher GetCipher(RsaCipherPadding padding, RsaOaepDigest? oaepDigest)
        {
            return padding switch
            {
                RsaCipherPadding.Raw => new RsaEngine(),
                RsaCipherPadding.PKCS1 => new Pkcs1Encoding(new RsaEngine()),
                RsaCipherPadding.OAEP => oaepDigest is null ? throw new ArgumentNullException(nameof(oaepDigest))
                    : new OaepEncoding(new RsaEngine(), GetDigest(oaepDigest.ContentDigest), GetDigest(oaepDigest.MFGDigest), null),
                _ => throw new NotImplementedException($"未知的密文填充模式“{padding}”"),
            };
        }

        /// <summary>
        /// PKCS1 signing ignores mfgDigest, while PSS requires it and throws ArgumentNullException
        /// without it; PSS runs on a blinded RSA engine.
        /// </summary>
        public static ISigner GetSigner(RsaSignerPadding padding, RsaDigest contentDigest, RsaDigest? mfgDigest)
        {
            return padding switch
            {
                RsaSignerPadding.PKCS1 => new RsaDigestSigner(GetDigest(contentDigest)),
                RsaSignerPadding.PSS => new PssSigner(new RsaBlindedEngine(), GetDigest(contentDigest), GetDigest(mfgDigest ?? throw new ArgumentNullException(nameof(mfgDigest))), GetDigest(contentDigest).GetDigestSize()),
                _ => throw new NotImplementedException($"未知的签名填充模式“{padding}”"),
            };
        }


    }
}
