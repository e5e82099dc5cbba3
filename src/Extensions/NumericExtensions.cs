namespace Quill.Foundation.Common.Extensions;

/// <summary>
///     数値型のエクステンションメソッド
/// </summary>
public static class NumericExtensions
{
    /// <summary>
    ///     正の方向へ丸めを行います。
    /// </summary>
    /// <param name="source">元の数値</param>
    /// <param name="decimals">小数点以下の桁数</param>
    /// <returns></returns>
    public static decimal RoundPositive(this decimal source, int decimals = 0)
    {
        // Every value rounds toward positive infinity: 2.4 and 2.5 become 3, and -2.5 becomes -2.
        return Math.Round(source, decimals, MidpointRounding.ToPositiveInfinity);
    }

    /// <summary>
    ///     負の方向へ丸めを行います。
    /// </summary>
    /// <param name="source">元の数値</param>
    /// <param name="decimals">小数点以下の桁数</param>
    /// <returns></returns>
    public static decimal RoundNegative(this decimal source, int decimals = 0)
    {
        // Every value rounds toward negative infinity: 2.5 and 2.6 become 2, and -2.5 becomes -3.
        return Math.Round(source, decimals, MidpointRounding.ToNegativeInfinity);
    }

    /// <summary>
    ///     四捨五入
    /// </summary>
    /// <param name="source">元の数値</param>
    /// <param name="decimals">小数点以下の桁数</param>
    /// <returns></returns>
    public static decimal RoundNormal(this decimal source, int decimals = 0)
    {
        // Midpoints go away from zero, e.g. 2.5 becomes 3 and -2.5 becomes -3, unlike Math.Round's
        // default banker's rounding, which gives 2.
        return Math.Round(source, decimals, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    ///     小数点以下末尾の 0 を除く
    /// </summary>
    /// <param name="source">元の数値</param>
    /// <returns></returns>
    public static decimal TrimZeroTail(this decimal source)
    {
        // This uses the current culture. With a ',' decimal separator no '.' is found, so the
        // value comes back unchanged.
        var value = source.ToString();
        if (!value.Contains('.'))
        {
            return source;
        }

        // 1.500 becomes "1.5" and 2.00 becomes "2"; parsing then drops the decimal's stored scale.
        value = value.TrimEnd('0').TrimEnd('.');
        return decimal.Parse(value);
    }

    /// <summary>
    ///     比較対象と正負記号が同じ場合に true を返す
    /// </summary>
    /// <param name="source"></param>
    /// <param name="target"></param>
    /// <returns></returns>
    public static bool IsSameMathSign(this decimal source, decimal target)
    {
        // Zero has no sign here, so any comparison involving 0 returns false.
        if (source < 0 && target < 0) return true;
        return source > 0 && target > 0;
    }

    /// <summary>
    ///     比較対象と正負記号が違う場合に true を返す
    /// </summary>
    /// <param name="source"></param>
    /// <param name="target"></param>
    /// <returns></returns>
    public static bool IsDifferentMathSign(this decimal source, decimal target)
    {
        // Zero is never different either, so 0 against -1 returns false.
        if (source < 0 && target > 0) return true;
        return source > 0 && target < 0;
    }
}
