// Stand-in for UnityEngine.UI (Graphic, Image, Text, Selectable, Button, Toggle, InputField, RectMask2D),
// written from what the plug-in calls. Nothing is drawn: each keeps the values a screen would show.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Graphic : MonoBehaviour
	{
		public Color color { get; set; } = Color.white;
		public bool raycastTarget { get; set; } = true;
		public RectTransform rectTransform => transform as RectTransform;
	}

	public class Image : Graphic
	{
		public Sprite sprite { get; set; }
		public bool preserveAspect { get; set; }
	}

	public class Text : Graphic
	{
		public string text { get; set; } = string.Empty;
		public Font font { get; set; }
		public int fontSize { get; set; } = 14;
		public TextAnchor alignment { get; set; }
		public HorizontalWrapMode horizontalOverflow { get; set; }
		public VerticalWrapMode verticalOverflow { get; set; }
		/// One line height (1.15 × the font size) per line of text.
		public float preferredHeight => text.Split('\n').Length * fontSize * 1.15f;
	}

	public class RectMask2D : MonoBehaviour
	{
	}

	public struct ColorBlock
	{
		public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
		public float colorMultiplier, fadeDuration;
	}

	public struct SpriteState
	{
		public Sprite highlightedSprite, pressedSprite, selectedSprite, disabledSprite;
	}

	public struct Navigation
	{
	}

	public class Selectable : MonoBehaviour
	{
		public enum Transition { None, ColorTint, SpriteSwap, Animation }
		public Transition transition { get; set; } = Transition.ColorTint;
		public ColorBlock colors { get; set; }
		public SpriteState spriteState { get; set; }
		public Navigation navigation { get; set; }
		public Graphic targetGraphic { get; set; }
	}

	public class Button : Selectable, IPointerClickHandler
	{
		public class ButtonClickedEvent : UnityEvent { }
		public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

		public void OnPointerClick(PointerEventData eventData)
		{
			// Only the button side is checked here; Unity's Button also does nothing while it is
			// inactive or not interactable.
			if (eventData.button == PointerEventData.InputButton.Left) onClick.Invoke();
		}
	}

	public class Toggle : Selectable
	{
	}

	public class InputField : Selectable
	{
		public enum ContentType { Standard, IntegerNumber, Password }
		public class OnChangeEvent : UnityEvent<string> { }
		string _text = string.Empty;

		public ContentType contentType { get; set; }
		public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

		/// Setting a different text raises onValueChanged, as typing does.
		public string text
		{
			get => _text;
			set
			{
				value = value ?? string.Empty;
				if (value == _text) return;
				_text = value;
				onValueChanged.Invoke(value);
			}
		}
	}
}
