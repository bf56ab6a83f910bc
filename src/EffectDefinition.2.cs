/*
 * Holds one effect's data: ids, names, rarity, placement, trigger and offset. The constructor sets
 * every field except IsPassive and IsNew, which stay false unless set later.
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
        public Vector3 PositionOffset = Vector3.zero; // local offset from anchor
        public bool IsPassive = false;
        public bool IsNew = false;

        /// <summary>
        /// An omitted offset is default(Vector3), the zero vector, so the value matches the field
        /// initializer.
        /// </summary>
        public EffectDefinition(string id, string displayName, string prefabName,
            RewardTier rarity, EffectPosition position, EffectTrigger trigger, Vector3 offset = default)
        {
            Id = id;
            DisplayName = displayName;
            PrefabName = prefabName;
            Rarity = rarity;
            Position = position;
            Trigger = trigger;
            PositionOffset = offset;
        }
    }
}
