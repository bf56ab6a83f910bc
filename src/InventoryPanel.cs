/*
 * Draws an IMGUI panel that lists the player's owned effects under tabs (all, equipped, one per
 * rarity), with a search box, favourite stars, equip and unequip buttons, and an adjust screen for
 * the placement and colour of an equipped passive. DrawPanel runs on every GUI event. On Layout
 * events it applies any pending screen switch and rebuilds the cached row list and tab labels when
 * a key built from tab, query, favourites and save state changes. Setting builtFor to null forces
 * that rebuild. Init binds the favourites config entry; without it, toggling favourites still
 * works but is not written to config.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BRCGambling
{
	public static class InventoryPanel
	{
		public const string Title = "Effects";

		private const string Green = "#44FF44";
		private const string Grey = "#888888";
		private const string NewTag = "#8B8000";
		private const string Gold = "#FFD700";

		/// <summary>
		/// Tab 0 is All and tab 1 is Equipped; tab 2 and above index RarityOrder at tab - 2, so tab
		/// 2 is Mythic and tab 7 is Common.
		/// </summary>
		private const int TabAll = 0;
		private const int TabEquipped = 1;

		private static readonly Color Navy = Hex("#1A1A4E");
		private static readonly Color RowA = Hex("#22225C");
		private static readonly Color RowB = Hex("#1E1E54");
		private static readonly Color Divider = Hex("#2A2A6E");

		/// <summary>
		/// Sets both the order of the rarity tabs and each row's rarity rank in the sort, so Mythic
		/// (rank 0) sorts before Common (rank 5).
		/// </summary>
		private static readonly RewardTier[] RarityOrder =
		{
			RewardTier.Mythic, RewardTier.Special, RewardTier.Legendary,
			RewardTier.Epic, RewardTier.Rare, RewardTier.Common,
		};

		private static int tab;
		private static Vector2 scroll;
		private static string query = "";
		/// <summary>
		/// Holds favourites in memory; favoritesConfig stores the same ids as a comma-joined
		/// string.
		/// </summary>
		private static readonly HashSet<string> favorites = new HashSet<string>();
		private static ConfigEntry<string> favoritesConfig;

		/// <summary>
		/// Rows are replaced only during Layout, so the Repaint pass that follows draws the same
		/// number of controls GUILayout measured.
		/// </summary>
		private static List<EffectDefinition> rows = new List<EffectDefinition>();
		private static string[] tabLabels = new string[0];

		private static string status;
		/// <summary>
		/// Compared against Time.unscaledTime, so the message still expires while the game's time
		/// scale is zero.
		/// </summary>
		private static float statusUntil;

		/// <summary>
		/// Id of the effect whose adjust screen is open, or null for the list; pendingAdjust and
		/// pendingSwitch hold a requested change until the next Layout pass.
		/// </summary>
		private static string adjusting;
		private static string pendingAdjust;
		private static bool pendingSwitch;
		private static string builtFor;
		/// <summary>
		/// Bumped on every favourite toggle, because the set's contents are not part of the rebuild
		/// key.
		/// </summary>
		private static int favoritesVersion;

		private static GUIStyle panelStyle;
		private static GUIStyle rowStyleA;
		private static GUIStyle rowStyleB;
		private static GUIStyle nameStyle;
		private static GUIStyle starStyle;
		private static GUIStyle equipStyle;
		private static GUIStyle unequipStyle;
		private static GUIStyle fullStyle;
		private static GUIStyle adjustStyle;
		private static GUIStyle nudgeStyle;
		private static GUIStyle toggleStyle;
		private static GUIStyle swatchStyle;
		private static GUIStyle tabStyle;
		private static GUIStyle headerStyle;
		private static GUIStyle statusStyle;
		private static GUIStyle searchStyle;

		public static void Init(ConfigFile config)
		{
			favoritesConfig = config.Bind("Inventory", "Favorites", "",
				"Favourite effects, comma-separated. Managed in-game.");
			// An empty setting splits into one empty string, which is skipped; for example "a,
			// b,," yields favourites a and b.
			foreach (string id in favoritesConfig.Value.Split(','))
				if (id.Trim().Length > 0) favorites.Add(id.Trim());
		}

		public static void OnShown()
		{
			// Forces the next Layout pass to rebuild rows and tab labels even if the key still
			// matches.
			builtFor = null;
		}

		public static void DrawPanel()
		{
			GamblingSaveData save = GamblingSaveData.Instance;

			InitStyles();

			GUILayout.BeginVertical(panelStyle, GUILayout.ExpandHeight(true));

			// With no save, only a header is drawn, and the vertical group is still closed before
			// returning.
			if (save == null)
			{
				GUILayout.Label("Load a save to see your inventory.", headerStyle);
				GUILayout.EndVertical();
				return;
			}

			if (Event.current.type == EventType.Layout)
			{
				// The adjust screen opens on the next layout pass rather than in the visit that switched it, where
				// GUILayout is mid-build.
				if (pendingSwitch)
				{
					adjusting = pendingAdjust;
					pendingSwitch = false;
				}
				// Falls back to the list if the effect being adjusted has since been unequipped.
				if (adjusting != null && !save.IsEquipped(adjusting)) adjusting = null;
				RebuildIfChanged(save);
			}

			if (adjusting != null)
			{
				// EffectRegistry.Get can return null here; DrawAdjust then requests a switch back
				// to the list.
				DrawAdjust(EffectRegistry.Get(adjusting));
				GUILayout.EndVertical();
				return;
			}

			GUILayout.Label(
				$"Effects <b>{save.EquippedEffectCount}/{GamblingSaveData.MaxEquipped}</b>     " +
				$"Mythics <b>{save.EquippedMythicCount}/{GamblingSaveData.MaxMythics}</b>     " +
				$"<color={Gold}>REP {GamblingManager.Rep:N0}</color>", headerStyle);

			// Eight labels in four columns give two rows of tabs. The new tab's rows appear on the
			// next Layout pass because tab is part of the rebuild key, and scroll resets to the
			// top.
			int picked = GUILayout.SelectionGrid(tab, tabLabels, 4, tabStyle);
			if (picked != tab)
			{
				tab = picked;
				scroll = Vector2.zero;
			}

			GUILayout.BeginHorizontal();
			GUILayout.Label("Search", headerStyle, GUILayout.Width(52));
			query = GUILayout.TextField(query, searchStyle, GUILayout.ExpandWidth(true));
			// The clear button appears only while the query is non-empty.
			if (query.Length > 0 && GUILayout.Button("x", GUILayout.Width(24))) query = "";
			GUILayout.EndHorizontal();

			scroll = GUILayout.BeginScrollView(scroll, GUILayout.ExpandHeight(true));

			if (rows.Count == 0)
				GUILayout.Label(EmptyMessage(save), headerStyle);

			for (int i = 0; i < rows.Count; i++)
				DrawRow(rows[i], save, i % 2 == 0 ? rowStyleA : rowStyleB);

			GUILayout.EndScrollView();

			// Shows a message from Say for three seconds, otherwise a fixed hint.
			if (status != null && Time.unscaledTime < statusUntil)
				GUILayout.Label(status, statusStyle);
			else
				GUILayout.Label("<color=" + Grey + ">★ favourites stay on top. Selling is in the phone app.</color>", statusStyle);

			GUILayout.EndVertical();
		}

		// --- rows ----------------------------------------------------------

		private static void DrawRow(EffectDefinition def, GamblingSaveData save, GUIStyle bg)
		{
			bool equipped = save.IsEquipped(def.Id);
			bool fav = favorites.Contains(def.Id);

			GUILayout.BeginHorizontal(bg);

			// Toggling changes favoritesVersion, so on the next Layout pass the row moves into or
			// out of the favourites-first group.
			if (GUILayout.Button(fav ? "★" : "☆", starStyle)) ToggleFavorite(def.Id);

			string newLabel = def.IsNew ? " <color=" + NewTag + ">[NEW]</color>" : "";
			string state = equipped ? "  <color=" + Green + ">(Equipped)</color>" : "";
			string label =
				"<b><color=" + AppGambling.GetRarityColor(def.Rarity) + ">" + def.DisplayName + "</color></b>" + newLabel + state + "\n" +
				$"<size=11><color={Grey}>{def.Rarity} {AppGambling.GetTriggerDescription(def.Trigger)}</color></size>";

			GUILayout.Label(label, nameStyle, GUILayout.ExpandWidth(true));

			if (equipped)
			{
				// Only the passives carry a placement, so only they get the button.
				if (def.IsPassive && GUILayout.Button("Adjust", adjustStyle))
					SwitchTo(def.Id);

				if (GUILayout.Button("Unequip", unequipStyle))
				{
					save.Unequip(def.Id);
					// Forces a rebuild so the Equipped count and the equipped-first ordering
					// update.
					builtFor = null;
				}
			}
			else
			{
				// A null reason means equipping is allowed; otherwise the button reads Full and
				// clicking it shows the reason in red.
				string block = save.EquipBlockReason(def.Id);
				GUIStyle style = block == null ? equipStyle : fullStyle;

				if (GUILayout.Button(block == null ? "Equip" : "Full", style))
				{
					if (block != null) Say("<color=#FF4444>" + block + "</color>");
					else
					{
						// The cache is reset only when TryEquip reports success.
						if (save.TryEquip(def.Id)) builtFor = null;
					}
				}
			}

			GUILayout.EndHorizontal();
		}

		private static void SwitchTo(string effectId)
		{
			// Passing null closes the adjust screen; the switch itself happens in DrawPanel on the
			// next Layout event.
			pendingAdjust = effectId;
			pendingSwitch = true;
		}

		// --- adjust ----------------------------------------------------------

		private static void DrawAdjust(EffectDefinition def)
		{
			if (def == null) { SwitchTo(null); return; }

			Placement p = Wearables.GetLocalAdjust(def.Id);
			// Snapshot of the formatted placement, compared after the sliders so SetLocalAdjust is
			// called only on frames where the formatted value changed.
			string before = Wearables.Format(p);

			GUILayout.Label("Adjust <b><color=" + AppGambling.GetRarityColor(def.Rarity) + ">" + def.DisplayName + "</color></b>", headerStyle);
			GUILayout.Label("<color=" + Grey + ">Changes show live. Other players see them after you press Done.</color>", statusStyle);
			GUILayout.Space(6);

			const float PosRange = Wearables.MaxOffset;
			// Offsets share one range of plus or minus Wearables.MaxOffset on every axis and snap
			// to 0.01.
			p.Offset.y = SliderRow("Up / down", p.Offset.y, -PosRange, PosRange, 0.01f, "0.00");
			p.Offset.z = SliderRow("Fwd / back", p.Offset.z, -PosRange, PosRange, 0.01f, "0.00");
			p.Offset.x = SliderRow("Left / right", p.Offset.x, -PosRange, PosRange, 0.01f, "0.00");

			GUILayout.Space(4);

			// Rotations are in degrees, from -180 to 180, snapping to whole degrees.
			p.Rotation.x = SliderRow("Tilt", p.Rotation.x, -180f, 180f, 1f, "0");
			p.Rotation.y = SliderRow("Turn", p.Rotation.y, -180f, 180f, 1f, "0");
			p.Rotation.z = SliderRow("Roll", p.Rotation.z, -180f, 180f, 1f, "0");

			GUILayout.Space(4);

			p.Scale = SliderRow("Size", p.Scale, Wearables.MinScale, Wearables.MaxScale, 0.05f, "0.00");

			// Only passives the app knows to recolour have anything to use this on.
			if (!string.IsNullOrEmpty(def.RecolorMaterial))
			{
				GUILayout.Space(6);

				bool own = GUILayout.Toggle(p.Color.HasValue,
					p.Color.HasValue ? " Own colour for this item" : " Own colour for this item (now: your Mythic colour)",
					toggleStyle);

				// Take the Mythic colour to start from, so an item never snaps to a colour of its own.
				if (own && !p.Color.HasValue)
					p.Color = GamblingPlugin.GetCrownColor();

				// Unticking clears the colour, which the toggle label describes as falling back to
				// the Mythic colour.
				if (!own)
					p.Color = null;

				if (p.Color.HasValue)
				{
					Color c = p.Color.Value;
					c.r = SliderRow("<color=#FF6666>Red</color>", c.r, 0f, 1f, 0.02f, "0.00");
					c.g = SliderRow("<color=#66FF66>Green</color>", c.g, 0f, 1f, 0.02f, "0.00");
					c.b = SliderRow("<color=#6699FF>Blue</color>", c.b, 0f, 1f, 0.02f, "0.00");
					// Alpha is pinned at 1, as the sliders only cover red, green and blue.
					c.a = 1f;
					p.Color = c;

					GUILayout.BeginHorizontal();
					// Tints the white swatch texture with the chosen colour, then restores
					// GUI.color so later controls are not tinted.
					Color prev = GUI.color;
					GUI.color = c;
					GUILayout.Box("", swatchStyle, GUILayout.Width(60), GUILayout.Height(18));
					GUI.color = prev;
					GUILayout.Label("#" + ColorUtility.ToHtmlStringRGB(c), headerStyle);
					GUILayout.EndHorizontal();
				}
			}

			if (Wearables.Format(p) != before)
				Wearables.SetLocalAdjust(def.Id, p);

			GUILayout.FlexibleSpace();

			GUILayout.BeginHorizontal();

			// Reset reverts to the default placement and broadcasts it right away, while staying
			// on the adjust screen.
			if (GUILayout.Button("Reset", unequipStyle))
			{
				Wearables.ResetLocalAdjust(def.Id);
				SendPlacement();
				Say("Back to the default placement.");
			}

			GUILayout.FlexibleSpace();

			// Done saves the placement, broadcasts it, and returns to the list on the next Layout
			// pass.
			if (GUILayout.Button("Done", equipStyle))
			{
				Wearables.SaveLocalAdjust(def.Id);
				SendPlacement();
				SwitchTo(null);
			}

			GUILayout.EndHorizontal();
		}

		/// <summary>A labelled slider with nudge buttons, snapping to steps so "0.05" sticks at 0.05.</summary>
		private static float SliderRow(string label, float value, float min, float max, float step, string format)
		{
			GUILayout.BeginHorizontal();

			GUILayout.Label(label, headerStyle, GUILayout.Width(96));
			value = GUILayout.HorizontalSlider(value, min, max, GUILayout.ExpandWidth(true));

			if (GUILayout.Button("-", nudgeStyle)) value -= step;
			if (GUILayout.Button("+", nudgeStyle)) value += step;

			GUILayout.Label(value.ToString(format, CultureInfo.InvariantCulture), headerStyle, GUILayout.Width(44));

			GUILayout.EndHorizontal();

			// Snaps to the nearest step, then clamps, so a nudge past an end stays at the limit.
			// Example: 0.0537 with step 0.05 gives Round(1.074) = 1, so 0.05.
			return Mathf.Clamp(Mathf.Round(value / step) * step, min, max);
		}

		private static void SendPlacement()
		{
			// Broadcasts only when a plugin registered under that GUID is loaded by the BepInEx
			// chainloader.
			if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("BombRushMP.Plugin"))
				PassiveSync.BroadcastPlacement();
		}

		// --- the model ------------------------------------------------------

		private static void RebuildIfChanged(GamblingSaveData save)
		{
			// Example key: "0|sword|2|12|a,b" for tab All, query "sword", favourites version 2, 12
			// owned ids, and a and b equipped.
			string key = $"{tab}|{query}|{favoritesVersion}|{save.OwnedEffectIds.Count}|{string.Join(",", save.EquippedEffectIds)}";
			if (key == builtFor) return;
			builtFor = key;

			// Owned ids that the registry returns null for are dropped, and Distinct removes
			// repeated definitions.
			List<EffectDefinition> defs = save.OwnedEffectIds
				.Select(EffectRegistry.Get)
				.Where(d => d != null)
				.Distinct()
				.ToList();

			// Counts first, so the strip says where you need to go before you get there.
			List<string> labels = new List<string>
			{
				$"All  {defs.Count}",
				$"<color={Green}>Equipped</color>  {defs.Count(d => save.IsEquipped(d.Id))}",
			};

			foreach (RewardTier r in RarityOrder)
				labels.Add($"<color={AppGambling.GetRarityColor(r)}>{r}</color>  {defs.Count(d => d.Rarity == r)}");

			tabLabels = labels.ToArray();

			IEnumerable<EffectDefinition> shown = defs;

			if (tab == TabEquipped) shown = shown.Where(d => save.IsEquipped(d.Id));
			else if (tab > TabEquipped) shown = shown.Where(d => d.Rarity == RarityOrder[tab - 2]);

			string q = query.Trim();
			// Matching is a case-insensitive substring test on the display name, the rarity name,
			// or the trigger description.
			if (q.Length > 0)
				shown = shown.Where(d =>
					d.DisplayName.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
					|| d.Rarity.ToString().IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
					|| AppGambling.GetTriggerDescription(d.Trigger).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);

			// Sorts favourites first, then equipped, then by rarity rank, then by name ignoring
			// case.
			rows = shown
				.OrderByDescending(d => favorites.Contains(d.Id))
				.ThenByDescending(d => save.IsEquipped(d.Id))
				.ThenBy(d => Array.IndexOf(RarityOrder, d.Rarity))
				.ThenBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase)
				.ToList();
		}

		private static string EmptyMessage(GamblingSaveData save)
		{
			// Checks run in this order: nothing owned, then no search matches, then an empty
			// Equipped or rarity tab.
			if (save.OwnedEffectIds.Count == 0) return "No items yet - open some cases!";
			if (query.Trim().Length > 0) return "No matches.";
			return tab == TabEquipped ? "Nothing equipped." : "No items of this rarity yet.";
		}

		private static void ToggleFavorite(string id)
		{
			// Remove returns false when the id was absent, so the id is added instead.
			if (!favorites.Remove(id)) favorites.Add(id);
			if (favoritesConfig != null) favoritesConfig.Value = string.Join(",", favorites.ToArray());
			favoritesVersion++;
		}

		private static void Say(string message)
		{
			status = message;
			statusUntil = Time.unscaledTime + 3f;
		}

		// --- styles --------------------------------------------------------

		private static void InitStyles()
		{
			// Styles are built once, and rebuilt only if panelStyle is missing or its background
			// texture has been destroyed, which Unity's null check reports.
			if (panelStyle != null && panelStyle.normal.background != null) return;

			panelStyle = new GUIStyle { padding = new RectOffset(8, 8, 8, 8), normal = { background = Tex(Navy) } };
			rowStyleA = new GUIStyle { padding = new RectOffset(4, 4, 3, 3), normal = { background = Tex(RowA) } };
			// Copies rowStyleA's padding and changes only the background.
			rowStyleB = new GUIStyle(rowStyleA) { normal = { background = Tex(RowB) } };

			headerStyle = new GUIStyle(GUI.skin.label) { richText = true, normal = { textColor = Color.white } };
			statusStyle = new GUIStyle(headerStyle) { fontSize = 12, wordWrap = true };

			nameStyle = new GUIStyle(GUI.skin.label)
			{
				richText = true,
				alignment = TextAnchor.MiddleLeft,
				fixedHeight = 40,
				normal = { textColor = Color.white },
				hover = { textColor = Color.white },
			};

			starStyle = new GUIStyle(GUI.skin.label)
			{
				fontSize = 18,
				alignment = TextAnchor.MiddleCenter,
				fixedWidth = 28,
				fixedHeight = 40,
				normal = { textColor = Hex(Gold) },
				hover = { textColor = Color.white },
			};

			equipStyle = Button("#2E7D32", "#388E3C");
			unequipStyle = Button("#8E2424", "#A83232");
			fullStyle = Button("#3A3A5E", "#44446E");
			toggleStyle = new GUIStyle(GUI.skin.toggle) { richText = true, normal = { textColor = Color.white }, onNormal = { textColor = Color.white } };
			swatchStyle = new GUIStyle { normal = { background = Tex(Color.white) } };
			adjustStyle = Button("#3A3A8E", "#4A4AA0");
			adjustStyle.fixedWidth = 64f;
			// Nudge buttons reuse the button colours at a smaller fixed size.
			nudgeStyle = new GUIStyle(Button("#2A2A6E", "#34347E"))
			{
				fixedWidth = 22f,
				fixedHeight = 20f,
				margin = new RectOffset(2, 2, 2, 2),
			};
			// Greys the text of the Full button so it reads as unavailable.
			fullStyle.normal.textColor = fullStyle.hover.textColor = Hex(Grey);

			tabStyle = new GUIStyle(GUI.skin.button)
			{
				richText = true,
				fixedHeight = 24,
				normal = { background = Tex(Divider), textColor = Color.white },
				hover = { background = Tex(Hex("#34347E")), textColor = Color.white },
				onNormal = { background = Tex(Hex("#4A4AA0")), textColor = Color.white },
				onHover = { background = Tex(Hex("#4A4AA0")), textColor = Color.white },
			};

			searchStyle = new GUIStyle(GUI.skin.textField)
			{
				normal = { background = Tex(Divider), textColor = Color.white },
				focused = { background = Tex(Hex("#34347E")), textColor = Color.white },
			};
		}

		/// <summary>
		/// Builds an 80 by 30 button style whose hover and pressed states share the hover colour.
		/// </summary>
		private static GUIStyle Button(string color, string hover) => new GUIStyle(GUI.skin.button)
		{
			fixedWidth = 80f,
			fixedHeight = 30f,
			margin = new RectOffset(4, 4, 8, 4),
			normal = { background = Tex(Hex(color)), textColor = Color.white },
			hover = { background = Tex(Hex(hover)), textColor = Color.white },
			active = { background = Tex(Hex(hover)), textColor = Color.white },
		};

		private static Texture2D Tex(Color c)
		{
			// A 1x1 texture used as a solid fill; HideAndDontSave keeps it out of the hierarchy
			// and out of scene unloads.
			Texture2D t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
			t.SetPixel(0, 0, c);
			t.Apply();
			return t;
		}

		/// <summary>
		/// An unparsable hex string gives magenta.
		/// </summary>
		private static Color Hex(string hex) => ColorUtility.TryParseHtmlString(hex, out Color c) ? c : Color.magenta;
	}
}
