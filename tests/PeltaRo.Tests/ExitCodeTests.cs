using Xunit;

namespace PeltaRo.Tests;

public class ExitCodeTests
{
    [Fact]
    public void NoArgumentExitsWithOne()
    {
        Assert.Equal(1, Program.Main([]));
    }
}
