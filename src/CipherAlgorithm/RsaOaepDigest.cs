namespace Quill.Foundation.Common.CipherAlgorithm
{
    /// <summary>
    /// RSA Optimal Asymmetric Encryption Padding（OAEP）加密时使用的摘要算法
    /// </summary>
    public class RsaOaepDigest
    {
        /// <summary>
        /// 构造器
        /// </summary>
        public RsaOaepDigest(RsaDigest contentDigest, RsaDigest mfgDigest)
        {
            // Neither digest is validated, and both properties stay settable after construction.
            ContentDigest = contentDigest;
            // MFGDigest is used for MGF1 mask generation and may differ from the content digest;
            // OAEP decryption needs the same pair that was used to encrypt.
            MFGDigest = mfgDigest;
        }
        
        /// <summary>
        /// 构造器
        /// </summary>
        public RsaOaepDigest(RsaDigest digest) : this(digest, digest)
        {
        }

        /// <summary>
        /// 内容摘要算法
        /// </summary>
        public RsaDigest ContentDigest { get; set; }

        /// <summary>
        /// 掩码生成摘要算法
        /// </summary>
        public RsaDigest MFGDigest { get; set; }
    }
}
