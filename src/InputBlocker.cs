using System;
using System.Reflection;
using HarmonyLib;
using Reptile;
using UnityEngine;
using WallPlant;

namespace BRCGambling
{
    internal static class InputBlocker
    {
        /// <summary>
        /// Both instance and static members, public or not, so members can be found whatever their
        /// access.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic |
                                         BindingFlags.Instance | BindingFlags.Static;

        private static bool _blocked;

        // What the player was using before we took it.
        private static bool _prevMouse = true;
        private static bool _prevKeyboard = true;

        private static bool _reported;
        private static bool _setFailed;

        public static bool Blocked => _blocked;

        /// <summary>Stop the game reading the mouse and keyboard.</summary>
        public static void Block()
        {
            // Calling twice would read the already-disabled devices as the player's settings, so
            // Release would leave them off.
            if (_blocked) return;

            // Say what's there once, so that if this does nothing there's
            // something to go on rather than a guess.
            var controllers = Controllers(log: !_reported);

            // Set even when nothing was found, so the diagnostic line is logged on the first Block
            // only.
            _reported = true;

            if (controllers != null)
            {
                // If "enabled" can't be read, the device is treated as enabled and gets turned
                // back on at Release.
                _prevMouse = GetEnabled(controllers, "Mouse") ?? true;
                _prevKeyboard = GetEnabled(controllers, "Keyboard") ?? true;
            }

            _blocked = true;
            // Applies the block at once rather than waiting for the next frame's Tick.
            Tick();
        }

        /// <summary>Give the mouse and keyboard back to the player.</summary>
        public static void Release()
        {
            if (!_blocked) return;
            // Cleared before the lookup, so Tick stops writing even if the devices can't be
            // reached to restore them.
            _blocked = false;

            var controllers = Controllers(log: false);
            if (controllers == null) return;

            SetEnabled(controllers, "Mouse", _prevMouse);
            SetEnabled(controllers, "Keyboard", _prevKeyboard);
        }

        /// <summary>
        /// Written into the game every frame while blocking, so that nothing it
        /// does can re-enable them between two of our own writes.
        /// </summary>
        public static void Tick()
        {
            // Safe to call every frame; it does nothing unless Block is in effect.
            if (!_blocked) return;

            var controllers = Controllers(log: false);
            if (controllers != null)
            {
                SetEnabled(controllers, "Mouse", false);
                SetEnabled(controllers, "Keyboard", false);
            }

            // Keep the cursor free and visible so it can be used on the table.
            Cursor.visible = true;
            // The cursor is freed even when the input collection can't be reached.
            Cursor.lockState = CursorLockMode.None;
        }

        /// <summary>The input collection the game's player is using.</summary>
        private static object Controllers(bool log = false)
        {
            // Any failure along the chain returns null, which every caller treats as nothing to
            // switch.
            try
            {
                // The game reads input through GameInput, via its own rewired
                // handler.
                object core = Core.Instance;
                // Get returns null for a null object, so a missing link makes the rest of the
                // chain null rather than throwing.
                object gameInput = Get(core, "GameInput") ?? Get(core, "gameInput");
                object handler = Get(gameInput, "rewiredMappingHandler");
                object player = RewiredPlayer(handler);
                object controllers = Get(player, "controllers");

                if (log)
                    Debug.Log(
                        $"[InputBlocker] core={Name(core)} gameInput={Name(gameInput)} " +
                        $"handler={Name(handler)} player={Name(player)} " +
                        $"controllers={Name(controllers)} mouse={Name(Get(controllers, "Mouse"))} " +
                        $"keyboard={Name(Get(controllers, "Keyboard"))}");

                return controllers;
            }
            catch (Exception e)
            {
                if (log) Debug.LogWarning($"[InputBlocker] Couldn't reach the game's input: {e}");
                return null;
            }
        }

