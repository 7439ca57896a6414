/*
 * Tests the configuration layer on its own, without a host: the MagpieSettings table with Find and
 * Clamp, NameList parsing, and LockList's sorting of ids into lockable, unknown and not lockable.
 * It also covers LockedValues encoding to a single line and back, PlayerLocks deciding a lock from
 * the server list and values, and PickupRadius combining a range with a live bonus.
 */
using Xunit;
using ZalraRia.Magpie.Config;

namespace ZalraRia.Magpie.Tests;

public class ConfigTests
{
    // The runtime binds every setting from All and finds lock ids again by Find: ids must be unique, numbers ranged.
    [Fact]
    public void EverySettingCanBeBoundAndFound()
    {
        // 27 distinct upper-cased ids means ids also differ when case is ignored, which matters
        // because Find is called below with lower-cased ids.
        Assert.Equal(27, MagpieSettings.All.Select(spec => spec.Id.ToUpperInvariant()).Distinct().Count());
        foreach (var spec in MagpieSettings.All)
        {
            Assert.Same(spec, MagpieSettings.Find(spec.Id.ToLowerInvariant()));
            // Only client-scope settings may be lockable.
            Assert.True(!spec.Lockable || spec.Scope == SettingScope.Client, spec.Id);
            if (spec.Default is int or float)
            {
                // Numeric defaults must have both bounds and lie between them; the ! throws if
                // either bound is missing.
                Assert.InRange(Convert.ToDouble(spec.Default), spec.Minimum!.Value, spec.Maximum!.Value);
            }
            else
            {
                // The ?? yields null only when both bounds are null, so non-numeric settings carry
                // neither.
                Assert.Null(spec.Minimum ?? spec.Maximum);
            }
        }
        Assert.Null(MagpieSettings.Find("Bogus"));
        Assert.True(MagpieSettings.PickupToggleKey.Shortcut && MagpieSettings.PickupToggleKey.Default is string);
    }

    [Fact]
    public void ClampKeepsNumbersInRangeAndPassesOtherValues()
    {
        // 25 clamps to the top bound 10, 0.1 to the bottom bound 0.5, and NaN gives 3 rather than
        // either bound.
        Assert.Equal(10f, MagpieSettings.MergeRadius.Clamp(25f));
        Assert.Equal(3f, MagpieSettings.MergeRadius.Clamp(float.NaN));
        Assert.Equal(0.5f, MagpieSettings.MergeRadius.Clamp(0.1f));
        // LootMultiplier keeps 7 and clamps -4 to 1 and 25 to 20. A string value comes back
        // unchanged.
        Assert.Equal(1, MagpieSettings.LootMultiplier.Clamp(-4));
        Assert.Equal(20, MagpieSettings.LootMultiplier.Clamp(25));
        Assert.Equal(7, MagpieSettings.LootMultiplier.Clamp(7));
        Assert.Equal("A+B", MagpieSettings.PickupTogglePadChord.Clamp("A+B"));
    }

    [Fact]
    public void NameListsTrimAndIgnoreCase()
    {
        // Empty entries between commas are dropped and names are trimmed, but their case is kept.
        var list = NameList.Parse(" Wood, ,stone ,");

        Assert.Equal(new[] { "Wood", "stone" }, list.Names);
        Assert.True(list.Contains("STONE"));
        // Matching is on whole names only, so "Woo" fails, and a null name returns false.
        Assert.False(list.Contains("Woo"));
        Assert.False(list.Contains(null));
        Assert.Empty(NameList.Parse(null).Names);
    }

    [Fact]
    public void LockListsKeepLockableSettingsAndNameTheRest()
    {
        // "pickuprange" maps to the canonical PickupRange, and the second PickupRange is kept
        // once, in first-seen order. Bogus matches no setting, and LootMultiplier exists but is
        // not lockable.
        var locks = LockList.Parse("pickuprange, Bogus, LootMultiplier, MagnetSpeed, PickupRange");

        Assert.Equal(new[] { "PickupRange", "MagnetSpeed" }, locks.Ids);
        Assert.Equal(new[] { "Bogus" }, locks.Unknown);
        Assert.Equal(new[] { "LootMultiplier" }, locks.NotLockable);
        Assert.Equal("unknown: Bogus; not lockable: LootMultiplier.", locks.Describe());
        Assert.Empty(LockList.Empty.Ids);
    }

    [Theory]
    [InlineData("LeftControl + F")]
    [InlineData("a,b;c=d")]
    [InlineData("line1\nline2\r\n\t")]
    [InlineData("")]
    [InlineData("100% & ü?#+")]
    public void LockedValuesRoundTripAnyText(string value)
    {
        var locks = LockList.Parse("PickupToggleKey, PickupTogglePadChord, MagnetSpeed");
        // MagnetSpeed's value is null, so it is left out, which is why two entries decode back.
        var text = LockedValues.Compose(locks, id => id == "MagnetSpeed" ? null : id + value);

        // Values containing line breaks must still encode to a single line.
        Assert.DoesNotContain('\n', text);
        var back = LockedValues.Decode(text);
        Assert.Equal(2, back.Count);
        Assert.Equal("PickupToggleKey" + value, back["PickupToggleKey"]);
        Assert.Equal("PickupTogglePadChord" + value, back["PickupTogglePadChord"]);
    }

    /// <summary>
    /// One bad entry empties the whole result, so the valid PickupRange=2 before "garbage" is
    /// dropped too, as is an entry with no id.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData(null)]
    [InlineData("PickupRange=2;garbage")]
    [InlineData("=2")]
    public void MalformedLockedValuesDecodeEmpty(string? text) => Assert.Empty(LockedValues.Decode(text));

    [Theory]
    [InlineData("PickupRange", true, "PickupRange", true)]
    [InlineData("PickupRange", false, "PickupRange", false)]
    [InlineData("MagnetSpeed", true, "PickupRange", false)]
    [InlineData("ScanInterval", true, "ScanInterval", false)]
    [InlineData("LootMultiplier", true, "LootMultiplier", false)]
    public void PlayerLocksNeedServerListAndValue(string id, bool serverBinds, string listed, bool locked)
    {
        var values = new Dictionary<string, string> { ["PickupRange"] = "4.5", ["MagnetSpeed"] = "1", ["LootMultiplier"] = "9" };
        var result = PlayerLocks.Evaluate(id, serverBinds, LockList.Parse(listed), values);

        // A lock needs the server to bind, the id on the server list, a value, and a lockable
        // setting. ScanInterval is listed but has no value; LootMultiplier has a value but is not
        // lockable.
        Assert.Equal((locked, locked ? values[id] : null), (result.Locked, result.ServerText));
    }

    /// <summary>
    /// The rows agree with range plus the live value's excess over base, capped at max, e.g.
    /// 8+(5−2)=11 capped to 10. A live value below base adds nothing, so 3 stays 3.
    /// </summary>
    [Theory]
    [InlineData(2f, 10f, 2f, 2f, 2f)]
    [InlineData(2f, 10f, 5f, 2f, 5f)]
    [InlineData(8f, 10f, 5f, 2f, 10f)]
    [InlineData(3f, 10f, 1f, 2f, 3f)]
    public void PickupRadiusAddsTheLiveBonusUpToTheCap(float range, float max, float live, float baseRange, float expected)
        => Assert.Equal(expected, PickupRadius.Effective(range, max, live, baseRange));
}
