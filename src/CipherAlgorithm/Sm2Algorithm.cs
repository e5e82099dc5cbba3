/*
 * Wraps BouncyCastle's SM2 engine and signer on the sm2p256v1 curve to encrypt, decrypt, sign and
 * verify. The string variants encode text with the configured encoding and carry the bytes as
 * Base64 or hex. Keys arrive as hex text and become EC key parameters in the constructor. The
 * public key drives encryption and verification, and the private key drives decryption and
 * signing; a missing key throws only when an operation needs it. Each call builds a fresh engine
 * or signer, and static helpers convert signatures between the 64-byte r||s form and the DER
 * SEQUENCE form the signer produces.
 */
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;

namespace Quill.Foundation.Common.CipherAlgorithm;

public class Sm2Algorithm
{
    /// <summary>
    /// 加密结果顺序类型
    /// </summary>
    public enum Mode
    {
        /// <summary>
        /// 将加密结果排列成 c1c2c3 顺序
        /// </summary>
        C1C2C3,
        /// <summary>
        /// 将加密结果排列成 c1c3c2 顺序
        /// </summary>
        C1C3C2
    }

    /// <summary>
    /// 摘要算法类型
    /// </summary>
    public enum Sm2Digest
    {
        /// <summary>
        /// SM3 is the default in every encrypt and decrypt overload; the engine uses this digest
        /// for the C3 hash and key derivation, so both sides must choose the same one.
        /// </summary>
        SM3,
        MD5,
        SHA1,
        SHA256,
        SHA384,
        SHA512
    }

    /// <summary>
    /// Byte length of each of r and s in the plain signature form, so 64 bytes hold both.
    /// </summary>
    private const int _rsLength = 32;
    /// <summary>
    /// Curve parameters shared by both key parsers; the curve is 256-bit, so a coordinate or
    /// private scalar is 32 bytes, or 64 hex characters.
    /// </summary>
    private static readonly X9ECParameters _x9 = GMNamedCurves.GetByName("sm2p256v1");
    /// <summary>
    /// Null when the chosen constructor did not take this key; the properties below turn that into
    /// an ArgumentException at the point of use.
    /// </summary>
    private readonly ICipherParameters? _publicKeyParameter;
    private readonly ICipherParameters? _privateKeyParameter;
    private readonly Encoding _encoding;
    /// <summary>
    /// Null makes Sign and Verify pass the bare key, so the signer uses its own default ID; signer
    /// and verifier must agree on this value.
    /// </summary>
    private readonly byte[]? _userId;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="publicKeyHex">SM2 公钥</param>
    /// <param name="privateKeyHex">SM2 私钥</param>
    /// <param name="encoding">文本编码器</param>
    /// <param name="userId">用户 ID</param>
    public Sm2Algorithm(Sm2PublicKey? publicKeyHex, Sm2PrivateKey? privateKeyHex, Encoding? encoding = null, byte[]? userId = null)
    {
        // Both keys are parsed eagerly, so hex that cannot be parsed fails here rather than at the
        // first operation.
        _publicKeyParameter = GetPublicKeyParameter(publicKeyHex!);
        _privateKeyParameter = GetPrivateKeyParameter(privateKeyHex!);
        // UTF-8 unless another encoding is given; the same encoding converts text in both
        // directions, so decrypting with a different one garbles the text.
        _encoding = encoding ?? Encoding.UTF8;
        _userId = userId;
    }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="publicKeyHex">SM2 公钥</param>
    /// <param name="encoding">文本编码器</param>
    /// <param name="userId">用户 ID</param>
    public Sm2Algorithm(Sm2PublicKey? publicKeyHex, Encoding? encoding = null, byte[]? userId = null)
    {
        _publicKeyParameter = GetPublicKeyParameter(publicKeyHex!);
        _encoding = encoding ?? Encoding.UTF8;
        _userId = userId;
    }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="privateKeyHex">SM2 私钥</param>
    /// <param name="encoding">文本编码器</param>
    /// <param name="userId">用户 ID</param>
    public Sm2Algorithm(Sm2PrivateKey? privateKeyHex, Encoding? encoding = null, byte[]? userId = null)
    {
        _privateKeyParameter = GetPrivateKeyParameter(privateKeyHex!);
        _encoding = encoding ?? Encoding.UTF8;
        _userId = userId;
    }

