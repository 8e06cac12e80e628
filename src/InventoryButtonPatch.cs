using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TalentForge
{
	/// <summary>
	/// Adds a Talents button to the inventory screen by cloning the Skills
	/// button, so that its size, shape and background match its neighbours.
	/// The clone takes the last slot of the Skills button's icon row, whose
	/// other members are spread evenly to make room for it.
	/// </summary>
	[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
	public static class InventoryButtonPatch
	{
		static GameObject _button;
		static InventoryGui _owner;
		/// <summary>
		/// This single flag is shared by both warnings, so only the first failure of either kind is
		/// ever logged.
		/// </summary>
		static bool _warned;
		static Sprite _icon;

		[HarmonyPostfix]
		public static void Postfix(InventoryGui __instance)
		{
			// Any exception here is logged once and swallowed, so the inventory still opens
			// without the button.
			try
			{
				Ensure(__instance);
			}
			catch (Exception ex)
			{
				if (!_warned)
				{
					_warned = true;
					TalentForgePlugin.Log.LogWarning(
						"Could not add the inventory button: " + ex.Message);
				}
			}
		}

		static void Ensure(InventoryGui gui)
		{
			// When the setting is off, the existing button is hidden rather than destroyed, so
			// turning it back on reuses it.
			if (!TalentForgePlugin.ShowInventoryButton.Value)
			{
				if (_button != null)
				{
					_button.SetActive(false);
				}
				return;
			}

			// A new InventoryGui instance gets a fresh clone. The same instance only has its
			// existing button shown again.
			if (_button != null && _owner == gui)
			{
				_button.SetActive(true);
				return;
			}

			Button skills = FindSkillsButton(gui);
			if (skills == null)
			{
				if (!_warned)
				{
					_warned = true;
					TalentForgePlugin.Log.LogWarning(
						"TalentForge: the Skills button was not found, so the " +
						"Talents button was not added. Use the hotkey.");
				}
				return;
			}

			RectTransform skillsRect = skills.GetComponent<RectTransform>();
			GameObject go = UnityEngine.Object.Instantiate(
				skills.gameObject, skills.transform.parent);
			go.name = "TalentForgeButton";

			// Strip localizers first so Awake cannot retranslate the clone.
			foreach (Component c in go.GetComponentsInChildren<Component>(true))
			{
				// Localizers are matched by type name only, and DestroyImmediate removes them
				// before anything else runs on the clone.
				if (c != null && c.GetType().Name == "Localize")
				{
					UnityEngine.Object.DestroyImmediate(c);
				}
			}

			Button clonedButton = go.GetComponent<Button>();
			var spriteState = clonedButton.spriteState;
			var navigation = clonedButton.navigation;

			// The clone carries the host button's persistent listeners, such
			// as OnOpenSkills. Replacing the Button component drops them while
			// keeping its navigation and sprite states.
			UnityEngine.Object.DestroyImmediate(clonedButton);
			Button button = go.AddComponent<Button>();
			button.navigation = navigation;
			button.spriteState = spriteState;
			button.onClick.AddListener(TalentWindow.Toggle);

			StyleIcon(go, button);

			RectTransform rect = go.GetComponent<RectTransform>();
			PlaceInRow(skillsRect, rect);
			// The configured offsets are added after row placement, so they shift the button
			// relative to its computed slot.
			rect.anchoredPosition += new Vector2(
				TalentForgePlugin.InventoryButtonOffsetX.Value,
				TalentForgePlugin.InventoryButtonOffsetY.Value);

			_button = go;
			_owner = gui;
			TalentForgePlugin.Log.LogInfo("TalentForge: Talents button added at the end of the icon row.");
		}

		static System.Collections.Generic.List<RectTransform> RowOf(
			RectTransform skills, RectTransform self)
		{
			var row = new System.Collections.Generic.List<RectTransform>();
			foreach (Transform t in skills.parent)
			{
				RectTransform rt = t as RectTransform;
				// Inactive siblings and the clone itself are not counted as row members.
				if (rt == null || rt == self || !rt.gameObject.activeSelf)
				{
					continue;
				}
				bool iconSlot =
					rt.GetComponent<Button>() != null ||
					rt.GetComponent<Toggle>() != null;
				// Only buttons and toggles within 30 units vertically of the Skills button count
				// as being in its row.
				if (!iconSlot ||
					Mathf.Abs(rt.anchoredPosition.y - skills.anchoredPosition.y) >= 30f)
				{
					continue;
				}
				row.Add(rt);
			}
			row.Sort((a, b) => a.anchoredPosition.x.CompareTo(b.anchoredPosition.x));
			return row;
		}

		/// <summary>
		/// Seats the clone at the position of the rightmost button or toggle
		/// in the Skills button's row, after spreading the row's members
		/// evenly from the first member's position to make room for it.
		/// With fewer than two members it goes right beside the Skills button.
		/// </summary>
		static void PlaceInRow(RectTransform skills, RectTransform self)
		{
			System.Collections.Generic.List<RectTransform> row = RowOf(skills, self);

			if (row.Count < 2)
			{
				// With fewer than two members, the clone sits one button width plus 12 units to
				// the right of the Skills button.
				self.anchoredPosition = skills.anchoredPosition +
					new Vector2(skills.rect.width + 12f, 0f);
				return;
			}

			float start = row[0].anchoredPosition.x;
			float last = row[row.Count - 1].anchoredPosition.x;
			// The span from first to last is divided by the member count, not by count minus one.
			// This frees the last position for the clone. For example, with members at 0 and 300
			// and four members, the slot is 75 and the members move to 0, 75, 150 and 225, while
			// the clone takes 300.
			float slot = (last - start) / row.Count;
			for (int i = 0; i < row.Count; i++)
			{
				row[i].anchoredPosition = new Vector2(
					start + i * slot, row[i].anchoredPosition.y);
			}

			self.anchoredPosition = new Vector2(last, skills.anchoredPosition.y);
		}

		// ------------------------------------------------------------
		// Icon graphics: every sprite image of the clone shows a white
		// upgrade arrow, tinted gold by the button's colours.
		// ------------------------------------------------------------

		static void StyleIcon(GameObject go, Button button)
		{
			Color gold = new Color(0.93f, 0.62f, 0.2f, 1f);

			Image glyphImage = null;
			foreach (Image img in go.GetComponentsInChildren<Image>(true))
			{
				// Images without a sprite are left as they are. Every image that has a sprite gets
				// the arrow.
				if (img.sprite == null)
				{
					continue;
				}

				img.sprite = GetIcon();
				img.color = Color.white;
				img.preserveAspect = true;
				if (glyphImage == null)
				{
					glyphImage = img;
				}
			}

			if (glyphImage == null)
			{
				// If no image had a sprite, the first image found becomes the tint target.
				glyphImage = go.GetComponentInChildren<Image>(true);
			}

			button.targetGraphic = glyphImage;
			// The icon is white, so the colour tint alone produces the gold states.
			button.transition = Selectable.Transition.ColorTint;

			ColorBlock colors = button.colors;
			colors.normalColor = gold;
			colors.highlightedColor = new Color(1f, 0.82f, 0.45f, 1f);
			colors.selectedColor = gold;
			colors.pressedColor = new Color(0.7f, 0.45f, 0.12f, 1f);
			colors.disabledColor = new Color(0.4f, 0.4f, 0.4f, 0.6f);
			colors.colorMultiplier = 1f;
			colors.fadeDuration = 0.1f;
			button.colors = colors;
		}

		static Sprite GetIcon()
		{
			if (_icon != null)
			{
				return _icon;
			}

			// An upgrade arrow drawn in white with antialiased edges: discs
			// at the apex, the tips and the knee, joined by thin strokes.
			Texture2D tex = new Texture2D(96, 96, TextureFormat.RGBA32, false)
			{
				filterMode = FilterMode.Bilinear
			};
			Color[] pixels = new Color[96 * 96];
			Vector2[] pts =
			{
				new Vector2(48, 74),   // apex
				new Vector2(24, 30),   // left tip
				new Vector2(72, 30),   // right tip
				new Vector2(48, 48)    // knee
			};
			int[][] segs = { new[] { 0, 3 }, new[] { 3, 1 }, new[] { 3, 2 }, new[] { 1, 2 } };
			for (int y = 0; y < 96; y++)
			{
				for (int x = 0; x < 96; x++)
				{
					Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
					float a = 0f;
					for (int i = 0; i < pts.Length; i++)
					{
						// The disc at the knee is smaller than the others.
						float r = i == 3 ? 8f : 10f;
						// Alpha ramps over one pixel around the edge. With r of 10, a pixel 10
						// away gets 0.5 and one 10.5 away gets 0.
						a = Mathf.Max(a, Mathf.Clamp01(r -
							Vector2.Distance(p, pts[i]) + 0.5f));
					}
					foreach (int[] s in segs)
					{
						// Strokes use a half-width of 3, giving lines about 6 pixels wide, and are
						// combined with the discs by taking the maximum alpha.
						a = Mathf.Max(a, Mathf.Clamp01(3f -
							DistanceToSegment(p, pts[s[0]], pts[s[1]]) + 0.5f));
					}
					pixels[y * 96 + x] = new Color(1f, 1f, 1f, a);
				}
			}
			tex.SetPixels(pixels);
			tex.Apply();

			_icon = Sprite.Create(tex, new Rect(0, 0, 96, 96), new Vector2(0.5f, 0.5f), 100f);
			return _icon;
		}

		static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
		{
			Vector2 ab = b - a;
			float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
			return Vector2.Distance(p, a + ab * t);
		}

		static Button FindSkillsButton(InventoryGui gui)
		{
			// By its persistent OnOpenSkills listener, which survives
			// renames.
			foreach (Button b in gui.GetComponentsInChildren<Button>(true))
			{
				// The clone is skipped by name while searching for the Skills button.
				if (b.gameObject.name == "TalentForgeButton")
				{
					continue; // our own clone once one exists
				}
				for (int i = 0; i < b.onClick.GetPersistentEventCount(); i++)
				{
					if (b.onClick.GetPersistentMethodName(i) == "OnOpenSkills")
					{
						return b;
					}
				}
			}
			return null;
		}
	}
}
