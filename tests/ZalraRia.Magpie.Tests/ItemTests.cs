/*
 * Checks ItemIdentityKey: Key builds a key from an identity and Same compares two identities, so
 * equal identities share one key and any differing field separates them.
 */
using Xunit;
using ZalraRia.Magpie.Items;

namespace ZalraRia.Magpie.Tests;

public class ItemTests
{
    private static readonly ItemIdentityKey Keys = new();

    private static ItemIdentity Item(string prefab = "Sword", int quality = 2, float durability = 50f, bool cheated = false,
        bool loot = false, Dictionary<string, string> data = null, string crafter = "Ann")
        => new(prefab, quality, 0, 7, crafter, durability, 1, data, cheated, loot);

    [Fact]
    public void EqualFieldsGiveOneKeyWhateverTheCustomDataOrder()
    {
        // Zero and negative-zero durability, and custom data added in either order, leave the key
        // unchanged.
        var left = Item(durability: 0f, data: new() { ["b"] = "2", ["a"] = "1" });
        var right = Item(durability: -0f, data: new() { ["a"] = "1", ["b"] = "2" });

        Assert.True(Keys.Same(left, right));
        Assert.Equal(Keys.Key(left), Keys.Key(right));
    }

    /// <summary>
    /// The last three entries put separators inside values, which must not read as the reference
    /// item's extra data pair or as another field.
    /// </summary>
    public static TheoryData<ItemIdentity> Others => new()
    {
        Item(quality: 3), Item(durability: 49.9f), Item(cheated: true), Item(loot: true), Item(prefab: "sword"),
        Item(data: new() { ["a"] = "1" }), Item(data: new() { ["a"] = "1,b=2" }), Item(crafter: "Ann;q=2"),
    };

    [Theory]
    [MemberData(nameof(Others))]
    public void AnyDifferingFieldGivesAnotherKey(ItemIdentity other)
        => Assert.False(Keys.Same(Item(data: new() { ["a"] = "1", ["b"] = "2" }), other));

    [Fact]
    public void InvalidIdentitiesHaveNoKeyAndMatchNothing()
    {
        // NaN durability or a blank prefab gives no key, and such an identity, like null, does not
        // match even itself.
        var broken = Item(durability: float.NaN);

        Assert.Null(Keys.Key(broken));
        Assert.Null(Keys.Key(Item(prefab: " ")));
        Assert.False(Keys.Same(broken, broken));
        Assert.False(Keys.Same(null, null));
    }
}