    /// <summary>
    /// 公钥参数
    /// </summary>
    private ICipherParameters PublicKeyParameter
    {
        // An instance built with only a private key reaches this throw from Encrypt, Verify and
        // their string variants.
        get => _publicKeyParameter ?? throw new ArgumentException("尚未配置 SM2 公钥");
    }

    /// <summary>
    /// 私钥参数
    /// </summary>
    private ICipherParameters PrivateKeyParameter
    {
        // An instance built with only a public key reaches this throw from Decrypt, Sign and their
        // string variants.
        get => _privateKeyParameter ?? throw new ArgumentException("尚未配置 SM2 私钥");
    }

    /// <summary>
    /// 加密
    /// </summary>
    /// <param name="plaintextBytes">待加密字节数组</param>
    /// <param name="mode">密文顺序类型</param>
    /// <param name="digest">摘要算法</param>
    /// <returns>密文字节数组</returns>
    public byte[] Encrypt(byte[] plaintextBytes, Mode mode, Sm2Digest digest = Sm2Digest.SM3)
    {
        // Decryption must use the same mode and digest; C1C3C2 places the C3 hash before the
        // ciphertext C2, and C1C2C3 places it after.
        var engine = new SM2Engine(GetDigest(digest), GetMode(mode));
        // Wrapping the key with a random source supplies the ephemeral value SM2 encryption needs,
        // so encrypting the same bytes twice gives different ciphertexts.
        engine.Init(true, new ParametersWithRandom(PublicKeyParameter));
        // The output holds the uncompressed point C1 (65 bytes), C3 (the digest length) and C2
        // (the plaintext length); for example, 5 plaintext bytes with SM3 give 65 + 32 + 5 = 102
        // bytes.
        return engine.ProcessBlock(plaintextBytes, 0, plaintextBytes.Length);
    }

    /// <summary>
    /// 解密
    /// </summary>
    /// <param name="ciphertextBytes">待解密字节数组</param>
    /// <param name="mode">密文顺序类型</param>
    /// <param name="digest">摘要算法</param>
    /// <returns>明文字节数组</returns>
    public byte[] Decrypt(byte[] ciphertextBytes, Mode mode, Sm2Digest digest = Sm2Digest.SM3)
    {
        var engine = new SM2Engine(GetDigest(digest), GetMode(mode));
        // Decryption needs no randomness, so the bare private key is passed; a wrong key, mode or
        // digest fails the engine's C3 check and throws.
        engine.Init(false, PrivateKeyParameter);
        return engine.ProcessBlock(ciphertextBytes, 0, ciphertextBytes.Length);
    }

    /// <summary>
    /// 加密并使用 Base64 编码文本
    /// </summary>
    /// <param name="plaintext">明文</param>
    /// <param name="mode">密文顺序类型</param>
    /// <param name="digest">摘要算法</param>
    /// <returns>Base64 密文字符串</returns>
    public string EncryptBase64(string plaintext, Mode mode, Sm2Digest digest = Sm2Digest.SM3)
    {
        var plaintextBytes = _encoding.GetBytes(plaintext);
        return Convert.ToBase64String(Encrypt(plaintextBytes, mode, digest));
    }

    /// <summary>
    /// 解密 Base64 编码文本
    /// </summary>
    /// <param name="ciphertextBase64">Base64 密文</param>
    /// <param name="mode">密文顺序类型</param>
    /// <param name="digest">摘要算法</param>
    /// <returns>明文字符串</returns>
    public string DecryptBase64(string ciphertextBase64, Mode mode, Sm2Digest digest = Sm2Digest.SM3)
    {
        // Invalid Base64 throws a FormatException before any decryption is tried.
        var ciphertextBytes = Convert.FromBase64String(ciphertextBase64);
        var plaintextBytes = Decrypt(ciphertextBytes, mode, digest);
        return _encoding.GetString(plaintextBytes);
    }

