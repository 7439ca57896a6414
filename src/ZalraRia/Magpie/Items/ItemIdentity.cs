/*
 * Holds an immutable, normalized description of an item and turns it into a canonical string key.
 * Two identities count as the same item exactly when every field, including custom data in sorted
 * order, matches. ItemIdentityKey exposes that key and comparison through IItemIdentityKey, and
 * invalid identities have no key and never compare equal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalraRia.Magpie.Items
{
    public sealed class ItemIdentity
    {
        private readonly KeyValuePair<string, string>[] customData;

        public ItemIdentity(
            string prefab,
            int quality,
            int variant,
            long crafterId,
            string crafterName,
            float durability,
            int worldLevel,
            IReadOnlyDictionary<string, string> customData,
            bool cheated,
            bool loot)
        {
            Prefab = prefab ?? "";
            Quality = quality;
            Variant = variant;
            CrafterId = crafterId;
            CrafterName = crafterName ?? "";
            // -0f == 0f is true, so negative zero is stored as +0f; without this, the bit-exact
            // durability in CanonicalKey would give the two zeros different keys.
            Durability = durability == 0f ? 0f : durability;
            WorldLevel = worldLevel;
            // Null keys and values become "" and pairs are sorted by key ordinally, so the
            // enumeration order of the caller's dictionary cannot change the key.
            this.customData = (customData ?? new Dictionary<string, string>())
                .Select(pair => new KeyValuePair<string, string>(pair.Key ?? "", pair.Value ?? ""))
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .ToArray();
            Cheated = cheated;
            Loot = loot;
        }

        public string Prefab { get; }
        public int Quality { get; }
        public int Variant { get; }
        public long CrafterId { get; }
        public string CrafterName { get; }
        public float Durability { get; }
        public int WorldLevel { get; }
        public IReadOnlyList<KeyValuePair<string, string>> CustomData { get { return customData; } }
        public bool Cheated { get; }
        public bool Loot { get; }

        public bool IsValid
        {
            get
            {
                return !string.IsNullOrWhiteSpace(Prefab) && Quality >= 0 && Variant >= 0 && WorldLevel >= 0 &&
                    !float.IsNaN(Durability) && !float.IsInfinity(Durability);
            }
        }

        /// <summary>
        /// Returns null for an invalid identity. Fields are joined as name=value with ';' and
        /// custom data as k=v pairs joined with ','. Durability is written as its raw 32-bit
        /// pattern in hex, so floats that print alike but differ keep separate keys. The leading v1
        /// marks the key format.
        /// </summary>
        internal string CanonicalKey()
        {
            if (!IsValid) return null;
            var c = CultureInfo.InvariantCulture;
            var parts = new List<string>
            {
                "v1",
                "p=" + Escape(Prefab),
                "q=" + Quality.ToString(c),
                "v=" + Variant.ToString(c),
                "ci=" + CrafterId.ToString(c),
                "cn=" + Escape(CrafterName),
                "d=" + BitConverter.SingleToInt32Bits(Durability).ToString("x8", c),
                "wl=" + WorldLevel.ToString(c),
                "ch=" + (Cheated ? "1" : "0"),
                "lt=" + (Loot ? "1" : "0"),
                "cd=" + string.Join(",", customData.Select(pair => Escape(pair.Key) + "=" + Escape(pair.Value))),
            };
            return string.Join(";", parts);
        }

        /// <summary>
        /// Backslash is escaped first and then the three separators, so text containing ';', ',' or
        /// '=' cannot fake a field boundary; for example, the prefab a;q=1 becomes a\;q\=1.
        /// </summary>
        private static string Escape(string value)
        {
            return value.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("=", "\\=");
        }
    }

    public sealed class ItemIdentityKey : IItemIdentityKey<ItemIdentity>
    {
        public string Key(ItemIdentity item) { return item?.CanonicalKey(); }

        /// <summary>
        /// False whenever the left key is null, so an invalid identity is not Same even as itself.
        /// </summary>
        public bool Same(ItemIdentity left, ItemIdentity right)
        {
            var key = Key(left);
            return key != null && string.Equals(key, Key(right), StringComparison.Ordinal);
        }
    }
}
