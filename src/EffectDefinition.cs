/*
 * Describes one effect: its identity, rarity, where and when it appears, and, for passive effects,
 * how it sits on the player. The constructor fills the core fields, and `Wear` can be chained onto
 * it to turn the effect into a passive one with placement settings.
 */
using UnityEngine;

namespace BRCGambling
{
    public class EffectDefinition
    {
        public string Id;
        public string DisplayName;
        public string PrefabName;
        public RewardTier Rarity;
        public EffectPosition Position;
        public EffectTrigger Trigger;
        public Vector3 PositionOffset = Vector3.zero;
        public bool IsPassive = false;
        public bool IsNew = false;

        // Wear placement (passive effects spawned ON the player, not in the world).
        public WearAnchor WearAnchor = WearAnchor.Head;
        public Vector3 WearOffset = Vector3.zero;
        public Vector3 WearRotation = Vector3.zero;
        public string RecolorMaterial;
        public float WearScale = 1f;
        public bool Rollable = true;

        /// <summary>
        /// Sets `IsPassive` to true and returns this same instance, so it chains onto the
        /// constructor in one expression; a null `recolorMaterial` means no recolor.
        /// </summary>
        public EffectDefinition Wear(WearAnchor anchor, Vector3 offset, Vector3 rotation,
            string recolorMaterial = null, float scale = 1f)
        {
            IsPassive = true;
            WearAnchor = anchor;
            WearOffset = offset;
            WearRotation = rotation;
            RecolorMaterial = recolorMaterial;
            WearScale = scale;
            return this;
        }

        public EffectDefinition(
            string id,
            string displayName,
            string prefabName,
            RewardTier rarity,
            EffectPosition position,
            EffectTrigger trigger,
            Vector3 offset = default)
        {
            Id = id;
            DisplayName = displayName;
            PrefabName = prefabName;
            Rarity = rarity;
            Position = position;
            Trigger = trigger;
            // `default` for a `Vector3` is zero, so an omitted offset keeps the field's initial
            // value; `IsPassive` stays false unless `Wear` is called.
            PositionOffset = offset;
        }
    }
}