        /// <summary>
        /// The Rewired player whose mouse and keyboard rule the game.
        ///
        /// Tried through the handler's GetRewiredPlayer method, then through a
        /// field or property of the handler, then through Rewired itself.
        /// </summary>
        private static object RewiredPlayer(object handler)
        {
            if (handler != null)
            {
                var handlerType = handler.GetType();

                foreach (var m in handlerType.GetMethods(Any))
                {
                    // Only overloads taking nothing or a single int (given 0) are tried; others
                    // are skipped.
                    if (m.Name != "GetRewiredPlayer") continue;

                    var p = m.GetParameters();
                    object found = null;

                    if (p.Length == 0) found = m.Invoke(handler, null);
                    else if (p.Length == 1 && p[0].ParameterType == typeof(int))
                        found = m.Invoke(handler, new object[] { 0 });

                    // A null result moves on to the next overload and then to the field search.
                    if (found != null) return found;
                }

                // No such method: the player may just be a field of the
                // handler. Look for one of the right type.
                for (var t = handlerType; t != null; t = t.BaseType)
                {
                    // DeclaredOnly on each base type in turn, because private fields of base
                    // classes aren't returned from the derived type.
                    foreach (var f in t.GetFields(Any | BindingFlags.DeclaredOnly))
                    {
                        // Matched by full name, so Rewired.Player needs no compile-time reference
                        // here.
                        if (f.FieldType.FullName != "Rewired.Player") continue;
                        var v = f.GetValue(f.IsStatic ? null : handler);
                        if (v != null) return v;
                    }

                    foreach (var p in t.GetProperties(Any | BindingFlags.DeclaredOnly))
                    {
                        if (p.PropertyType.FullName != "Rewired.Player") continue;
                        if (p.GetIndexParameters().Length != 0) continue;
                        var v = p.GetValue(handler, null);
                        if (v != null) return v;
                    }
                }
            }

            // Last resort: player 0 from Rewired's own ReInput.players.
            var re = FindType("Rewired.ReInput");
            // Each step is null-conditional, so a missing Rewired type or member gives null.
            var players = re?.GetProperty("players", BindingFlags.Public | BindingFlags.Static)?.GetValue(null, null);
            var getPlayer = players?.GetType().GetMethod("GetPlayer", new[] { typeof(int) });
            return getPlayer?.Invoke(players, new object[] { 0 });
        }

        private static Type FindType(string fullName)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The first assembly defining the name wins.
                var t = a.GetType(fullName, throwOnError: false);
                if (t != null) return t;
            }
            return null;
        }

        private static string Name(object o) => o == null ? "MISSING" : o.GetType().Name;

        /// <summary>
        /// Null if the device, its "enabled" member or a bool value is missing.
        /// </summary>
        private static bool? GetEnabled(object controllers, string which)
            => Get(Get(controllers, which), "enabled") as bool?;

        private static void SetEnabled(object controllers, string which, bool value)
        {
            try
            {
                var device = Get(controllers, which);
                if (device == null) return;

                var p = FindProperty(device.GetType(), "enabled");
                // A read-only property falls through to a field of the same name.
                if (p != null && p.CanWrite) { p.SetValue(device, value, null); return; }

                FindField(device.GetType(), "enabled")?.SetValue(device, value);
            }
            catch (Exception e)
            {
                // Tick calls this every frame, so the failure is logged only once.
                if (!_setFailed)
                    Debug.LogWarning($"[InputBlocker] Couldn't switch {which} input: {e}");
                _setFailed = true;
            }
        }

        private static object Get(object obj, string name)
        {
            if (obj == null) return null;
            var t = obj.GetType();

            var p = FindProperty(t, name);
            // A property wins over a field of the same name.
            if (p != null) return p.GetValue(obj, null);

            return FindField(t, name)?.GetValue(obj);
        }

        private static PropertyInfo FindProperty(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
                foreach (var p in t.GetProperties(Any | BindingFlags.DeclaredOnly))
                    if (p.Name == name && p.GetIndexParameters().Length == 0) return p;
            return null;
        }

        private static FieldInfo FindField(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, Any | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            return null;
        }
    }
}