    /// <summary>
    /// 加密并使用 Hex 编码文本
    /// </summary>
    /// <param name="plaintext">明文</param>
    /// <param name="mode">密文顺序类型</param>
    /// <param name="digest">摘要算法</param>
    /// <returns>Hex 密文字符串</returns>
    public string EncryptHex(string plaintext, Mode mode, Sm2Digest digest = Sm2Digest.SM3)
    {
        var plaintextBytes = _encoding.GetBytes(plaintext);
        // ToHexString produces uppercase hex, twice as many characters as ciphertext bytes.
        return Convert.ToHexString(Encrypt(plaintextBytes, mode, digest));
    }

    /// <summary>
    /// 解密 Hex 编码文本
    /// </summary>
    /// <param name="ciphertextHex">Hex 密文</param>
    /// <param name="mode">密文顺序类型</param>
    /// <param name="digest">摘要算法</param>
    /// <returns>明文字符串</returns>
    public string DecryptHex(string ciphertextHex, Mode mode, Sm2Digest digest = Sm2Digest.SM3)
    {
        // FromHexString accepts either letter case but throws on odd length or on non-hex
        // characters.
        var ciphertextBytes = Convert.FromHexString(ciphertextHex);
        var plaintextBytes = Decrypt(ciphertextBytes, mode, digest);
        return _encoding.GetString(plaintextBytes);
    }

    /// <summary>
    /// 签名
    /// </summary>
    /// <param name="plaintextBytes">待签名数据</param>
    /// <returns>签名字节数组</returns>
    public byte[] Sign(byte[] plaintextBytes)
    {
        var sm2Signer = new SM2Signer();
        // When a user ID is set, it travels with the key so the signer hashes it into the Z value
        // that prefixes the message digest.
        var parameter = _userId != null
            ? new ParametersWithID(PrivateKeyParameter, _userId)
            : PrivateKeyParameter;

        // Signing draws a fresh random nonce, so two signatures of the same bytes differ, yet both
        // verify.
        sm2Signer.Init(true, parameter);
        sm2Signer.BlockUpdate(plaintextBytes, 0, plaintextBytes.Length);
        // Returns the DER SEQUENCE of r and s; Asn1RsToPlainRs converts it to the 64-byte r||s
        // form.
        return sm2Signer.GenerateSignature();
    }

    /// <summary>
    /// 验签
    /// </summary>
    /// <param name="plaintextBytes">待验签数据</param>
    /// <param name="signatureBytes">签名</param>
    /// <returns>验签结果</returns>
    public bool Verify(byte[] plaintextBytes, byte[] signatureBytes)
    {
        var sm2Signer = new SM2Signer();
        // The user ID must match the one used for signing, or verification returns false.
        var parameter = _userId != null
            ? new ParametersWithID(PublicKeyParameter, _userId)
            : PublicKeyParameter;

        sm2Signer.Init(false, parameter);
        sm2Signer.BlockUpdate(plaintextBytes, 0, plaintextBytes.Length);
        // Expects the DER form, so a plain 64-byte r||s signature must first pass through
        // PlainRsToAsn1Rs.
        return sm2Signer.VerifySignature(signatureBytes);
    }

    /// <summary>
    /// 签名文本并以 Base64 编码
    /// </summary>
    /// <param name="plaintext">明文</param>
    /// <returns>Base64 编码文本</returns>
    public string SignBase64(string plaintext)
    {
        var plaintextBytes = _encoding.GetBytes(plaintext);
        return Convert.ToBase64String(Sign(plaintextBytes));
    }

