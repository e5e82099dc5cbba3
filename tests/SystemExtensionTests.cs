/*
 * Tests a validation attribute that checks every element of a collection against an enum. Also
 * tests expression composition, conditional filtering, and ordering of queryables by property-name
 * strings. Validation runs through a small Filter object and the standard validator, and the query
 * tests share three fixed people.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;

namespace Quill.Foundation.Common.Tests;

public class SystemExtensionTests
{
    private class Filter
    {
        [CollectionEnumDataType(typeof(Permission))] public object? Permissions { get; set; }
        [CollectionEnumDataType(typeof(DayOfWeek))] public object? Days { get; set; }
    }

    private static bool IsValid(object? permissions = null, object? days = null)
    {
        var filter = new Filter { Permissions = permissions, Days = days };
        // Passing true validates every property's attributes; with false the standard validator
        // checks only required-field attributes, and the enum checks would never run.
        return Validator.TryValidateObject(filter, new ValidationContext(filter), null, true);
    }

    /// <summary>
    /// Two people share age 2, so ordering by age alone leaves a and b tied.
    /// </summary>
    private static readonly IQueryable<Person> People = new[]
    {
        new Person { Name = "b", Age = 2, Address = new() { City = "Z" } },
        new Person { Name = "a", Age = 2, Address = new() { City = "Y" } },
        new Person { Name = "c", Age = 1, Address = new() { City = "X" } },
    }.AsQueryable();

    [Fact]
    public void CollectionEnumDataType_ValidatesEveryElementAgainstTheEnum()
    {
        // Enum names, an empty string and ints inside a List all count as valid elements.
        Assert.True(IsValid(new[] { "Read", "" }, new List<int> { 0, 6 }));
        Assert.True(IsValid(new[] { Permission.Read | Permission.Write }));
        Assert.True(IsValid());
        Assert.False(IsValid(new[] { 8 }));
        Assert.False(IsValid(days: new[] { 7 }));
        Assert.False(IsValid(new[] { "Delete" }));
        // A value of another enum type, a double and a bare non-collection value are each
        // rejected.
        Assert.False(IsValid(new[] { DayOfWeek.Monday }));
        Assert.False(IsValid(new[] { 1.0 }));
        Assert.False(IsValid(5));
    }

    [Fact]
    public void Compose_MergesTwoPredicatesOnOneParameter()
    {
        Expression<Func<int, bool>> positive = x => x > 0;
        Expression<Func<int, bool>> even = y => y % 2 == 0;

        // The lambdas name their parameter differently, so composition must put both bodies on one
        // parameter; 4 is positive and even, 3 is odd, and -2 is not positive.
        var both = positive.Compose(even, Expression.AndAlso).Compile();
        var either = positive.Compose(even, Expression.OrElse).Compile();

        Assert.Equal([true, false, false], new[] { 4, 3, -2 }.Select(both));
        Assert.True(either(-2));
        // A null second predicate yields the first expression object itself.
        Assert.Same(positive, positive.Compose(null!, Expression.AndAlso));
    }

    [Fact]
    public void WhereIf_FiltersOnlyWhenTheConditionHoldsOrTheTextIsNotEmpty()
    {
        Assert.Equal(3, People.WhereIf(false, x => x.Age > 1).Count());
        Assert.Equal(2, People.WhereIf(true, x => x.Age > 1).Count());
        // Whitespace-only text counts as empty, so all three people remain.
        Assert.Equal(3, People.WhereIfNotEmpty(" ", x => x.Age > 1).Count());
        Assert.Equal(2, People.WhereIfNotEmpty("a", x => x.Age > 1).Count());
    }

    [Fact]
    public void OrderingByPropertyName_FollowsNestedPathsDirectionsAndThenBy()
    {
        Assert.Equal(["c", "a", "b"], People.OrderBy("Address.City").Select(x => x.Name));
        Assert.Equal(["b", "a", "c"], People.OrderByDescending("Address.City").Select(x => x.Name));
        // a and b tie at age 2, and the descending name tiebreak puts b first.
        Assert.Equal(["c", "b", "a"], People.SortedBy("Age", "ASC").ThenByDescending("Name").Select(x => x.Name));
        Assert.Equal(["a", "b", "c"], People.SortedBy("Age").ThenBy("Name").Select(x => x.Name));
        Assert.Throws<ArgumentException>(() => People.OrderBy("Missing"));
    }
}
