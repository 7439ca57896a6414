using Xunit;

namespace ZalraRia.Magpie.Tests.Host;

// Issue 5, job 2: floating drops. The water surface is at 0; Magpie's float lifts a drop 1 m/s to 0.5 m below it.
[Collection("ValheimHost")]
public class FloatHostTests
{
    [Fact]
    public void DropGetsAFloatWhenItWakes()
    {
        string[] output = Scenario.Run("drop Wood 1 10 -3 0", "seconds 1", "show drops");

        Assert.Equal("drop #2 Wood x1 (10.00, -2.00, 0.00) floating", output.After("show drops").Single());
    }

    // A drop that wakes while the module is off or its prefab excluded gets no float, until that changes.
    [Theory]
    [InlineData("set Float.Float Enabled = false", "set Float.Float Enabled = true")]
    [InlineData("set Float.Excluded Items = stone, WOOD", "set Float.Excluded Items = Stone")]
    public void LyingDropsGetFloatsOnceAllowed(string before, string after)
    {
        string[] output = Scenario.Run(before, "drop Wood 1 10 -3 0", "seconds 1", "show drops", after, "seconds 1", "show drops");

        Assert.Equal("drop #2 Wood x1 (10.00, -3.00, 0.00)", output.After("show drops").Single());
        Assert.Equal("drop #2 Wood x1 (10.00, -2.00, 0.00) floating", output.After("show drops", 2).Single());
    }

    // Stone floats by itself (to the surface); only the float Magpie gave the wood stops.
    [Theory]
    [InlineData("set Float.Float Enabled = false")]
    [InlineData("set Float.Excluded Items = Wood")]
    public void AddedFloatsStopWhileNotAllowed(string change)
    {
        string[] output = Scenario.Run("floats Stone", "drop Wood 1 10 -3 0", "drop Stone 1 20 -3 0", "seconds 0.5", change, "seconds 1", "show drops");

        Assert.Equal(new[] { "drop #2 Wood x1 (10.00, -2.50, 0.00) floating", "drop #3 Stone x1 (20.00, -1.50, 0.00) floating" },
            output.After("show drops"));
    }
}
