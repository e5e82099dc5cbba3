/*
 * Exercises the cipher wrappers with xUnit. It covers AES in CBC, ECB and GCM, SM4, SM2, the
 * BouncyCastle-based RsaAlgorithm with the RsaKey format conversions, and the
 * System.Security.Cryptography-based SysRsaAlgorithm with certificate loading through SysRsaKey.
 * One RSA 2048 key pair and its PKCS8 PEM strings are built once in static fields and shared by
 * the RSA tests, while certificates and SM2 keys come fresh from helper methods. Most tests
 * round-trip text and then check that a changed message, key, mode, nonce or associated data is
 * rejected.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Quill.Foundation.Common.CipherAlgorithm;

namespace Quill.Foundation.Common.Tests;

public class CipherTests
{
    /// <summary>
    /// Mixes multi-byte Chinese characters with ASCII, so each round trip also proves the string
    /// encoding survives encrypt and decrypt.
    /// </summary>
    private const string Text = "你好, Quill! 0123456789";
    /// <summary>
    /// Repeats a 10-character piece 60 times: 600 characters, or 960 bytes in UTF-8 (5 + 1 + 3×3 +
    /// 1 = 16 bytes per piece). That is far more than one 2048-bit RSA block, so the RSA round trip
    /// has to span several blocks.
    /// </summary>
    private static readonly string LongText = string.Concat(Enumerable.Repeat("Quill 长文本 ", 60));
    /// <summary>
    /// RSA generation is slow, so the pair is made once when the class is first used and shared by
    /// every test that reads these static fields.
    /// </summary>
    private static readonly AsymmetricCipherKeyPair Pair = RsaKey.GenerateKeyPair(RsaKeySize.RSA2048);
    private static readonly string PublicPem = RsaKey.GetKeyPkcs8Pem(Pair.Public);
    private static readonly string PrivatePem = RsaKey.GetKeyPkcs8Pem(Pair.Private);

    /// <summary>
    /// Builds a self-signed RSA 2048 certificate valid from one day before to one day after now, so
    /// it is current whenever the test runs. The PFX and CER tests export it to get key material.
    /// </summary>
    private static X509Certificate2 CreateCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=Quill Test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
    }

    /// <summary>
    /// Generates an EC key pair on the sm2p256v1 curve. The public key is passed as the hex of the
    /// uncompressed point, which is 65 bytes or 130 hex characters. The private key is passed as
    /// the scalar D in base 16.
    /// </summary>
    private static (Sm2PublicKey, Sm2PrivateKey) CreateSm2Keys()
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(new ECDomainParameters(GMNamedCurves.GetByName("sm2p256v1")), new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        return (new Sm2PublicKey(Convert.ToHexString(((ECPublicKeyParameters)pair.Public).Q.GetEncoded(false))),
                new Sm2PrivateKey(((ECPrivateKeyParameters)pair.Private).D.ToString(16)));
    }

    [Fact]
    public void Aes_RoundTripsCbcBase64AndEcbHex()
    {
        // The key is 32 characters and the IV 16; the same instance serves both modes.
        var aes = new AesAlgorithm("0123456789abcdef0123456789abcdef", "fedcba9876543210");
        var cbc = aes.EncryptBase64(Text, CipherMode.CBC, PaddingMode.PKCS7);
        var ecb = aes.EncryptHex(Text, CipherMode.ECB, PaddingMode.PKCS7);

        Assert.Equal(Text, aes.DecryptBase64(cbc, CipherMode.CBC, PaddingMode.PKCS7));
        Assert.Equal(Text, aes.DecryptHex(ecb, CipherMode.ECB, PaddingMode.PKCS7));
        // Both ciphertexts are compared in the same hex form, so the inequality shows that CBC and
        // ECB really produce different output for the same text and key.
        Assert.NotEqual(Convert.ToHexString(Convert.FromBase64String(cbc)), ecb);

        // The key-only constructor must still handle CBC; the test requires only that encrypt and
        // decrypt on the same instance agree.
        var withoutIv = new AesAlgorithm("0123456789abcdef");
        Assert.Equal(Text, withoutIv.DecryptBase64(withoutIv.EncryptBase64(Text, CipherMode.CBC, PaddingMode.PKCS7), CipherMode.CBC, PaddingMode.PKCS7));
    }

    [Fact]
    public void AesGcm_RoundTripsWithAndWithoutAssociatedData()
    {
        var aes = new AesAlgorithm("0123456789abcdef");

        // The 12-character nonce, and any associated data, must be given again on decrypt. The
        // second call adds associated data and uses the hex forms.
        Assert.Equal(Text, aes.GcmDecryptBase64(aes.GcmEncryptBase64(Text, "nonce-012345"), "nonce-012345"));
        Assert.Equal(Text, aes.GcmDecryptHex(aes.GcmEncryptHex(Text, "nonce-012345", "order-1"), "nonce-012345", "order-1"));
    }

    [Fact]
    public void AesGcm_RejectsTamperedCiphertextWrongAssociatedDataAndShortNonce()
    {
        var aes = new AesAlgorithm("0123456789abcdef");
        var nonce = Encoding.UTF8.GetBytes("nonce-012345");
        var ad = Encoding.UTF8.GetBytes("order-1");
        var ciphertext = aes.GcmEncrypt(Encoding.UTF8.GetBytes(Text), nonce, ad);

        // The ciphertext is still untouched here, so this failure comes only from the wrong
        // associated data, reported as BouncyCastle's InvalidCipherTextException.
        Assert.Throws<InvalidCipherTextException>(() => aes.GcmDecrypt(ciphertext, nonce, Encoding.UTF8.GetBytes("order-2")));
        // Flips the lowest bit of the first byte in place. The authentication check must then fail
        // even though the associated data is correct.
        ciphertext[0] ^= 1;
        Assert.Throws<InvalidCipherTextException>(() => aes.GcmDecrypt(ciphertext, nonce, ad));
        // A 5-character nonce is refused before any encryption, with InvalidOperationException
        // rather than a cipher exception.
        Assert.Throws<InvalidOperationException>(() => aes.GcmEncryptBase64(Text, "short"));
    }

    [Fact]
    public void Ciphers_RejectWrongKeyOrIvLength()
    {
        // A 15-character AES key and a 10-character IV are rejected with
        // InvalidOperationException. The SM4 checks below use ArgumentException instead, for a
        // 17-character key and a 4-character IV.
        Assert.Throws<InvalidOperationException>(() => new AesAlgorithm("0123456789abcde"));
        Assert.Throws<InvalidOperationException>(() => new AesAlgorithm("0123456789abcdef", "0123456789"));
        Assert.Throws<ArgumentException>(() => new Sm4Algorithm("0123456789abcdef0", Sm4Algorithm.CipherMode.ECB, Sm4Algorithm.CipherPadding.PKCS7Padding));
        Assert.Throws<ArgumentException>(() => new Sm4Algorithm("0123456789abcdef", "0123", Sm4Algorithm.CipherMode.CBC, Sm4Algorithm.CipherPadding.PKCS7Padding));
    }

    [Theory]
    [InlineData(RsaCipherPadding.PKCS1)]
    [InlineData(RsaCipherPadding.OAEP)]
    [InlineData(RsaCipherPadding.Raw)]
    public void Rsa_RoundTripsTextLongerThanOneBlock(RsaCipherPadding padding)
    {
        // public key from PEM, private key from Base64
        var rsa = new RsaAlgorithm(PublicPem, RsaKey.GetKeyPkcs8Base64(Pair.Private));
        // The same digest object is passed with every padding in the theory, and each padding must
        // round-trip with it.
        var digest = new RsaOaepDigest(RsaDigest.SHA256, RsaDigest.SHA1);

        var ciphertext = rsa.EncryptBase64(LongText, padding, digest);

        // More than 256 bytes, the size of one 2048-bit block, shows the output was split into at
        // least two blocks.
        Assert.True(Convert.FromBase64String(ciphertext).Length > 256);
        Assert.Equal(LongText, rsa.DecryptBase64(ciphertext, padding, digest));
    }

    [Theory]
    [InlineData(RsaSignerPadding.PKCS1)]
    [InlineData(RsaSignerPadding.PSS)]
    public void Rsa_SignsAndVerifies(RsaSignerPadding padding)
    {
        var rsa = new RsaAlgorithm(PublicPem, PrivatePem);

        // The same padding and digest arguments must be given to sign and to verify.
        var signature = rsa.SignBase64(Text, padding, RsaDigest.SHA256, RsaDigest.SHA256);

        Assert.True(rsa.VerifyBase64(Text, signature, padding, RsaDigest.SHA256, RsaDigest.SHA256));
        // Appending one character changes the message, and verification reports false rather than
        // throwing.
        Assert.False(rsa.VerifyBase64(Text + "!", signature, padding, RsaDigest.SHA256, RsaDigest.SHA256));
    }

    [Fact]
    public void Rsa_MissingKeyOrOaepDigestIsReported()
    {
        // A public-key-only instance can encrypt, but decrypting asks for the missing private key.
        var publicOnly = new RsaAlgorithm(new RsaPublicKey(PublicPem));
        var ciphertext = publicOnly.Encrypt(Encoding.UTF8.GetBytes(Text), RsaCipherPadding.PKCS1);

        // These messages are compared exactly, so changing their text in the library breaks this
        // test.
        Assert.Equal("尚未配置 RSA 私钥", Assert.Throws<ArgumentException>(() => publicOnly.Decrypt(ciphertext, RsaCipherPadding.PKCS1)).Message);
        Assert.Equal("尚未配置 RSA 公钥", Assert.Throws<ArgumentException>(() => new RsaAlgorithm(new RsaPrivateKey(PrivatePem)).VerifyBase64(Text, "AA==", RsaSignerPadding.PKCS1, RsaDigest.SHA256)).Message);
        // OAEP without a digest argument throws ArgumentNullException, while the PKCS1 call above
        // needs no digest at all.
        Assert.Throws<ArgumentNullException>(() => publicOnly.EncryptBase64(Text, RsaCipherPadding.OAEP));
        // SysRsaAlgorithm and Sm2Algorithm report a missing private key in the same way when asked
        // to sign.
        Assert.Equal("尚未配置 RSA 私钥", Assert.Throws<ArgumentException>(() => new SysRsaAlgorithm(new SysRsaPublicKey(PublicPem)).SignBase64(Text, RSASignaturePadding.Pkcs1, HashAlgorithmName.SHA256)).Message);
        Assert.Equal("尚未配置 SM2 私钥", Assert.Throws<ArgumentException>(() => new Sm2Algorithm(CreateSm2Keys().Item1).SignBase64(Text)).Message);
    }

    [Fact]
    public void RsaKey_GeneratesAndConvertsBetweenPemBase64Pkcs1AndPkcs8()
    {
        // A 1024-bit pair keeps generation quick, and Size reads back 1024 from the PEM.
        var pair = RsaKey.GenerateKeyPair(RsaKeySize.RSA1024);
        var publicPem = RsaKey.GetKeyPkcs8Pem(pair.Public);
        var privatePem = RsaKey.GetKeyPkcs8Pem(pair.Private);
        Assert.Equal(1024, new RsaPrivateKey(privatePem).Size);

        // PEM to Base64 and back must reproduce the PEM exactly. The bool tells the converters
        // whether the key is private.
        Assert.Equal(publicPem, RsaKey.ConvertBase64ToPem(RsaKey.ConvertPemToBase64(publicPem, false), false));
        Assert.Equal(privatePem, RsaKey.ConvertBase64ToPem(RsaKey.ConvertPemToBase64(privatePem, true), true));

        // Converting to PKCS1 switches the PEM header to the RSA-specific form, and converting
        // back must give the original PKCS8 text character for character.
        var publicPkcs1 = RsaKey.ConvertPublicKeyPkcs8ToPkcs1(publicPem);
        var privatePkcs1 = RsaKey.ConvertPrivateKeyPkcs8ToPkcs1(privatePem);
        Assert.Contains("BEGIN RSA PUBLIC KEY", publicPkcs1);
        Assert.Contains("BEGIN RSA PRIVATE KEY", privatePkcs1);
        Assert.Equal(publicPem, RsaKey.ConvertPublicKeyPkcs1ToPkcs8(publicPkcs1));
        Assert.Equal(privatePem, RsaKey.ConvertPrivateKeyPkcs1ToPkcs8(privatePkcs1));
        // Text that parses as no key throws NotImplementedException.
        Assert.Throws<NotImplementedException>(() => RsaKey.GetPublicKeyParameter("not a key!"));
    }

    [Fact]
    public void RsaKey_ReadsKeyPairFromPfxAndPublicKeyFromCer()
    {
        using var certificate = CreateCertificate();

        // The PFX export carries the private key under the password, and the CER export carries
        // only the public key.
        var pair = RsaKey.ConvertPfxToKeyPair(new MemoryStream(certificate.Export(X509ContentType.Pfx, "secret")), "secret");
        var publicKey = RsaKey.ConvertCerToPublicKeyParameter(new MemoryStream(certificate.Export(X509ContentType.Cert)));

        // Both exports come from one certificate, so the public keys are equal; the
        // sign-and-verify below then confirms the private key matches that public key.
        Assert.Equal(pair.Public, publicKey);
        var rsa = new RsaAlgorithm(RsaKey.GetKeyPkcs8Pem(publicKey), RsaKey.GetKeyPkcs8Pem(pair.Private));
        Assert.True(rsa.VerifyBase64(Text, rsa.SignBase64(Text, RsaSignerPadding.PKCS1, RsaDigest.SHA256), RsaSignerPadding.PKCS1, RsaDigest.SHA256));
    }

    [Fact]
    public void SysRsa_EncryptsAndSignsWithPkcs8Text()
    {
        // The private key is given as bare PKCS8 Base64 and the public key as PEM; both text forms
        // are accepted.
        var rsa = new SysRsaAlgorithm(PublicPem, RsaKey.GetKeyPkcs8Base64(Pair.Private));

        var ciphertext = rsa.EncryptBase64(Text, RSAEncryptionPadding.OaepSHA1);
        var signature = rsa.SignBase64(Text, RSASignaturePadding.Pkcs1, HashAlgorithmName.SHA256);

        Assert.Equal(Text, rsa.DecryptBase64(ciphertext, RSAEncryptionPadding.OaepSHA1));
        Assert.True(rsa.VerifyBase64(Text, signature, RSASignaturePadding.Pkcs1, HashAlgorithmName.SHA256));
        Assert.False(rsa.VerifyBase64(Text + "!", signature, RSASignaturePadding.Pkcs1, HashAlgorithmName.SHA256));
        // The same instance also round-trips with OAEP SHA-256 and with PSS signatures.
        Assert.Equal(Text, rsa.DecryptBase64(rsa.EncryptBase64(Text, RSAEncryptionPadding.OaepSHA256), RSAEncryptionPadding.OaepSHA256));
        Assert.True(rsa.VerifyBase64(Text, rsa.SignBase64(Text, RSASignaturePadding.Pss, HashAlgorithmName.SHA256), RSASignaturePadding.Pss, HashAlgorithmName.SHA256));
    }

    [Fact]
    public void SysRsa_EncryptsAndSignsWithPfxAndCerCertificates()
    {
        using var certificate = CreateCertificate();
        // SysRsaKey yields certificates: the private side from the PFX and the public side from
        // the CER.
        var privateKey = SysRsaKey.ConvertPfxToCertificate(new MemoryStream(certificate.Export(X509ContentType.Pfx, "secret")), "secret");
        var publicKey = SysRsaKey.ConvertCerToCertificate(new MemoryStream(certificate.Export(X509ContentType.Cert)));
        var rsa = new SysRsaAlgorithm(publicKey, privateKey);

        var ciphertext = rsa.EncryptBase64(Text, RSAEncryptionPadding.OaepSHA256);
        var signature = rsa.SignBase64(Text, RSASignaturePadding.Pss, HashAlgorithmName.SHA256);

        Assert.Equal(Text, rsa.DecryptBase64(ciphertext, RSAEncryptionPadding.OaepSHA256));
        Assert.True(rsa.VerifyBase64(Text, signature, RSASignaturePadding.Pss, HashAlgorithmName.SHA256));
    }

    [Theory]
    [InlineData(Sm2Algorithm.Mode.C1C2C3, Sm2Algorithm.Mode.C1C3C2)]
    [InlineData(Sm2Algorithm.Mode.C1C3C2, Sm2Algorithm.Mode.C1C2C3)]
    public void Sm2_RoundTripsInItsModeAndFailsInTheOther(Sm2Algorithm.Mode mode, Sm2Algorithm.Mode otherMode)
    {
        var (publicKey, privateKey) = CreateSm2Keys();
        var sm2 = new Sm2Algorithm(publicKey, privateKey);

        // The mode names the order of the ciphertext's C1, C2 and C3 parts. Decrypting under the
        // other order fails with InvalidCipherTextException.
        var ciphertext = sm2.EncryptHex(Text, mode);

        Assert.Equal(Text, sm2.DecryptHex(ciphertext, mode));
        Assert.Throws<InvalidCipherTextException>(() => sm2.DecryptHex(ciphertext, otherMode));
    }

    [Fact]
    public void Sm2_SignsAndVerifiesWithAndWithoutUserId()
    {
        var (publicKey, privateKey) = CreateSm2Keys();
        var plain = new Sm2Algorithm(publicKey, privateKey);
        // A signer with a user id rejects a signature made without one, so the id changes what is
        // signed and both sides need the same id.
        var withId = new Sm2Algorithm(publicKey, privateKey, userId: Encoding.UTF8.GetBytes("alice@quill"));

        var signature = plain.SignBase64(Text);
        var signatureWithId = withId.SignHex(Text);

        Assert.True(plain.VerifyBase64(Text, signature));
        Assert.False(plain.VerifyBase64(Text + "!", signature));
        Assert.True(withId.VerifyHex(Text, signatureWithId));
        // The signature is plain's Base64 signature, which withId must refuse.
        Assert.False(withId.VerifyBase64(Text, signature));
    }

    [Fact]
    public void Sm2_PlainRsConvertsToAsn1AndBack()
    {
        var (publicKey, privateKey) = CreateSm2Keys();
        var sm2 = new Sm2Algorithm(publicKey, privateKey);
        var data = Encoding.UTF8.GetBytes(Text);

        // Sign returns an ASN.1 encoded pair, and the plain form is r and s at 32 bytes each for
        // this 256-bit curve, 64 in all.
        var plainRs = Sm2Algorithm.Asn1RsToPlainRs(sm2.Sign(data));

        Assert.Equal(64, plainRs.Length);
        Assert.True(sm2.Verify(data, Sm2Algorithm.PlainRsToAsn1Rs(plainRs)));
        // 63 bytes cannot split into two 32-byte halves, so the conversion throws
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => Sm2Algorithm.PlainRsToAsn1Rs(new byte[63]));
    }

    [Fact]
    public void Sm4_RoundTripsWithAndWithoutIv()
    {
        var cbc = new Sm4Algorithm("0123456789abcdef", "fedcba9876543210", Sm4Algorithm.CipherMode.CBC, Sm4Algorithm.CipherPadding.PKCS7Padding);
        // ECB takes no IV, so it has a constructor without one; CBC takes a 16-character IV.
        var ecb = new Sm4Algorithm("0123456789abcdef", Sm4Algorithm.CipherMode.ECB, Sm4Algorithm.CipherPadding.PKCS7Padding);

        Assert.Equal(Text, cbc.DecryptBase64(cbc.EncryptBase64(Text)));
        Assert.Equal(Text, ecb.DecryptHex(ecb.EncryptHex(Text)));
        // Same key and text, but CBC and ECB must give different hex.
        Assert.NotEqual(cbc.EncryptHex(Text), ecb.EncryptHex(Text));
    }
}
