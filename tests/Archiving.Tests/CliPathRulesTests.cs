using Xunit;

namespace Archiving.Tests;

// The path rules that extraction of every entry rests on.
public class CliPathRulesTests
{
    [Theory]
    [InlineData("a\\b")]
    [InlineData("c:b")]
    [InlineData("/a")]
    [InlineData("a//b")]
    [InlineData("a/../b")]
    [InlineData("a/./b")]
    [InlineData("a/b.")]
    [InlineData("a/b ")]
    [InlineData("a/b\u0001")]
    [InlineData("a/b*")]
    [InlineData("con.txt")]
    [InlineData("a/COM1")]
    [InlineData("LPT\u00b9.log")]
    public void RefusesUnsafeNames(string path) => Assert.Throws<InvalidDataException>(() => PathGuard.ValidateRelativePath(path));

    [Fact]
    public void AcceptsPlainNamesAndResolvesThemUnderTheRoot()
    {
        var root = Path.GetTempPath();
        Assert.Equal(Path.Combine(root, "a", "COM10", ".b c"), PathGuard.ResolveWithin(root, "a/COM10/.b c"));
        // A relative root, or one with parent components, is taken from the current folder like the entry.
        Assert.Equal(Path.GetFullPath(Path.Combine("x", "a")), PathGuard.ResolveWithin(Path.Combine("x", "..", "x"), "a"));
    }
}
