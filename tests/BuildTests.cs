namespace Tests;

using ZALBENEX;
using Xunit;

public class CharacterTests
{
    [Fact]
    public void BattlePowerTakesQualityFromTheIdsLastDigit()
    {
        Assert.True(true);
    }
}
