/*
 * Builds, in a static constructor that runs on first use, one dictionary of every effect
 * definition keyed by its id. Each entry gives a display name, a prefab name, a tier, a body
 * position and a trigger. The head- and body-worn items also get Wear settings, and the code-only
 * items are marked not rollable. Case rolls, the reel and the trigger manager all read All, and
 * saved ids are resolved through Get.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BRCGambling
{
    /// <summary>
    /// Every effect the plug-in knows, by id. Each PrefabName has a line in Assets/gambling.bundle.
    /// </summary>
    public static class EffectRegistry
    {
        /// <summary>
        /// The same dictionary is enumerated for rolls and the reel and looked up for equipped ids,
        /// so an effect must be added here to exist anywhere.
        /// </summary>
        public static readonly Dictionary<string, EffectDefinition> All = new Dictionary<string, EffectDefinition>();

        static EffectRegistry()
        {
            // Common
            Add(new EffectDefinition("common_jump_dust", "Jump Dust", "JumpDust",
                RewardTier.Common, EffectPosition.Feet, EffectTrigger.OnJump));
            // Each tier's rollable entries share that tier's chance equally. For example, with
            // four rollable Common entries, each comes up on 15% of all rolls.
            Add(new EffectDefinition("common_land_puff", "Landing Puff", "LandPuff",
                RewardTier.Common, EffectPosition.Feet, EffectTrigger.OnLand));
            Add(new EffectDefinition("common_spray_sparkle", "Spray Sparkle", "SpraySparkle",
                RewardTier.Common, EffectPosition.Torso, EffectTrigger.OnSpray));
            Add(new EffectDefinition("common_grind_sparks", "Grind Sparks", "GrindSparks",
                RewardTier.Common, EffectPosition.Feet, EffectTrigger.OnGrind));

            // Rare
            Add(new EffectDefinition("rare_slide_trail", "Slide Trail", "SlideTrail",
                RewardTier.Rare, EffectPosition.Feet, EffectTrigger.OnSlide));
            Add(new EffectDefinition("rare_manual_glow", "Manual Glow", "ManualGlow",
                RewardTier.Rare, EffectPosition.Feet, EffectTrigger.OnManual));
            Add(new EffectDefinition("rare_wallplant_burst", "Wall Plant Burst", "WallPlantBurst",
                RewardTier.Rare, EffectPosition.Torso, EffectTrigger.OnWallPlant));

            // Epic
            Add(new EffectDefinition("epic_boost_flames", "Boost Flames", "BoostFlames",
                RewardTier.Epic, EffectPosition.Torso, EffectTrigger.OnBoostTrick));
            Add(new EffectDefinition("epic_emote_confetti", "Emote Confetti", "EmoteConfetti",
                RewardTier.Epic, EffectPosition.AboveHead, EffectTrigger.OnEmote));
            Add(new EffectDefinition("epic_death_ghost", "Ghost Out", "DeathGhost",
                RewardTier.Epic, EffectPosition.Torso, EffectTrigger.OnDeath));

            // Legendary
            Add(new EffectDefinition("legendary_halo", "Halo", "Halo",
                RewardTier.Legendary, EffectPosition.AboveHead, EffectTrigger.Looping, new Vector3(0f, -0.3f, 0f)));
            Add(new EffectDefinition("legendary_grace_fireworks", "Grace Fireworks", "GraceFireworks",
                RewardTier.Legendary, EffectPosition.AboveHead, EffectTrigger.OnGraceStart));
            // Its trigger is one of the conditional-loop triggers, so it stays spawned between a
            // start and a stop rather than playing once.
            Add(new EffectDefinition("legendary_grace_aura", "Grace Aura", "GraceAura",
                RewardTier.Legendary, EffectPosition.Feet, EffectTrigger.OnGraceStartLooping));
            Add(new EffectDefinition("legendary_victory_bolt", "Victory Bolt", "VictoryBolt",
                RewardTier.Legendary, EffectPosition.AboveHead, EffectTrigger.OnGraceEnd));

            // Mythic: worn passives. Only the crown can be rolled; the others come from codes.
            Add(new EffectDefinition("mythic_crown", "Mythic Crown", "MythicCrown",
                    RewardTier.Mythic, EffectPosition.AboveHead, EffectTrigger.Looping)
                .Wear(WearAnchor.Head, new Vector3(0f, 0.2f, 0f), new Vector3(-15f, 0f, 0f), "CrownMat"));
            // Rollable = false keeps this out of both RollTier's pool and the reel, so a Mythic
            // roll can only give the crown.
            Add(new EffectDefinition("mythic_pumpkin", "Jack O'Lantern", "JackOLantern",
                    RewardTier.Mythic, EffectPosition.AboveHead, EffectTrigger.Looping) { Rollable = false }
                .Wear(WearAnchor.Head, new Vector3(0f, 0.05f, 0f), Vector3.zero, "Pumpkin emission", 1.2f));
            Add(new EffectDefinition("mythic_skull", "Skull Mask", "SkullMask",
                    RewardTier.Mythic, EffectPosition.AboveHead, EffectTrigger.Looping) { Rollable = false }
                .Wear(WearAnchor.Head, new Vector3(0f, 0f, 0.08f), Vector3.zero, "Skull_Mat"));

            // Special: codes only.
            Add(new EffectDefinition("special_bday_hat", "Birthday Hat", "BirthdayHat",
                    RewardTier.Special, EffectPosition.AboveHead, EffectTrigger.Looping) { Rollable = false }
                .Wear(WearAnchor.Head, new Vector3(0f, 0.22f, 0f), new Vector3(-10f, 0f, 0f), "BDAY_Mat"));
            // The only entry here anchored to the body rather than the head; it is given no
            // material name, unlike the others.
            Add(new EffectDefinition("special_badge", "ELREVAN Badge", "ElrevanBadge",
                    RewardTier.Special, EffectPosition.Torso, EffectTrigger.Looping) { Rollable = false }
                .Wear(WearAnchor.Body, new Vector3(0.12f, 0.1f, 0.15f), Vector3.zero));
            Add(new EffectDefinition("special_glasses", "Glasses", "Glasses",
                    RewardTier.Special, EffectPosition.AboveHead, EffectTrigger.Looping) { Rollable = false }
                .Wear(WearAnchor.Head, new Vector3(0f, 0.05f, 0.1f), Vector3.zero, "Glass"));
        }

        /// <summary>
        /// Indexer assignment, so a repeated id replaces the earlier entry instead of throwing.
        /// </summary>
        private static void Add(EffectDefinition def) => All[def.Id] = def;

        /// <summary>
        /// Returns null for a null id or one that is not registered, so saved ids for removed
        /// effects are skipped by callers.
        /// </summary>
        public static EffectDefinition Get(string id)
        {
            if (id == null) return null;
            return All.TryGetValue(id, out EffectDefinition def) ? def : null;
        }
    }
}
