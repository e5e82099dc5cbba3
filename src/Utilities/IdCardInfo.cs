using System.Collections.Generic;

namespace Quill.Foundation.Common.Utilities;

/// <summary>
/// Holds values passed in by the caller; this class does not parse or check the card number itself.
/// </summary>
public class IdCardInfo
{
    public IdCardInfo(KeyValuePair<string, string> provincePair, DateOnly birthday, bool isFemale)
    {
        ProvinceCode = provincePair.Key;
        ProvinceName = provincePair.Value;
        Birthday = birthday;
        IsFemale = isFemale;
    }

    /// <summary>
    /// Province code.
    /// </summary>
    public string ProvinceCode { get; }

    /// <summary>
    /// Province name.
    /// </summary>
    public string ProvinceName { get; }

    /// <summary>
    /// Birthday.
    /// </summary>
    public DateOnly Birthday { get; }

    /// <summary>
    /// Is female.
    /// </summary>
    public bool IsFemale { get; }
}
