/*
 * Runs each cipher once on a string that mixes Chinese and ASCII, then shows the timing wheel
 * firing. AES and SM4 turn text into Base64 or hex ciphertext and back, and RSA signs with a new
 * 2048-bit pair whose keys pass through PKCS8 PEM text. The timer callback completes a
 * TaskCompletionSource that the program awaits, so the process stays alive until the callback
 * runs.
 */
using System.Security.Cryptography;
using Quill.Foundation.Common.CipherAlgorithm;
using Quill.Foundation.Common.TimingWheel;

const string text = "Hello, Quill! 你好";

var aes = new AesAlgorithm("0123456789abcdef0123456789abcdef", "fedcba9876543210");
var aesCiphertext = aes.EncryptBase64(text, CipherMode.CBC, PaddingMode.PKCS7);
Console.WriteLine($"AES encrypted: {aesCiphertext}");
Console.WriteLine($"AES decrypted: {aes.DecryptBase64(aesCiphertext, CipherMode.CBC, PaddingMode.PKCS7)}");

var sm4 = new Sm4Algorithm("0123456789abcdef", "fedcba9876543210", Sm4Algorithm.CipherMode.CBC, Sm4Algorithm.CipherPadding.PKCS7Padding);
var sm4Ciphertext = sm4.EncryptHex(text);
Console.WriteLine($"SM4 encrypted: {sm4Ciphertext}");
Console.WriteLine($"SM4 decrypted: {sm4.DecryptHex(sm4Ciphertext)}");

var keyPair = RsaKey.GenerateKeyPair(RsaKeySize.RSA2048);
var rsa = new RsaAlgorithm(RsaKey.GetKeyPkcs8Pem(keyPair.Public), RsaKey.GetKeyPkcs8Pem(keyPair.Private));
var signature = rsa.SignBase64(text, RsaSignerPadding.PKCS1, RsaDigest.SHA256);
Console.WriteLine($"RSA signature: {signature}");
Console.WriteLine($"RSA verified: {rsa.VerifyBase64(text, signature, RsaSignerPadding.PKCS1, RsaDigest.SHA256)}");

var fired = new TaskCompletionSource();
MultilayerTimingWheel.AddTask(new TimingWheelTask(TimeSpan.FromMilliseconds(500), task =>
{
    Console.WriteLine($"Timer fired at {DateTime.Now:HH:mm:ss.fff} (due {task.ExpectedTime:HH:mm:ss.fff})");
    fired.SetResult();
    return Task.CompletedTask;
}));
Console.WriteLine($"Timer scheduled at {DateTime.Now:HH:mm:ss.fff}");
// WaitAsync throws TimeoutException if the callback has not run within ten seconds, so a timer
// that never fires cannot hang the program.
await fired.Task.WaitAsync(TimeSpan.FromSeconds(10));