    /// <summary>
    /// 验签文本并以 Base64 编码
    /// </summary>
    /// <param name="plaintext">明文</param>
    /// <param name="signatureBase64">Base64 签名</param>
    /// <returns>验签结果</returns>
    public bool VerifyBase64(string plaintext, string signatureBase64)
    {
        // The text is encoded with the instance encoding, so the signer must have encoded it the
        // same way for the bytes to match.
        var plaintextBytes = _encoding.GetBytes(plaintext);
        var signatureBytes = Convert.FromBase64String(signatureBase64);
        return Verify(plaintextBytes, signatureBytes);
    }

    /// <summary>
    /// 签名文本并以 Hex 编码
    /// </summary>
    /// <param name="plaintext">明文</param>
    /// <returns>Hex 编码文本</returns>
    public string SignHex(string plaintext)
    {
        var plaintextBytes = _encoding.GetBytes(plaintext);
        return Convert.ToHexString(Sign(plaintextBytes));
    }

    /// <summary>
    /// 验签文本并以 Hex 编码
    /// </summary>
    /// <param name="plaintext">明文</param>
    /// <param name="signatureHex">Hex 签名</param>
    /// <returns>验签结果</returns>
    public bool VerifyHex(string plaintext, string signatureHex)
    {
        var plaintextBytes = _encoding.GetBytes(plaintext);
        var signatureBytes = Convert.FromHexString(signatureHex);
        return Verify(plaintextBytes, signatureBytes);
    }

    /// <summary>
    /// 获取公钥参数
    /// </summary>
    /// <param name="publicKeyHex">SM2 公钥</param>
    /// <returns></returns>
    public static ICipherParameters GetPublicKeyParameter(string publicKeyHex)
    {
        // Keys longer than 128 hex characters keep only the last 128; for example, a 130-character
        // key that begins with the uncompressed-point marker 04 is cut down to X followed by Y.
        if (publicKeyHex.Length > 128)
        {
            publicKeyHex = publicKeyHex[^128..];
        }

        // The first 64 characters are X and the rest are Y, each a 32-byte coordinate in hex.
        var x = publicKeyHex[..64];
        var y = publicKeyHex[x.Length..];
        var xBI = new BigInteger(x, 16);
        var yBI = new BigInteger(y, 16);
        var domain = new ECDomainParameters(_x9);
        return new ECPublicKeyParameters(_x9.Curve.CreatePoint(xBI, yBI), domain);
    }

    /// <summary>
    /// 获取私钥参数
    /// </summary>
    /// <param name="privateKeyHex">SM2 私钥</param>
    /// <returns></returns>
    public static ICipherParameters GetPrivateKeyParameter(string privateKeyHex)
    {
        // The hex is read as a non-negative scalar, so leading zeros and keys shorter than 64
        // characters still parse.
        var privateKeyParameter = new BigInteger(privateKeyHex, 16);
        var domain = new ECDomainParameters(_x9);
        return new ECPrivateKeyParameters(privateKeyParameter, domain);
    }

    /// <summary>
    /// 获取密文顺序类型
    /// </summary>
    /// <param name="mode">枚举</param>
    /// <returns></returns>
    /// <exception cref="NotImplementedException"></exception>
    public static SM2Engine.Mode GetMode(Mode mode)
    {
        // Maps the public enum onto BouncyCastle's; the default arm is reached only by a value
        // cast from an undefined integer.
        return mode switch
        {
            Mode.C1C2C3 => SM2Engine.Mode.C1C2C3,
            Mode.C1C3C2 => SM2Engine.Mode.C1C3C2,
            _ => throw new NotImplementedException($"未知的密文顺序类型“{mode}”"),
        };
    }

    /// <summary>
    /// 获取摘要算法
    /// </summary>
    /// <param name="digest">枚举</param>
    /// <returns></returns>
    /// <exception cref="NotImplementedException"></exception>
    public static IDigest GetDigest(Sm2Digest digest)
    {
        // Each call returns a new digest object because the engine keeps running state inside it.
        return digest switch
        {
            Sm2Digest.SM3 => new SM3Digest(),
            Sm2Digest.MD5 => new MD5Digest(),
            Sm2Digest.SHA1 => new Sha1Digest(),
            Sm2Digest.SHA256 => new Sha256Digest(),
            Sm2Digest.SHA384 => new Sha384Digest(),
            Sm2Digest.SHA512 => new Sha512Digest(),
            _ => throw new NotImplementedException($"未知的摘要算法类型“{digest}”"),
        };
    }

