// Stand-in for Unity's clocks, input, player prefs, textures, sprites, fonts, canvases and cameras,
// written from what the plug-in calls. Nothing is drawn; textures keep their pixels so they can be read back.
using System.Collections.Generic;

namespace UnityEngine
{
	public static class Time
	{
		public static float time { get; private set; }
		public static float unscaledTime { get; private set; }
		public static float deltaTime { get; private set; }

		internal static void Advance(float dt)
		{
			deltaTime = dt;
			// Both clocks gain the same dt here, since this stub has no Time.timeScale; in Unity,
			// time follows the time scale and unscaledTime does not.
			time += dt;
			unscaledTime += dt;
		}
	}

	public enum KeyCode { None, Escape, K }

	public static class Input
	{
		internal static HashSet<KeyCode> Down = new HashSet<KeyCode>();
		public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
	}

	public static class PlayerPrefs
	{
		static readonly Dictionary<string, string> Values = new Dictionary<string, string>();
		public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out string v) ? v : defaultValue;
		public static void SetString(string key, string value) => Values[key] = value;
	}

	public enum TextureFormat { Alpha8, RGB24, RGBA32 }
	public enum FilterMode { Point, Bilinear, Trilinear }
	public enum TextureWrapMode { Repeat, Clamp }
	public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
	public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
	public enum HorizontalWrapMode { Wrap, Overflow }
	public enum VerticalWrapMode { Truncate, Overflow }

	public class Texture2D : Object
	{
		readonly Color[] _pixels;
		public int width { get; }
		public int height { get; }
		public FilterMode filterMode { get; set; }
		public TextureWrapMode wrapMode { get; set; }

		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
		{
			this.width = width;
			this.height = height;
			_pixels = new Color[width * height];
		}

		public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
		public void SetPixels(Color[] colors) => colors.CopyTo(_pixels, 0);
		public Color GetPixel(int x, int y) => _pixels[y * width + x];
		public Color[] GetPixels() => (Color[])_pixels.Clone();
		public void Apply() { }
	}

	public class Sprite : Object
	{
		public Texture2D texture { get; private set; }

		/// <summary>
		/// Rect, pivot and pixelsPerUnit are ignored here, while Unity's sprite uses all three.
		/// </summary>
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
			new Sprite { texture = texture };
	}

	public class Font : Object
	{
	}

	public class Camera : Behaviour
	{
	}

	public class Canvas : Behaviour
	{
		public float scaleFactor { get; set; } = 1f;
		public RenderMode renderMode { get; set; }
		public Camera worldCamera { get; set; }
	}

	public static class RectTransformUtility
	{
		/// Plain arithmetic: each parent moves its children by its anchored position and scales them.
		public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
		{
			var chain = new List<Transform>();
			for (Transform t = rect; t != null; t = t.parent) chain.Insert(0, t);
			Vector2 origin = Vector2.zero;
			float scale = 1f;
			foreach (Transform t in chain)
			{
				if (t is RectTransform rt) origin += rt.anchoredPosition * scale;
				scale *= t.localScale.x;
			}
			// cam is ignored and the result is always true here; Unity's version projects through
			// the camera and returns false when the point misses the rectangle's plane.
			localPoint = (screenPoint - origin) / scale;
			return true;
		}
	}
}
