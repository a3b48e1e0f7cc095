using Xunit;

namespace MadnessBlood.Tests;

public class SmokeTests
{
    [Fact]
    public void Starts()
    {
        using var s = new Session();
        Assert.Contains("Hooks installed: 5.", s.Output);
    }
}
