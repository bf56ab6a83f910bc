// Stand-in for the SkinSearch plug-in (another mod): a tabbed IMGUI window that hosts panels other
// plug-ins provide, found by reflection as static classes with Title, OnShown() and DrawPanel().
using System;
using System.Reflection;
using UnityEngine;

namespace SkinSearch
{
    [BepInEx.BepInPlugin("chimp.brc.skinsearch", "SkinSearch", "1.0.0")]
    public class SkinSearchPlugin : BepInEx.BaseUnityPlugin
    {
        private const int WindowId = 0x5C5E;

        private static Action drawPanel;
        private Rect rect = new Rect(40, 40, 560, 640);

        public static bool Shown { get; private set; }

        public static string CurrentTab { get; private set; }

        /// <summary>Shows the window on tab, or hides it when it already shows that tab.</summary>
        public static void ToggleTab(string tab)
        {
            if (Shown && CurrentTab == tab)
            {
                Shown = false;
                return;
            }

            Shown = true;
            CurrentTab = tab;
            drawPanel = null;
            MethodInfo onShown = FindPanel(tab, out MethodInfo draw);
            if (onShown == null) return;
            drawPanel = (Action)Delegate.CreateDelegate(typeof(Action), draw);
            onShown.Invoke(null, null);
        }

        private void OnGUI()
        {
            if (!Shown) return;
            rect = GUILayout.Window(WindowId, rect, Draw, "SkinSearch", GUI.skin.window);
        }

        private void Draw(int id)
        {
            GUILayout.Label("Tab: <b>" + CurrentTab + "</b>", GUI.skin.label);
            if (drawPanel != null) drawPanel();
            else GUILayout.Label("Nothing registered for this tab.", GUI.skin.label);
        }

        /// <summary>The OnShown of the static class whose public const string Title is tab, and its DrawPanel.</summary>
        private static MethodInfo FindPanel(string tab, out MethodInfo draw)
        {
            draw = null;
            const BindingFlags Flags = BindingFlags.Public | BindingFlags.Static;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                catch (Exception) { continue; }

                foreach (Type type in types)
                {
                    if (type == null || !type.IsClass || !type.IsAbstract || !type.IsSealed) continue;
                    FieldInfo title = type.GetField("Title", Flags);
                    if (title == null || !title.IsLiteral || title.FieldType != typeof(string)) continue;
                    if ((string)title.GetRawConstantValue() != tab) continue;
                    MethodInfo onShown = type.GetMethod("OnShown", Flags, null, Type.EmptyTypes, null);
                    draw = type.GetMethod("DrawPanel", Flags, null, Type.EmptyTypes, null);
                    if (onShown != null && draw != null && draw.ReturnType == typeof(void)) return onShown;
                }
            }
            draw = null;
            return null;
        }
    }
}
