/*
 * Attribute that attaches an alternate name to any kind of code element.
 */
namespace Quill.Foundation.Common.Infrastructures;

/// <summary>
/// 别名
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public class AliasAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
