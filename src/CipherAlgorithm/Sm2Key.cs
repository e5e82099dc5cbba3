namespace Quill.Foundation.Common.CipherAlgorithm;

/// <summary>
/// Wraps a hex key string so public and private keys are distinct types. Both convert implicitly to
/// and from string, so callers can pass plain strings to Sm2Algorithm.
/// </summary>
public abstract class Sm2Key(string value)
{
    public string Value { get; } = value;

    /// <summary>
    /// 隐式转换为 string 类型
    /// </summary>
    /// <param name="key"></param>
    public static implicit operator string(Sm2Key key)
    {
        return key.Value;
    }
}

public class Sm2PublicKey(string value) : Sm2Key(value)
{
    /// <summary>
    /// 隐式转换为 Sm2PublicKey 类型
    /// </summary>
    /// <param name="value"></param>
    public static implicit operator Sm2PublicKey(string value)
    {
        return new Sm2PublicKey(value);
    }
}

public class Sm2PrivateKey(string value) : Sm2Key(value)
{
    /// <summary>
    /// 隐式转换为 Sm2PrivateKey 类型
    /// </summary>
    /// <param name="value"></param>
    public static implicit operator Sm2PrivateKey(string value)
    {
        return new Sm2PrivateKey(value);
    }
}
