/*
 * Wraps AES under one fixed key, with two routes: block modes through the .NET Aes class, and GCM
 * authenticated encryption through BouncyCastle. The byte-level Encrypt/Decrypt and
 * GcmEncrypt/GcmDecrypt do the cryptographic work. The Base64 and Hex methods only convert
 * plaintext with the configured encoding and ciphertext to or from text around those calls. Key
 * and IV lengths are checked once in the constructor, and every later call relies on that. When no
 * IV is configured, Encrypt puts a fresh IV in front of its output and Decrypt expects it there,
 * so both sides must be built the same way.
 */
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Quill.Foundation.Common.CipherAlgorithm
{
    /// <summary>
    /// Aes加密解密
    /// </summary>
    public class AesAlgorithm
    {
        /// <summary>
        /// Must be 16, 24 or 32 bytes, selecting AES-128, AES-192 or AES-256; the same key also
        /// drives the GCM methods.
        /// </summary>
        private readonly byte[] _keyBytes;
        /// <summary>
        /// Null means a new random IV on each Encrypt call; the string constructor turns an empty
        /// IV string into null.
        /// </summary>
        private readonly byte[] _ivBytes;
        /// <summary>
        /// Applies only to plaintext and nonce/associated-data strings; key and IV strings are
        /// always encoded as UTF-8 by the string constructor.
        /// </summary>
        private readonly Encoding _encoding;

        //字符串密钥，UTF8
        public AesAlgorithm(string key, string iv = null, Encoding encoding = null)
        : this(Encoding.UTF8.GetBytes(key), iv?.Length > 0 ? Encoding.UTF8.GetBytes(iv) : null, encoding)
        {
        }

        //Byte Key 二进制密钥，初始化加密器（Encoding:UTF8）
        public AesAlgorithm(byte[] key, byte[] iv = null, Encoding encoding = null)
        {
            _keyBytes = key;
            _ivBytes = iv;
            _encoding = encoding ?? Encoding.UTF8;

            // Length is counted in bytes, not characters: a 16-character ASCII key passes, but a
            // 16-character key containing multibyte UTF-8 characters is rejected.
            if (_keyBytes.Length != 16 && _keyBytes.Length != 24 && _keyBytes.Length != 32)
            {
                throw new InvalidOperationException("AES Key 长度不正确");
            }
            if (_ivBytes?.Length > 0 && _ivBytes.Length != 16)
            {
                throw new InvalidOperationException("AES IV 长度不正确");
            }
        }

        public byte[] Encrypt(byte[] plaintextBytes, CipherMode mode, PaddingMode padding)
        {
            // A new Aes instance per call keeps the object free of per-call state and gives each
            // call its own random IV.
            using var aes = Aes.Create();
            aes.Key = _keyBytes;
            // With no configured IV, the IV that Aes.Create generated leads the output, so that
            // Decrypt can read it back. ECB mode ignores the IV.
            aes.IV = _ivBytes ?? aes.IV;
            aes.Mode = mode;
            aes.Padding = padding;

            using MemoryStream stream = new();
            // Output layout is IV then ciphertext, e.g. a 5-byte plaintext with PKCS7 padding
            // gives 16 IV bytes plus one 16-byte block, 32 bytes in all.
            if (_ivBytes == null && mode != CipherMode.ECB) stream.Write(aes.IV);
            using CryptoStream cryptoStream = new(stream, aes.CreateEncryptor(), CryptoStreamMode.Write);
            cryptoStream.Write(plaintextBytes, 0, plaintextBytes.Length);
            // Closing flushes the final padded block into the MemoryStream; without it ToArray
            // would miss the last block.
            cryptoStream.Close();
            return stream.ToArray();
        }

        public byte[] Decrypt(byte[] ciphertextBytes, CipherMode mode, PaddingMode padding)
        {
            using var aes = Aes.Create();
            aes.Key = _keyBytes;
            // With no configured IV, the IV is the first block of the ciphertext.
            var offset = _ivBytes == null && mode != CipherMode.ECB ? aes.IV.Length : 0;
            // The range copies the leading 16 bytes as the IV; input shorter than that throws
            // here.
            aes.IV = _ivBytes ?? (offset > 0 ? ciphertextBytes[..offset] : aes.IV);
            aes.Mode = mode;
            aes.Padding = padding;

            using MemoryStream stream = new();
            using CryptoStream cryptoStream = new(stream, aes.CreateDecryptor(), CryptoStreamMode.Write);
            // Only the bytes after the IV are decrypted; offset is 0 when an IV is configured or
            // the mode is ECB.
            cryptoStream.Write(ciphertextBytes, offset, ciphertextBytes.Length - offset);
            // Final block processing and padding removal happen here, so a wrong key or damaged
            // data typically raises a CryptographicException at this point.
            cryptoStream.Close();
            return stream.ToArray();
        }

        public string EncryptBase64(string plaintext, CipherMode mode, PaddingMode padding)
        {
            var plaintextBytes = _encoding.GetBytes(plaintext);
            return Convert.ToBase64String(Encrypt(plaintextBytes, mode, padding));
        }
        public string DecryptBase64(string ciphertextBase64, CipherMode mode, PaddingMode padding)
        {
            var ciphertextBytes = Convert.FromBase64String(ciphertextBase64);
            var plaintextBytes = Decrypt(ciphertextBytes, mode, padding);
            return _encoding.GetString(plaintextBytes);
        }

        public string EncryptHex(string plaintext, CipherMode mode, PaddingMode padding)
        {
            var plaintextBytes = _encoding.GetBytes(plaintext);
            return Convert.ToHexString(Encrypt(plaintextBytes, mode, padding));
        }
        public string DecryptHex(string ciphertextHex, CipherMode mode, PaddingMode padding)
        {
            var ciphertextBytes = Convert.FromHexString(ciphertextHex);
            var plaintextBytes = Decrypt(ciphertextBytes, mode, padding);
            return _encoding.GetString(plaintextBytes);
        }


        /// <summary>
        /// Ignores the configured IV; the caller supplies a 12-byte nonce on each call. The 128-bit
        /// tag makes the output 16 bytes longer than the plaintext, e.g. 10 bytes in, 26 out.
        /// </summary>
        public byte[] GcmEncrypt(byte[] plaintextBytes, byte[] nonceBytes, byte[]? associatedDataBytes = null)
        {
            if (nonceBytes.Length != 12)
            {
                throw new InvalidOperationException("AES nonce 长度不正确");
            }
            var cipher = new GcmBlockCipher(new AesEngine());
            var parameters = new AeadParameters(new KeyParameter(_keyBytes), 128, nonceBytes, associatedDataBytes);
            cipher.Init(true, parameters);

            // GetOutputSize already includes the tag, so the buffer holds both the ProcessBytes
            // output and what DoFinal appends.
            byte[] result = new byte[cipher.GetOutputSize(plaintextBytes.Length)];
            var i = cipher.ProcessBytes(plaintextBytes, 0, plaintextBytes.Length, result, 0);
            // Writes any buffered ciphertext at offset i, then appends the tag.
            cipher.DoFinal(result, i);

            return result;
        }
        public byte[] GcmDecrypt(byte[] ciphertextBytes, byte[] nonceBytes, byte[]? associatedDataBytes = null)
        {
            if (nonceBytes.Length != 12)
            {
                throw new InvalidOperationException("AES nonce 长度不正确");
            }
            var cipher = new GcmBlockCipher(new AesEngine());
            var parameters = new AeadParameters(new KeyParameter(_keyBytes), 128, nonceBytes, associatedDataBytes);
            cipher.Init(false, parameters);

            // When decrypting, the size excludes the 16-byte tag, e.g. 26 bytes in, a 10-byte
            // buffer.
            byte[] result = new byte[cipher.GetOutputSize(ciphertextBytes.Length)];
            var i = cipher.ProcessBytes(ciphertextBytes, 0, ciphertextBytes.Length, result, 0);
            // Checks the tag against the ciphertext, nonce and associated data; a mismatch throws
            // InvalidCipherTextException, so altered input yields no plaintext.
            cipher.DoFinal(result, i);

            return result;
        }

        public string GcmEncryptBase64(string plaintext, string nonce, string? associatedData = null)
        {
            var plaintextBytes = _encoding.GetBytes(plaintext);
            // The nonce text must encode to exactly 12 bytes under the configured encoding, e.g.
            // 12 ASCII characters under UTF-8.
            var nonceBytes = _encoding.GetBytes(nonce);
            // Null means no associated data; an empty string gives an empty array instead.
            var associatedDataBytes = associatedData is null ? null : _encoding.GetBytes(associatedData);
            return Convert.ToBase64String(GcmEncrypt(plaintextBytes, nonceBytes, associatedDataBytes));
        }
        public string GcmDecryptBase64(string ciphertextBase64, string nonce, string? associatedData = null)
        {
            var ciphertextBytes = Convert.FromBase64String(ciphertextBase64);
            var nonceBytes = _encoding.GetBytes(nonce);
            var associatedDataBytes = associatedData is null ? null : _encoding.GetBytes(associatedData);
            var plaintextBytes = GcmDecrypt(ciphertextBytes, nonceBytes, associatedDataBytes);
            return _encoding.GetString(plaintextBytes);
        }

        public string GcmEncryptHex(string plaintext, string nonce, string? associatedData = null)
        {
            var plaintextBytes = _encoding.GetBytes(plaintext);
            var nonceBytes = _encoding.GetBytes(nonce);
            var associatedDataBytes = associatedData is null ? null : _encoding.GetBytes(associatedData);
            return Convert.ToHexString(GcmEncrypt(plaintextBytes, nonceBytes, associatedDataBytes));
        }
        public string GcmDecryptHex(string ciphertextHex, string nonce, string? associatedData = null)
        {
            var ciphertextBytes = Convert.FromHexString(ciphertextHex);
            var nonceBytes = _encoding.GetBytes(nonce);
            var associatedDataBytes = associatedData is null ? null : _encoding.GetBytes(associatedData);
            var plaintextBytes = GcmDecrypt(ciphertextBytes, nonceBytes, associatedDataBytes);
            return _encoding.GetString(plaintextBytes);
        }

    }
}
