/*
 * Sets the mod up when BepInEx loads it and takes it down when the game quits. Awake binds the
 * settings and loads the save and the asset bundle before it initialises the wearables, the
 * inventory panel and the app. It applies the Harmony patches after those and before the two sync
 * services start, then adds the inventory window. Update passes each frame on to the effect
 * trigger ticker. OnDestroy saves, shuts both syncs down and removes only the patches made under
 * this mod's GUID.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BRCGambling
{
    [BepInPlugin(GUID, "BRCGambling", "1.0.0")]
    public class GamblingPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.example.brcgambling";

        public static GamblingPlugin Instance;
        public static ManualLogSource Log;
        public static Dictionary<string, GameObject> CachedPrefabs = new Dictionary<string, GameObject>();
        public static Sprite AppIcon;
        public static ConfigEntry<bool> ShowChatMessages;
        public static ConfigEntry<bool> ShowOtherPlayerCrowns;
        private static ConfigEntry<string> crownColor;

        private Harmony harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            ShowChatMessages = Config.Bind("General", "ShowChatMessages", true, "Show REP, wager and unboxing messages in the chat.");
            ShowOtherPlayerCrowns = Config.Bind("General", "ShowOtherPlayerCrowns", true, "Show the worn items of other players.");
            crownColor = Config.Bind("Mythic", "Colour", "#FFD700", "Your Mythic colour, as #RRGGBB.");
            InventoryUI.Key = Config.Bind("Inventory", "Key", KeyCode.F7, "Opens and closes the inventory window.");
            InventoryUI.BlockGameInput = Config.Bind("Inventory", "BlockGameInput", true, "Turn off the game's mouse and keyboard while the inventory window is open.");

            GamblingSaveData.Load();
            LoadAssets();

            Wearables.Init(Config);
            InventoryPanel.Init(Config);
            AppGambling.Initialize();
            harmony = new Harmony(GUID);
            harmony.PatchAll();
            PassiveSync.Init();
            WagerSync.Init();
            // Changing this setting while the game runs makes PassiveSync refresh the other
            // players' passive items at once.
            ShowOtherPlayerCrowns.SettingChanged += (sender, args) => PassiveSync.RefreshRemotePassives();
            gameObject.AddComponent<InventoryWindow>();
        }

        private void LoadAssets()
        {
            AssetBundle bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location), "Assets", "gambling.bundle"));
            // AssetBundle.LoadFromFile gives null rather than throwing when the file is missing or
            // can't be read. In that case the cached prefabs stay as they were and AppIcon stays
            // unset.
            if (bundle == null) return;
            CachedPrefabs.Clear();
            // Prefabs are keyed by name, so an asset that shares a name with an earlier one
            // replaces it.
            foreach (GameObject prefab in bundle.LoadAllAssets<GameObject>())
                CachedPrefabs[prefab.name] = prefab;
            AppIcon = bundle.LoadAsset<Sprite>("icon");
        }

        private void Update() => EffectTriggerManager.Tick();

        private void OnDestroy()
        {
            // Stats changed without a REP change (a lost hand, a lost race) are written at quit.
            GamblingSaveData.Instance?.Save();
            PassiveSync.Shutdown();
            WagerSync.Shutdown();
            harmony?.UnpatchAll(GUID);
        }

        /// <summary>
        /// Falls back to white when the setting is null or isn't a colour Unity can parse. For
        /// example, "#FFD700" gives about (1, 0.84, 0), since 0xD7 is 215 and 215/255 is about
        /// 0.84.
        /// </summary>
        public static Color GetCrownColor() => ColorUtility.TryParseHtmlString(crownColor?.Value, out Color c) ? c : Color.white;

        /// <summary>
        /// Gives static code a way to reach Unity's delayed Object.Destroy, which is only callable
        /// through an Object-derived class such as this one.
        /// </summary>
        public static void DestroyAfter(GameObject obj, float seconds) => Destroy(obj, seconds);
    }
}
