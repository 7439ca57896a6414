/*
 * Gives a drop that has none a Floating that rests it half a metre under the water surface, and registers it with
 * FloatLive so it follows the module's switch and excluded list. The splash on entering water is a visual part, made
 * only when the UI is allowed and the scene has the splash prefab.
 */
using UnityEngine;

namespace ZalraRia.Magpie.Runtime.Adopted.FloatingItems
{
    internal static class Buoyancy
    {
        private const float RestDepth = 0.5f;
        private const string SplashPrefab = "vfx_water_surface";

        internal static bool TryAdd(GameObject go, bool allowsUi)
        {
            if (go == null || go.GetComponent<Floating>() != null)
                return false;

            var floating = go.AddComponent<Floating>();
            floating.m_waterLevelOffset = RestDepth;
            var splash = allowsUi && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(SplashPrefab) : null;
            if (splash != null)
                floating.m_impactEffects = new EffectList { m_effectPrefabs = new[] { splash } };
            FloatLive.Track(floating);
            return true;
        }
    }
}