    /// <summary>
    /// 提取 pkcs11 签名结果（R+S）转成 BC 库签名结果（SEQUENCE）
    /// </summary>
    /// <param name="signaturePlainBytes">签名纯字节数组</param>
    /// <returns></returns>
    public static byte[] PlainRsToAsn1Rs(byte[] signaturePlainBytes)
    {
        // Only the exact 64-byte r||s layout is accepted; the exception message carries the input
        // as hex.
        if (signaturePlainBytes.Length != 64)
        {
            throw new ArgumentException("error rs: " + Hex.ToHexString(signaturePlainBytes));
        }

        // Sign 1 reads each half as an unsigned big-endian number, so a first byte of 0x80 or more
        // still gives a positive value.
        var r = new BigInteger(1, Arrays.CopyOfRange(signaturePlainBytes, 0, _rsLength));
        var s = new BigInteger(1, Arrays.CopyOfRange(signaturePlainBytes, _rsLength, 64));
        var v = new Asn1EncodableVector();
        v.Add(new DerInteger(r));
        v.Add(new DerInteger(s));
        // DerInteger adds a leading zero byte when the top bit is set, so an r starting with 0x80
        // encodes as 33 content bytes.
        return new DerSequence(v).GetEncoded("DER");
    }

    /// <summary>
    /// 提取 BC 库签名结果（SEQUENCE）转成 pkcs11 签名结果（R+S）
    /// </summary>
    /// <param name="signatureAsn1Bytes">签名结果</param>
    /// <returns></returns>
    public static byte[] Asn1RsToPlainRs(byte[] signatureAsn1Bytes)
    {
        // Brings a signed big-endian two's complement array back to exactly 32 bytes.
        byte[] convertToFixedLengthBytes(BigInteger input)
        {
            var bigIntegerBytes = input.ToByteArray();
            // A value whose top byte is below 0x80 and which has no leading zero byte already
            // fills exactly 32 bytes.
            if (bigIntegerBytes.Length == _rsLength)
            {
                return bigIntegerBytes;
            }
            else if (bigIntegerBytes.Length == 33 && bigIntegerBytes[0] == 0)
            {
                // A 33-byte array with a zero first byte is a 32-byte value whose high bit is set,
                // so the sign byte is dropped.
                return Arrays.CopyOfRange(bigIntegerBytes, 1, 33);
            }
            else if (bigIntegerBytes.Length < _rsLength)
            {
                // Shorter values are right-aligned after zero padding; for example, a 31-byte
                // value lands at offsets 1 to 31 with offset 0 left as zero.
                var bytes = new byte[_rsLength];
                Arrays.Fill(bytes, (byte)0);
                Buffer.BlockCopy(bigIntegerBytes, 0, bytes, _rsLength - bigIntegerBytes.Length, bigIntegerBytes.Length);
                return bytes;
            }

            // Anything with more than 32 significant bytes cannot fit the fixed layout and is
            // rejected.
            throw new ArgumentException("error rs: " + Hex.ToHexString(bigIntegerBytes));
        }

        // Reads the first two elements of the SEQUENCE as the INTEGERs r and s.
        var seq = Asn1Sequence.GetInstance(signatureAsn1Bytes);
        var r = convertToFixedLengthBytes(DerInteger.GetInstance(seq[0]).Value);
        var s = convertToFixedLengthBytes(DerInteger.GetInstance(seq[1]).Value);
        // r fills bytes 0 to 31 and s fills bytes 32 to 63.
        var result = new byte[64];
        Buffer.BlockCopy(r, 0, result, 0, r.Length);
        Buffer.BlockCopy(s, 0, result, _rsLength, s.Length);
        return result;
    }
}
