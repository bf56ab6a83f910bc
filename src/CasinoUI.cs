/*
 * Decides how the casino Inventory is shown and draws it when no other host does. InventoryUI
 * looks once, by reflection, for a public static ToggleTab(string) method on the SkinSearch
 * plugin; when found, Toggle and Open call it, and otherwise they go to the InventoryWindow
 * singleton. InventoryWindow polls the configured key and draws an IMGUI window. While the window
 * is open it takes over the cursor and, unless the config turns this off, blocks game input
 * through InputBlocker, reapplying the block every LateUpdate.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BRCGambling
{
    public static class InventoryUI
    {
        public const string SkinSearchGuid = "chimp.brc.skinsearch";

        public static ConfigEntry<KeyCode> Key;
        // Intercept game input while the window is open.
        public static ConfigEntry<bool> BlockGameInput;

        /// <summary>
        /// An unset entry or KeyCode.None gives "no key set"; KeyCode.F6 gives "F6".
        /// </summary>
        public static string KeyHint => Key == null || Key.Value == KeyCode.None ? "no key set" : Key.Value.ToString();

        private static MethodInfo skinSearchToggle;
        /// <summary>
        /// Marks that the lookup has run, so a null result is cached too and is never retried.
        /// </summary>
        private static bool lookedForSkinSearch;

        /// <summary>True when SkinSearch is loaded and draws its tabbed window.</summary>
        public static bool HostedBySkinSearch => SkinSearchToggle != null;

        /// <summary>Show/hide the Inventory - routed through SkinSearch's tab bar when it's loaded.</summary>
        public static void Toggle()
        {
            // Passes the tab name as the single string argument that the reflected method was
            // matched on.
            if (HostedBySkinSearch) SkinSearchToggle.Invoke(null, new object[] { "Effects" });
            else InventoryWindow.Instance?.Toggle();
        }

        /// <summary>Brings the Inventory on screen.</summary>
        public static void Open()
        {
            if (HostedBySkinSearch)
            {
                SkinSearchToggle.Invoke(null, new object[] { "Effects" });
            }
            else
                InventoryWindow.Instance?.Show();
        }

        private static MethodInfo SkinSearchToggle
        {
            get
            {
                if (lookedForSkinSearch) return skinSearchToggle;
                lookedForSkinSearch = true;
                // The method is found only if a plugin with this GUID has a live instance and a
                // public static ToggleTab(string); otherwise it stays null and the built-in window
                // is used.
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(SkinSearchGuid, out var info)
                    && info.Instance != null)
                    skinSearchToggle = info.Instance.GetType().GetMethod("ToggleTab",
                        BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
                return skinSearchToggle;
            }
        }
    }

    public class InventoryWindow : MonoBehaviour
    {
        public static InventoryWindow Instance { get; private set; }

        /// <summary>
        /// Until a component wakes, Instance is null and the fallback Toggle and Open calls do
        /// nothing.
        /// </summary>
        private void Awake() => Instance = this;

        private bool open;
        private bool prevCursorVisible;
        private CursorLockMode prevCursorLock;
        private Rect rect = new Rect(60, 60, 540, 620);
        private GUIStyle windowStyle;

        private void Update()
        {
            // Key.Value is read without a null check, so Key must be bound before the first frame.
            if (InventoryUI.Key.Value != KeyCode.None && Input.GetKeyDown(InventoryUI.Key.Value))
                InventoryUI.Toggle();
            if (open && Input.GetKeyDown(KeyCode.Escape))
                Hide();
        }

        public void Toggle()
        {
            if (open) Hide();
            else Show();
        }

        public void Show()
        {
            // The guard stops a second Show from overwriting the saved cursor state with the
            // already-forced values.
            if (open) return;
            open = true;
            InventoryPanel.OnShown();
            prevCursorVisible = Cursor.visible;
            prevCursorLock = Cursor.lockState;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            // A null config entry counts as enabled.
            if (InventoryUI.BlockGameInput == null || InventoryUI.BlockGameInput.Value) InputBlocker.Block();
        }

        public void Hide()
        {
            if (!open) return;
            open = false;
            // Drop any focused text field.
            GUI.FocusControl(null);
            InputBlocker.Release();
            Cursor.visible = prevCursorVisible;
            Cursor.lockState = prevCursorLock;
        }

        // The game re-enables UI input after its own Update; hold it off again at the very end of the frame.
        private void LateUpdate() => InputBlocker.Tick();

        /// <summary>
        /// Releases the block so that input is not left blocked if the object is destroyed while
        /// the window is open.
        /// </summary>
        private void OnDestroy() => InputBlocker.Release();

        private void OnGUI()
        {
            if (!open) return;

            // The style is built lazily here because GUI.skin can only be used inside OnGUI.
            if (windowStyle == null)
            {
                // HideAndDontSave keeps the 1x1 fill texture out of the hierarchy and alive across
                // scene loads.
                var dark = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
                dark.SetPixel(0, 0, new Color32(0x12, 0x12, 0x38, 0xFF));
                dark.Apply();
                windowStyle = new GUIStyle(GUI.skin.window) { richText = true };
                windowStyle.normal.background = windowStyle.onNormal.background = dark;
                // Purple title text.
                windowStyle.normal.textColor = windowStyle.onNormal.textColor = new Color32(0xCC, 0x44, 0xFF, 0xFF);
            }

            // The window ID must stay the same every frame so Unity tracks it as the same window;
            // the returned rect carries any drag.
            rect = GUILayout.Window(0x4A3C, rect, DrawWindow, "<b>ELREVAN Casino - Inventory</b>", windowStyle);
            // With a 1920-wide screen and a 540-wide window, x is clamped to 0..1380; Max(0, ...)
            // keeps the range 0..0 when the screen is narrower than the window.
            rect.x = Mathf.Clamp(rect.x, 0, Mathf.Max(0, Screen.width - rect.width));
            rect.y = Mathf.Clamp(rect.y, 0, Mathf.Max(0, Screen.height - rect.height));
        }

        private void DrawWindow(int id)
        {
            // The early return skips drawing the panel in the frame where the window closes.
            if (GUI.Button(new Rect(rect.width - 28, 4, 22, 18), "X")) { Hide(); return; }
            InventoryPanel.DrawPanel();
            // This is called after the button, so the close button, which lies inside this
            // 22-pixel strip, gets its click first.
            GUI.DragWindow(new Rect(0, 0, rect.width, 22));
        }
    }
}
