/*
 * Holds an RSA key's text together with its parsed BouncyCastle parameter and bit size, and offers
 * static helpers that move keys between bare Base64 DER, PEM (PKCS#1 and PKCS#8/X.509), PFX and
 * certificate files, and the .NET RSACryptoServiceProvider. A subclass decides whether the text is
 * read as a public or private key by overriding BuildParameter, which the constructor calls right
 * after storing the text. Input format is detected with two regular expressions: PEM text always
 * contains hyphens, so it can never pass the Base64 test. Most conversions parse through
 * ConvertPemToKeyParameter or ConvertBase64ToKeyParameter and then re-encode with GetKeyPkcs8Pem
 * or GetKeyPkcs8Base64.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Quill.Foundation.Common.Extensions;

namespace Quill.Foundation.Common.CipherAlgorithm
{
    /// <summary>
    /// RSA密钥
    /// </summary>
    public abstract class RsaKey
    {
        /// <summary>
        /// Anchored at both ends, so the whole string must be Base64 characters or whitespace; an
        /// empty string fails because at least one character is required, and any hyphen (as in PEM
        /// armour) makes it fail.
        /// </summary>
        private const string _base64Pattern = "^[a-zA-Z0-9+/=\\s]+$";
        
        /// <summary>
        /// Not anchored, so a PEM block anywhere in the text matches; the optional uppercase words
        /// let labels such as "RSA PUBLIC KEY", "ENCRYPTED PRIVATE KEY" or "CERTIFICATE" through,
        /// and the body must be Base64 characters and whitespace only.
        /// </summary>
        private const string _pemPattern = @"-+\s*BEGIN\s+([A-Z]+\s+)*(KEY|CERTIFICATE)\s*-+\s+[a-zA-Z0-9+/=\s]+\s+-+\s*END\s+([A-Z]+\s+)*(KEY|CERTIFICATE)\s*-+";
        
        /// <summary>
        /// Called from the base constructor, so an override can rely on Value already being set but
        /// not on anything the subclass constructor assigns.
        /// </summary>
        protected abstract AsymmetricKeyParameter BuildParameter();

        /// <summary>
        /// 构造器
        /// </summary>
        public RsaKey(string value)
        {
            Value = value;
            // Must follow the Value assignment because BuildParameter overrides read Value; a
            // parse failure here makes construction throw.
            Parameter = BuildParameter();
            // Size is measured from the parsed key, for example 2048 for a key with a 2048-bit
            // modulus.
            Size = GetKeySize(Parameter);
        }
        
        public RsaKey(string value, RsaKeySize size)
        {
            Value = value;
            Parameter = BuildParameter();
            // Here the size is taken from the caller's enum value as is and the key is not
            // inspected, so it can differ from the real modulus length.
            Size = (int)size;
        }

        public string Value { get; }
        
        public AsymmetricKeyParameter Parameter { get; }
        
        public int Size { get; }

        /// <summary>
        /// 生成公私钥
        /// </summary>
        public static AsymmetricCipherKeyPair GenerateKeyPair(RsaKeySize size)
        {
            var rsaKeyPairGenerator = new RsaKeyPairGenerator();
            // The enum's numeric value is passed as the strength, so it is used directly as the
            // modulus length in bits.
            rsaKeyPairGenerator.Init(new KeyGenerationParameters(new SecureRandom(), (int)size));
            return rsaKeyPairGenerator.GenerateKeyPair();
        }

        /// <summary>
        /// 获取公私钥的PEM格式字符串（PKCS8标准 公钥：X.509格式 私钥：PKCS#8格式）
        /// </summary>
        public static string GetKeyPkcs8Pem(AsymmetricKeyParameter keyParameter)
        {
            using (var stringWriter = new StringWriter())
            using (var pemWriter = new PemWriter(stringWriter))
            {
                // Private keys go through Pkcs8Generator, which gives an unencrypted "PRIVATE KEY"
                // block; public keys are written by PemWriter as an X.509 SubjectPublicKeyInfo
                // "PUBLIC KEY" block.
                if (keyParameter.IsPrivate)
                {
                    var pkcs8Generator = new Pkcs8Generator(keyParameter);
                    
                    pemWriter.WriteObject(pkcs8Generator.Generate());
                }
                else
                {
                    pemWriter.WriteObject(keyParameter);
                }

                return stringWriter.ToString();
            }
        }
        
        /// <summary>
        /// 获取公私钥的Base64字符串（PKCS8标准 公钥：X.509格式 私钥：PKCS#8格式）
        /// </summary>
        public static string GetKeyPkcs8Base64(AsymmetricKeyParameter keyParameter)
        {
            // The result is the DER of PrivateKeyInfo or SubjectPublicKeyInfo in Base64, on one
            // line and without PEM headers.
            if (keyParameter.IsPrivate)
            {
                var privateKeyInfo = PrivateKeyInfoFactory.CreatePrivateKeyInfo(keyParameter);
                
                return Convert.ToBase64String(privateKeyInfo.ToAsn1Object().GetEncoded());
            }
            else
            {
                var publicKeyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(keyParameter);

                return Convert.ToBase64String(publicKeyInfo.ToAsn1Object().GetEncoded());
            }
        }
        
        /// <summary>
        /// 通过PKCS8公钥Base64字符串或X.509 PEM字符串获取公钥参数
        /// </summary>
        public static AsymmetricKeyParameter GetPublicKeyParameter(string publicKeyPkcs8)
        {
            // PEM is tested first; a Base64 string cannot also match the PEM pattern because it
            // has no hyphens. Input that matches neither pattern raises NotImplementedException.
            if (publicKeyPkcs8.IsMatch(_pemPattern))
            {
                return ConvertPemToKeyParameter(publicKeyPkcs8, false);
            }
            else if (publicKeyPkcs8.IsMatch(_base64Pattern))
            {
                return ConvertBase64ToKeyParameter(publicKeyPkcs8, false);
            }
            else
            {
                throw new NotImplementedException("无效的PKCS8 RSA公钥");
            }
        }
        
        /// <summary>
        /// 通过PKCS8私钥Base64字符串或X.509 PEM字符串获取私钥参数
        /// </summary>
        public static AsymmetricKeyParameter GetPrivateKeyParameter(string privateKeyPkcs8)
        {
            if (privateKeyPkcs8.IsMatch(_pemPattern))
            {
                return ConvertPemToKeyParameter(privateKeyPkcs8, true);
            }
            else if (privateKeyPkcs8.IsMatch(_base64Pattern))
            {
                return ConvertBase64ToKeyParameter(privateKeyPkcs8, true);
            }
            else
            {
                throw new NotImplementedException("无效的PKCS8 RSA私钥");
            }
        }

        /// <summary>
        /// 获取RSA加密服务提供程序
        /// </summary>
        public static RSACryptoServiceProvider GetRsaCryptoProvider(AsymmetricKeyParameter keyParameter)
        {
            // The key is handed to .NET as DER bytes (PKCS#8 for private, SubjectPublicKeyInfo for
            // public), and the byte count from the import is discarded; the caller owns the
            // returned provider and must dispose it.
            var rsaCryptoProvider = new RSACryptoServiceProvider();
            
            if (keyParameter.IsPrivate)
            {
                var privateKeyInfo = PrivateKeyInfoFactory.CreatePrivateKeyInfo(keyParameter);
                rsaCryptoProvider.ImportPkcs8PrivateKey(privateKeyInfo.GetEncoded(), out _);
            }
            else
            {
                var publicKeyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(keyParameter);
                rsaCryptoProvider.ImportSubjectPublicKeyInfo(publicKeyInfo.GetEncoded(), out _);
            }

            return rsaCryptoProvider;
        }

        /// <summary>
        /// 获取密钥大小
        /// </summary>
        public static int GetKeySize(AsymmetricKeyParameter keyParameter)
        {
            // A provider is created only to read KeySize and is disposed on return.
            using var rsaCryptoProvider = GetRsaCryptoProvider(keyParameter);
            return rsaCryptoProvider.KeySize;
        }

        /// <summary>
        /// 将PFX证书转换为私钥
        /// </summary>
        public static AsymmetricCipherKeyPair ConvertPfxToKeyPair(Stream pfxStream, string password)
        {
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            // A null password stays null instead of becoming an empty character array.
            store.Load(pfxStream, password?.ToCharArray());

            // Only the first alias that holds a key entry is used, even if the store holds
            // several.
            string keyEntryAlias = store.Aliases.FirstOrDefault(x => store.IsKeyEntry(x));

            // The cast requires an RSA private key with CRT components; any other key type throws
            // InvalidCastException.
            RsaPrivateCrtKeyParameters privateKey = (RsaPrivateCrtKeyParameters)store.GetKey(keyEntryAlias).Key;

            // The public half is rebuilt from the private key's modulus and public exponent, so
            // the store's certificate is not read.
            return new AsymmetricCipherKeyPair(new RsaKeyParameters(false, privateKey.Modulus, privateKey.PublicExponent), privateKey);
        }
        
        /// <summary>
        /// 将CER证书转换为公钥
        /// </summary>
        public static AsymmetricKeyParameter ConvertCerToPublicKeyParameter(Stream cerStream)
        {
            // The whole stream is read into memory and parsed as a BouncyCastle certificate, so
            // DER input is expected.
            var certificateBytes = cerStream.ToBytes();
            var certificate = new X509Certificate(certificateBytes);

            return certificate.GetPublicKey();
        }

        /// <summary>
        /// 将X.509 PEM字符串转换为BouncyCastle RSA密钥参数对象
        /// </summary>
        public static AsymmetricKeyParameter ConvertPemToKeyParameter(string keyPem, bool isPrivate)
        {
            if(!keyPem.IsMatch(_pemPattern))
            {
                throw new InvalidOperationException("错误的PEM RSA" + (isPrivate ? "私钥" : "公钥"));
            }

            using(var stream = new MemoryStream(Encoding.UTF8.GetBytes(keyPem)))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            using (var pemReader = new PemReader(reader))
            {
                // PemReader returns a different object type depending on the block label: a key
                // parameter for "PUBLIC KEY", "RSA PUBLIC KEY" or "PRIVATE KEY", a key pair for
                // "RSA PRIVATE KEY", and a certificate for "CERTIFICATE".
                var keyObject = pemReader.ReadObject();

                switch(keyObject)
                {
                    case AsymmetricKeyParameter keyParameter:
                        // Returned as read, whatever isPrivate says.
                        return keyParameter;
                    case AsymmetricCipherKeyPair keyPair:
                        // A PKCS#1 private block gives both halves, and isPrivate picks one of
                        // them, so a public key can be pulled out of private-key PEM.
                        return isPrivate ? keyPair.Private : keyPair.Public;
                    case X509Certificate certificate:
                        return certificate.GetPublicKey();
                    default:
                        throw new NotImplementedException("无效的PEM RSA" + (isPrivate ? "私钥" : "公钥"));
                }
            }
        }
        
        /// <summary>
        /// 将PKCS8 BASE64字符串转换为BouncyCastle RSA密钥参数对象
        /// </summary>
        public static AsymmetricKeyParameter ConvertBase64ToKeyParameter(string keyBase64, bool isPrivate)
        {
            if (!keyBase64.IsMatch(_base64Pattern))
            {
                throw new InvalidOperationException("错误的BASE64 RSA" + (isPrivate ? "私钥" : "公钥"));
            }
            
            // The DER must be a PKCS#8 PrivateKeyInfo or an X.509 SubjectPublicKeyInfo, chosen by
            // isPrivate; Convert.FromBase64String skips the whitespace that the pattern allows.
            var asn1Object = Asn1Object.FromByteArray(Convert.FromBase64String(keyBase64));
            
            return isPrivate ? PrivateKeyFactory.CreateKey(PrivateKeyInfo.GetInstance(asn1Object)) : PublicKeyFactory.CreateKey(SubjectPublicKeyInfo.GetInstance(asn1Object));
        }

        /// <summary>
        /// 将PEM字符串转换为BASE64字符串
        /// </summary>
        public static string ConvertPemToBase64(string keyPem, bool isPrivate)
        {
            // Base64 input is returned unchanged, whitespace included, with no check that it holds
            // a key.
            if (keyPem.IsMatch(_base64Pattern))
            {
                return keyPem;
            }
            else if(keyPem.IsMatch(_pemPattern))
            {
                var keyParameter = ConvertPemToKeyParameter(keyPem, isPrivate);
                
                // Re-encoding means PKCS#1 PEM input comes out as PKCS#8 or X.509 Base64, and
                // certificate PEM gives the certificate's public key.
                return GetKeyPkcs8Base64(keyParameter);
            }
            else
            {
                throw new NotImplementedException("无效的的PEM RSA密钥");
            }
        }
        
        /// <summary>
        /// 将BASE64字符串转换为PEM字符串
        /// </summary>
        public static string ConvertBase64ToPem(string keyBase64, bool isPrivate)
        {
            // PEM input is returned unchanged, whatever its label.
            if (keyBase64.IsMatch(_pemPattern))
            {
                return keyBase64;
            }
            else if (keyBase64.IsMatch(_base64Pattern))
            {
                // Base64 is parsed as PKCS#8 or X.509 DER and then written back out as PEM, so
                // only the armour is added.
                var keyParameter = isPrivate ? GetPrivateKeyParameter(keyBase64) : GetPublicKeyParameter(keyBase64);

                return GetKeyPkcs8Pem(keyParameter);
            }
            else
            {
                throw new NotImplementedException("无效的的BASE64 RSA密钥");
            }
        }

        /// <summary>
        /// 将公钥从PKCS1格式转换为PKCS8格式
        /// </summary>
        public static string ConvertPublicKeyPkcs1ToPkcs8(string publicKeyPkcs1Pem)
        {
            // 解析 PKCS1 PEM 格式的公钥
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(publicKeyPkcs1Pem)))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            using (var pemReader = new PemReader(reader))
            {
                // PemReader also returns RsaKeyParameters for a "PUBLIC KEY" block, so PKCS#8
                // input passes this check too and is rewritten in the same form.
                if (pemReader.ReadObject() is RsaKeyParameters publicKeyParameter && !publicKeyParameter.IsPrivate)
                {
                    // 创建公钥信息
                    var publicKeyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKeyParameter);

                    // 获取 PKCS8 格式的公钥
                    byte[] publicKeyPkcs8 = publicKeyInfo.GetDerEncoded();

                    // 将 PKCS8 格式的公钥转换为 PEM 格式
                    using (var stringWriter = new StringWriter())
                    using (var pemWriter = new PemWriter(stringWriter))
                    {
                        // The DER SubjectPublicKeyInfo is wrapped under the "PUBLIC KEY" label,
                        // giving the same output as GetKeyPkcs8Pem for a public key.
                        var pemObject = new Org.BouncyCastle.Utilities.IO.Pem.PemObject("PUBLIC KEY", publicKeyPkcs8);

                        pemWriter.WriteObject(pemObject);

                        return stringWriter.ToString();
                    }
                }
                else
                {
                    throw new NotImplementedException("无效的PKCS1 PEM RSA公钥");
                }
            }
        }
        
        /// <summary>
        /// 将公钥从PKCS8格式转换为PKCS1格式
        /// </summary>
        public static string ConvertPublicKeyPkcs8ToPkcs1(string publicKeyPkcs8Pem)
        {
            // 解析 PKCS8 PEM 格式的公钥
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(publicKeyPkcs8Pem)))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            using (var pemReader = new PemReader(reader))
            {
                // Both "PUBLIC KEY" and "RSA PUBLIC KEY" blocks yield RsaKeyParameters here, so
                // either label is accepted.
                if (pemReader.ReadObject() is RsaKeyParameters publicKeyParameter && !publicKeyParameter.IsPrivate)
                {
                    // 创建公钥信息
                    var publicKeyInfo = new RsaPublicKeyStructure(publicKeyParameter.Modulus, publicKeyParameter.Exponent);

                    // 获取 PKCS1 格式的公钥
                    byte[] publicKeyPkcs1 = publicKeyInfo.GetDerEncoded();

                    // 将 PKCS1 格式的公钥转换为 PEM 格式
                    using (var stringWriter = new StringWriter())
                    using (var pemWriter = new PemWriter(stringWriter))
                    {
                        var pemObject = new Org.BouncyCastle.Utilities.IO.Pem.PemObject("RSA PUBLIC KEY", publicKeyPkcs1);

                        pemWriter.WriteObject(pemObject);

                        return stringWriter.ToString();
                    }
                }
                else
                {
                    throw new NotImplementedException("无效的PKCS8 PEM RSA公钥");
                }
            }
        }
        
        /// <summary>
        /// 将私钥从PKCS1格式转换为PKCS8格式
        /// </summary>
        public static string ConvertPrivateKeyPkcs1ToPkcs8(string privateKeyPkcs1Pem)
        {
            // 解析 PKCS1 PEM 格式的私钥
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(privateKeyPkcs1Pem)))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            using (var pemReader = new PemReader(reader))
            {
                AsymmetricKeyParameter privateKeyParameter;
                
                object pemObject = pemReader.ReadObject();

                // A "PRIVATE KEY" (PKCS#8) block arrives as CRT parameters, and a "RSA PRIVATE
                // KEY" (PKCS#1) block arrives as a key pair, so both are accepted.
                if(pemObject is RsaPrivateCrtKeyParameters rsaPrivateCrtKeyParameters)
                {
                    privateKeyParameter = rsaPrivateCrtKeyParameters;
                }
                else if(pemObject is AsymmetricCipherKeyPair keyPair)
                {
                    privateKeyParameter = keyPair.Private;
                }
                else
                {
                    throw new NotImplementedException("无效的PKCS1 PEM RSA私钥");
                }

                // 将 PKCS1 格式的私钥转换为 PKCS8 格式
                using (var stringWriter = new StringWriter())
                using (var pemWriter = new PemWriter(stringWriter))
                {
                    // 获取 PKCS8 格式的私钥信息
                    var pkcs8PrivateKeyInfo = new Pkcs8Generator(privateKeyParameter);

                    // 写入 PKCS8 格式的私钥
                    pemWriter.WriteObject(pkcs8PrivateKeyInfo);

                    // 获取 PEM 格式的私钥字符串
                    return stringWriter.ToString();
                }
            }
        }
        
        /// <summary>
        /// 将私钥从PKCS8格式转换为PKCS1格式
        /// </summary>
        public static string ConvertPrivateKeyPkcs8ToPkcs1(string privateKeyPkcs8Pem)
        {
            // 解析 PKCS8 PEM 格式的私钥
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(privateKeyPkcs8Pem)))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            using (var pemReader = new PemReader(reader))
            {
                // Only a PKCS#8 "PRIVATE KEY" block yields CRT parameters directly; a PKCS#1 block
                // comes back as a key pair and is rejected here.
                if (pemReader.ReadObject() is RsaPrivateCrtKeyParameters privateKeyParameter)
                {
                    // 创建私钥信息
                    var privateKey = PrivateKeyFactory.CreateKey(PrivateKeyInfoFactory.CreatePrivateKeyInfo(privateKeyParameter));

                    // 将私钥以 PKCS1 PEM 格式写出
                    using (var stringWriter = new StringWriter())
                    using (var pemWriter = new PemWriter(stringWriter))
                    {
                        // Writing a private RSA key parameter object makes PemWriter emit a PKCS#1
                        // "RSA PRIVATE KEY" block.
                        pemWriter.WriteObject(privateKey);

                        return stringWriter.ToString();
                    }
                }
                else
                {
                    throw new NotImplementedException("无效的PKCS8 PEM RSA私钥");
                }
            }
        }
    }
}
