using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

namespace BRCGambling
{
    /// <summary>
    /// REP, items and statistics, kept in one JSON file. Every method that changes the items
    /// saves at once; callers that change a statistic directly call Save themselves (or get it
    /// saved by the next REP change).
    /// </summary>
    public class GamblingSaveData
    {
        internal const int MaxEquipped = 5;
        internal const int MaxMythics = 3;

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = true
        };

        public static GamblingSaveData Instance;

        public int Rep;
        public List<string> OwnedEffectIds = new List<string>();
        public List<string> EquippedEffectIds = new List<string>();

        public int TotalCasesOpened;
        /// <summary>
        /// 0 until the first roll; then the GetRarityRank of the rarest roll, whose tier name and
        /// item name are in RarestItemRarity and RarestItemName.
        /// </summary>
        public int RarestItemRank;
        public string RarestItemRarity = "";
        public string RarestItemName = "";

        public long TotalRepEarned;
        public long TotalRepSpent;

        public int GraceWins;
        public int GraceLosses;
        public int BiggestComboScore;

        public int WagerWins;
        public int WagerLosses;
        public int BiggestWagerWon;

        public int BlackjackLosses;
        public long BlackjackNetRep;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "BRCGambling", "save.json");

        /// <summary>
        /// A missing file gives a fresh save; an unreadable one gives a fresh save and a warning,
        /// and is overwritten by the next Save.
        /// </summary>
        public static void Load()
        {
            GamblingSaveData data = null;
            string path = FilePath;
            if (File.Exists(path))
            {
                try
                {
                    data = JsonSerializer.Deserialize<GamblingSaveData>(File.ReadAllText(path), JsonOptions);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[BRCGambling] Could not read " + path + ", starting a fresh save: " + e.Message);
                }
            }

            Instance = data ?? new GamblingSaveData();
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
        }

        public void AddEffect(string id)
        {
            if (OwnedEffectIds.Contains(id)) return;
            OwnedEffectIds.Add(id);
            Save();
        }

        /// <summary>
        /// Removes the item from the inventory and unequips it.
        /// </summary>
        public void RemoveEffect(string id)
        {
            OwnedEffectIds.RemoveAll(x => x == id);
            EquippedEffectIds.RemoveAll(x => x == id);
            Save();
            if (IsPassive(id)) PassiveSync.BroadcastStateUpdate();
        }

        public bool IsEquipped(string id) => EquippedEffectIds.Contains(id);

        public bool TryEquip(string id)
        {
            if (IsEquipped(id) || EquipBlockReason(id) != null) return false;
            EquippedEffectIds.Add(id);
            Save();
            if (IsPassive(id)) PassiveSync.BroadcastStateUpdate();
            return true;
        }

        public void Unequip(string id)
        {
            if (EquippedEffectIds.RemoveAll(x => x == id) == 0) return;
            Save();
            if (IsPassive(id)) PassiveSync.BroadcastStateUpdate();
        }

        /// <summary>
        /// Null when the item may be equipped, otherwise the text shown instead of Equip. Passives
        /// don't count toward the five effects, but Mythics are limited to three.
        /// </summary>
        public string EquipBlockReason(string id)
        {
            EffectDefinition def = EffectRegistry.Get(id);
            if (def.Rarity == RewardTier.Mythic && EquippedMythicCount >= MaxMythics)
                return "You can only equip " + MaxMythics + " Mythics.";
            if (!def.IsPassive && EquippedEffectCount >= MaxEquipped)
                return "You need to unequip an effect first.";
            return null;
        }

        /// <summary>
        /// Equipped non-passive effects; passives don't count.
        /// </summary>
        [JsonIgnore]
        public int EquippedEffectCount => EquippedEffectIds
            .Select(EffectRegistry.Get)
            .Count(d => d != null && !d.IsPassive);

        [JsonIgnore]
        public int EquippedMythicCount => EquippedEffectIds
            .Select(EffectRegistry.Get)
            .Count(d => d != null && d.Rarity == RewardTier.Mythic);

        /// <summary>
        /// Common is lowest (1), then Rare, Epic, Legendary, Special, and Mythic highest (6).
        /// </summary>
        public static int GetRarityRank(RewardTier tier)
        {
            switch (tier)
            {
                case RewardTier.Common: return 1;
                case RewardTier.Rare: return 2;
                case RewardTier.Epic: return 3;
                case RewardTier.Legendary: return 4;
                case RewardTier.Special: return 5;
                case RewardTier.Mythic: return 6;
                default: return 0;
            }
        }

        private static bool IsPassive(string id)
        {
            EffectDefinition def = EffectRegistry.Get(id);
            return def != null && def.IsPassive;
        }
    }
}
