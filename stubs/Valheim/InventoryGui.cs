// Stand-in for Valheim's InventoryGui: a hidden panel whose row of icon buttons (Trophies, Skills, Texts) is laid
// out as the game's scene would, the Skills button carrying its OnOpenSkills listener and a Localize on its text.
// Written from the plug-in's callers, not from the game.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
	public static InventoryGui instance;
	GameObject m_player;

	/// Stand-in control: whether the skills dialog has been opened.
	public bool StandInSkillsOpened;

	void Awake()
	{
		instance = this;
		m_player = new GameObject("Player", typeof(RectTransform));
		m_player.transform.SetParent(transform, false);
		m_player.SetActive(false);
		var icon = Sprite.Create(new Texture2D(8, 8, TextureFormat.RGBA32, false), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 100f);
		string[] names = { "Trophies", "Skills", "Texts" };
		for (int i = 0; i < names.Length; i++)
		{
			var go = new GameObject(names[i], typeof(RectTransform), typeof(Image), typeof(Button));
			go.transform.SetParent(m_player.transform, false);
			var rect = (RectTransform)go.transform;
			rect.sizeDelta = new Vector2(56f, 56f);
			rect.anchoredPosition = new Vector2(-300f + 64f * i, 240f);
			go.GetComponent<Image>().sprite = icon;
			var label = new GameObject("Text", typeof(RectTransform), typeof(Text), typeof(Localize));
			label.transform.SetParent(go.transform, false);
			label.GetComponent<Text>().text = names[i];
			if (names[i] == "Skills")
				go.GetComponent<Button>().onClick.StandInAddPersistent("OnOpenSkills", (UnityEngine.Events.UnityAction)OnOpenSkills);
		}
	}

	void OnDestroy() { if (instance == this) instance = null; }

	public void OnOpenSkills() => StandInSkillsOpened = true;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Show(Container container, int activeGroup = 1) => m_player.SetActive(true);
}
