namespace ZalraRia.Magpie.Loot;

// Where a drop comes from while a loot scope is open; None = no scope.
public enum LootSource
{
    None = 0,
    Creature,
    Destructible,
    Gathering,
    Pickable,
    Spawner,
}

[Flags]
public enum LootSources
{
    None = 0,
    Creatures = 1,
    Destructibles = 2,
    Pickables = 4,
    Spawners = 8,
}
