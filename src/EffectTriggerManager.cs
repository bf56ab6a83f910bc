/*
 * Spawns the local player's equipped effects in three ways, all reading the equipped ids from
 * GamblingSaveData and the definitions from EffectRegistry. PlayOneShot spawns timed effects for a
 * trigger. StartConditionalLooping and StopConditionalLooping keep persistent effects per trigger
 * in a dictionary until they are stopped or replaced. Tick, run every frame, keeps the Looping and
 * worn effects in step with the equipped list, tracks which player transform they belong to, and
 * clears them when that player changes.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BRCGambling
{
    /// <summary>
    /// Shows the local player's equipped effects: one-shots on their triggers, conditional loops
    /// between start and stop, and (from Tick) always-on effects and worn passives.
    /// </summary>
    public static class EffectTriggerManager
    {
        /// <summary>
        /// Passed as the lifetime of every one-shot spawn.
        /// </summary>
        private const float OneShotDuration = 2f;

        /// <summary>
        /// One list per trigger, so starting a trigger twice replaces its earlier list rather than
        /// adding to it.
        /// </summary>
        private static readonly Dictionary<EffectTrigger, List<GameObject>> conditional = new Dictionary<EffectTrigger, List<GameObject>>();
        /// <summary>
        /// Keyed by effect id, so each always-on or worn effect has at most one live object.
        /// </summary>
        private static readonly Dictionary<string, GameObject> alwaysOn = new Dictionary<string, GameObject>();
        /// <summary>
        /// Kept as a field and cleared on each use; removal is collected here because alwaysOn
        /// cannot be changed while it is being enumerated.
        /// </summary>
        private static readonly List<string> drop = new List<string>();
        /// <summary>
        /// The transform the alwaysOn objects were spawned on, compared each Tick to detect a new
        /// or missing player.
        /// </summary>
        private static Transform alwaysOnPlayer;

        public static void PlayOneShot(EffectTrigger trigger)
        {
            Transform player = PlayerEffects.GetLocalPlayerTransform();
            if (player == null) return;
            // Each spawned object gets OneShotDuration and is not tracked, so nothing here needs
            // to stop it.
            foreach (EffectDefinition def in Equipped(trigger))
                PlayerEffects.SpawnEffectByName(def.PrefabName, player, PositionFor(def), OneShotDuration);
        }

        /// <summary>
        /// Starting again first stops what the last start left running.
        /// </summary>
        public static void StartConditionalLooping(EffectTrigger trigger)
        {
            StopConditionalLooping(trigger);
            Transform player = PlayerEffects.GetLocalPlayerTransform();
            if (player == null) return;

            List<GameObject> spawned = new List<GameObject>();
            foreach (EffectDefinition def in Equipped(trigger))
            {
                GameObject obj = PlayerEffects.SpawnPersistentEffectByName(def.PrefabName, player, PositionFor(def));
                // A failed spawn returns null and is left out, so Stop only destroys objects that
                // exist.
                if (obj != null) spawned.Add(obj);
            }
            conditional[trigger] = spawned;
        }

        public static void StopConditionalLooping(EffectTrigger trigger)
        {
            // A trigger with no running loop does nothing, so Stop can be called before Start.
            if (!conditional.TryGetValue(trigger, out List<GameObject> spawned)) return;
            foreach (GameObject obj in spawned)
                if (obj != null) Object.Destroy(obj);
            conditional.Remove(trigger);
        }

        /// <summary>
        /// Called every frame. Keeps the equipped always-on effects and worn passives on the local
        /// player: spawns what is missing, destroys what was unequipped, and starts over on a new
        /// player.
        /// </summary>
        public static void Tick()
        {
            Transform player = PlayerEffects.GetLocalPlayerTransform();
            // A change to null also clears everything, so the effects are removed when no local
            // player is found.
            if (player != alwaysOnPlayer)
            {
                foreach (GameObject obj in alwaysOn.Values)
                    if (obj != null) Object.Destroy(obj);
                alwaysOn.Clear();
                alwaysOnPlayer = player;
            }

            GamblingSaveData save = GamblingSaveData.Instance;
            // Checked after the player-change step, so a missing player still gets its old effects
            // cleared.
            if (player == null || save == null) return;

            // Drops what was unequipped, and what was destroyed from outside (with its parent,
            // say) so it is spawned again below.
            drop.Clear();
            foreach (KeyValuePair<string, GameObject> pair in alwaysOn)
                if (pair.Value == null || !save.EquippedEffectIds.Contains(pair.Key)) drop.Add(pair.Key);
            foreach (string id in drop)
            {
                if (alwaysOn[id] != null) Object.Destroy(alwaysOn[id]);
                alwaysOn.Remove(id);
            }

            foreach (string id in save.EquippedEffectIds)
            {
                // Effects already live are skipped; this is what keeps Tick from spawning a second
                // copy each frame.
                if (alwaysOn.ContainsKey(id)) continue;
                EffectDefinition def = EffectRegistry.Get(id);
                if (def == null) continue;

                GameObject obj;
                // Worn passives come first, so their trigger is ignored; other non-Looping
                // triggers are left to the one-shot and conditional paths.
                if (def.IsPassive)
                    obj = Wearables.Spawn(def, player, () => Wearables.GetLocalAdjust(def.Id), GamblingPlugin.GetCrownColor);
                else if (def.Trigger == EffectTrigger.Looping)
                    obj = PlayerEffects.SpawnPersistentEffectByName(def.PrefabName, player, PositionFor(def));
                else
                    continue;

                // A null spawn is not stored, so it is tried again on the next Tick.
                if (obj != null) alwaysOn[id] = obj;
            }
        }

        private static List<EffectDefinition> Equipped(EffectTrigger trigger)
        {
            List<EffectDefinition> defs = new List<EffectDefinition>();
            if (GamblingSaveData.Instance == null) return defs;
            foreach (string id in GamblingSaveData.Instance.EquippedEffectIds)
            {
                EffectDefinition def = EffectRegistry.Get(id);
                // Passives are excluded, so worn items never play as one-shots or conditional
                // loops.
                if (def != null && !def.IsPassive && def.Trigger == trigger) defs.Add(def);
            }
            return defs;
        }

        private static Vector3 PositionFor(EffectDefinition def)
        {
            Vector3 basePosition;
            switch (def.Position)
            {
                case EffectPosition.Torso: basePosition = new Vector3(0f, 1f, 0f); break;
                case EffectPosition.AboveHead: basePosition = new Vector3(0f, 2.2f, 0f); break;
                // Feet and any other position get the player's origin.
                default: basePosition = Vector3.zero; break;
            }
            // For example, Halo is AboveHead (0, 2.2, 0) plus (0, -0.3, 0), which gives (0, 1.9,
            // 0).
            return basePosition + def.PositionOffset;
        }
    }
}
