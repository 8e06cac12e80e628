// Stand-in for Jotunn: GUIManager's factory methods (each a GameObject with the components the plug-in reads,
// sized and placed as asked), its front canvas, input blocking, and the network compatibility attribute.
// Written from the plug-in's callers.
using System;
using UnityEngine;
using UnityEngine.UI;

public class ConfigurationManagerAttributes
{
	public bool? IsAdminOnly;
}

namespace Jotunn.Utils
{
	public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
	public enum VersionStrictness { None, Major, Minor, Patch }

	[AttributeUsage(AttributeTargets.Class)]
	public class NetworkCompatibilityAttribute : Attribute
	{
		public CompatibilityLevel EnforceModOnClients { get; }
		public VersionStrictness EnforceSameVersion { get; }

		public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
		{
			EnforceModOnClients = enforceMod;
			EnforceSameVersion = enforceVersion;
		}
	}
}

namespace Jotunn.Managers
{
	public class GUIManager
	{
		static GameObject _front;
		static Game _frontGame;

		public static GUIManager Instance { get; } = new GUIManager();

		/// Stand-in control: whether BlockInput last blocked the game's input.
		public static bool StandInInputBlocked { get; private set; }

		/// Null until the game scene has started; then an overlay canvas whose centre sits at screen point (960, 540).
		public static GameObject CustomGUIFront
		{
			get
			{
				if (Game.instance == null) return null;
				if (_front == null || _frontGame != Game.instance)
				{
					_frontGame = Game.instance;
					_front = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
					((RectTransform)_front.transform).sizeDelta = new Vector2(1920f, 1080f);
					((RectTransform)_front.transform).anchoredPosition = new Vector2(960f, 540f);
				}
				return _front;
			}
		}

		public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };
		public Color ValheimOrange => new Color(1f, 0.631f, 0.235f);

		/// <summary>
		/// This stub only records the flag, unlike Jotunn, whose BlockInput keeps the game from
		/// taking the player's input while it is set.
		/// </summary>
		public static void BlockInput(bool state) => StandInInputBlocked = state;

		static GameObject Create(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, params Type[] components)
		{
			var go = new GameObject(name, components);
			var rect = (RectTransform)go.transform;
			rect.SetParent(parent, false);
			rect.anchorMin = anchorMin;
			rect.anchorMax = anchorMax;
			rect.sizeDelta = new Vector2(width, height);
			rect.anchoredPosition = position;
			return go;
		}

		/// <summary>
		/// The draggable argument is ignored in this stub, unlike Jotunn, which adds a drag handler
		/// to the panel when it is true.
		/// </summary>
		public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable) =>
			Create("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(RectTransform), typeof(Image));

		/// <summary>
		/// The outline, outline colour and content-size-fitter arguments are ignored in this stub,
		/// unlike Jotunn, which adds an Outline and a ContentSizeFitter component when asked.
		/// </summary>
		public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize,
			Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
		{
			GameObject go = Create("Text", parent, anchorMin, anchorMax, position, width, height, typeof(RectTransform), typeof(Text));
			Text t = go.GetComponent<Text>();
			t.text = text;
			t.font = font;
			t.fontSize = fontSize;
			t.color = color;
			return go;
		}

		public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
		{
			GameObject go = Create("Button", parent, anchorMin, anchorMax, position, width, height, typeof(RectTransform), typeof(Image), typeof(Button));
			CreateText(text, go.transform, anchorMin, anchorMax, Vector2.zero, AveriaSerifBold, 16, ValheimOrange, true, Color.black, width, height, false);
			go.GetComponent<Button>().targetGraphic = go.GetComponent<Image>();
			return go;
		}

		public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType,
			string placeholderText, int fontSize, float width, float height)
		{
			GameObject go = Create("InputField", parent, anchorMin, anchorMax, position, width, height, typeof(RectTransform), typeof(Image), typeof(InputField));
			CreateText(placeholderText, go.transform, anchorMin, anchorMax, Vector2.zero, AveriaSerifBold, fontSize, Color.white, false, Color.black, width, height, false).name = "Placeholder";
			go.GetComponent<InputField>().contentType = contentType;
			return go;
		}
	}
}
