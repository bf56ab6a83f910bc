using HarmonyLib;
using Reptile;
using UnityEngine;
using WallPlant;
using Object = UnityEngine.Object;

namespace BRCGambling
{
    /// <summary>
    /// Spawns cached effect prefabs under a given parent.
    /// </summary>
    public static class PlayerEffects
    {
        /// <summary>
        /// Clones the cached prefab of the given name under <paramref name="parent"/>
        /// at the given local offset and destroys it after <paramref name="duration"/>
        /// seconds. Does nothing if no such prefab is cached.
        /// </summary>
        public static void SpawnEffectByName(string prefabName, Transform parent, Vector3 localOffset, float duration)
        {
            // An unknown name spawns nothing and reports nothing.
            if (!GamblingPlugin.CachedPrefabs.TryGetValue(prefabName, out var prefab))
            {
                return;
            }
            var clone = Object.Instantiate(prefab, parent);
            // Set after parenting, so the offset is relative to the parent.
            clone.transform.localPosition = localOffset;
            // The clone is handed to the plugin to be destroyed later.
            GamblingPlugin.DestroyAfter(clone, duration);
        }

        /// <summary>
        /// The player's transform in the current world, or null if there is no
        /// player yet - a caller with nothing sensible to attach to must skip
        /// the effect rather than attach it to the world root.
        /// </summary>
        public static Transform GetLocalPlayerTransform()
        {
            try
            {
                // Any exception while looking up the player is swallowed and reported as no
                // player.
                var player = WorldHandler.instance?.GetCurrentPlayer();
                if (player != null) return player.transform;
            }
            catch
            {
                // ignored
            }

            return null;
        }

        /// <summary>
        /// Clones a prefab like <see cref="SpawnEffectByName"/> but leaves it
        /// running until the caller destroys it, returning the clone (or null
        /// if there's no such prefab).
        /// </summary>
        public static GameObject SpawnPersistentEffectByName(string prefabName, Transform parent, Vector3 localOffset)
        {
            // The caller owns the returned clone and must destroy it.
            if (!GamblingPlugin.CachedPrefabs.TryGetValue(prefabName, out var prefab)) return null;
            var clone = Object.Instantiate(prefab, parent);
            clone.transform.localPosition = localOffset;
            return clone;
        }
    }
}
