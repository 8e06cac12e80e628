// Stand-in for Valheim's items, inventory, attacks, resources (trees, rocks, pickables), networking
// (ZNet, ZNetView, ZDO, ZRoutedRpc), Game, ZoneSystem, Localization, MessageHud, Container and Localize.
// Server and client run in one process, as in a hosted game. Written from the plug-in's callers, not from the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
	public ItemData m_itemData = new ItemData();

	public class ItemData
	{
		public class SharedData
		{
			public string m_name = string.Empty;
			public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_armor;
			public string m_ammoType = string.Empty;
		}

		public SharedData m_shared = new SharedData();
		public int m_stack = 1;
		public bool m_equipped;

		public ItemData Clone() => (ItemData)MemberwiseClone();
	}
}

public class Inventory
{
	readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

	public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

	/// Stacks onto an item of the same name, or takes a slot of its own.
	public bool AddItem(ItemDrop.ItemData item)
	{
		ItemDrop.ItemData stack = m_inventory.Find(i => i != item && !i.m_equipped && i.m_shared.m_name == item.m_shared.m_name);
		if (stack != null) stack.m_stack += item.m_stack;
		else if (!m_inventory.Contains(item)) m_inventory.Add(item);
		return true;
	}

	public void RemoveItem(ItemDrop.ItemData item, int amount)
	{
		item.m_stack -= amount;
		if (item.m_stack <= 0) m_inventory.Remove(item);
	}

	public int CountItems(string name)
	{
		int count = 0;
		foreach (ItemDrop.ItemData item in m_inventory)
			if (item.m_shared.m_name == name) count += item.m_stack;
		return count;
	}
}

public class Attack
{
	public Humanoid m_character;
	public ItemDrop.ItemData m_weapon;

	/// Takes one piece of the weapon's ammo type from the character's inventory.
	[MethodImpl(MethodImplOptions.NoInlining)]
	private bool UseAmmo(out ItemDrop.ItemData ammoItem)
	{
		ammoItem = null;
		if (string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
		Inventory inventory = m_character.GetInventory();
		ammoItem = inventory.GetAllItems().Find(i => i != m_weapon && i.m_shared.m_ammoType == m_weapon.m_shared.m_ammoType);
		if (ammoItem == null) return false;
		inventory.RemoveItem(ammoItem, 1);
		return true;
	}

	/// Stand-in control: one shot, as the attack animation's trigger would fire it.
	public bool StandInShoot() => UseAmmo(out _);
}

// Each resource declares its own RPC: the plug-in patches each type's method, so they can't share a base class's.
public class TreeBase : MonoBehaviour
{
	public float m_health = 100f;
	public void Damage(HitData hit) => RPC_Damage(0L, hit);
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void RPC_Damage(long sender, HitData hit) => m_health -= hit.GetTotalDamage();
}

public class TreeLog : MonoBehaviour
{
	public float m_health = 100f;
	public void Damage(HitData hit) => RPC_Damage(0L, hit);
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void RPC_Damage(long sender, HitData hit) => m_health -= hit.GetTotalDamage();
}

public class Destructible : MonoBehaviour
{
	public float m_health = 100f;
	public void Damage(HitData hit) => RPC_Damage(0L, hit);
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void RPC_Damage(long sender, HitData hit) => m_health -= hit.GetTotalDamage();
}

public class MineRock : MonoBehaviour
{
	public float m_health = 100f;
	public void Damage(HitData hit) => RPC_Hit(0L, hit, 0);
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void RPC_Hit(long sender, HitData hit, int hitAreaIndex) => m_health -= hit.GetTotalDamage();
}

public class MineRock5 : MonoBehaviour
{
	public float m_health = 100f;
	public void Damage(HitData hit) => RPC_Damage(0L, hit, 0);
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void RPC_Damage(long sender, HitData hit, int hitAreaIndex) => m_health -= hit.GetTotalDamage();
}

public class Pickable : MonoBehaviour
{
	public GameObject m_itemPrefab;
	public int m_amount = 1;
	bool m_picked;

	/// Stand-in control: how many items this pickable has dropped.
	public int StandInDropped;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool Interact(Humanoid character, bool repeat, bool alt)
	{
		if (m_picked) return false;
		m_picked = true;
		Drop(m_itemPrefab, 0, m_amount);
		return true;
	}

	private void Drop(GameObject prefab, int offset, int stack) => StandInDropped += stack;
}

public class ZDO
{
	readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
	public void Set(string name, string value) => m_strings[name] = value;
	public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out string v) ? v : defaultValue;
}

public class ZNetView : MonoBehaviour
{
	ZDO m_zdo = new ZDO();

	public bool IsValid() => m_zdo != null;
	/// Every object in the stand-in is created here, so this process owns it.
	public bool IsOwner() => true;
	public ZDO GetZDO() => m_zdo;

	/// Stand-in control: shows another object's ZDO, as a second machine sees a replicated player.
	public void StandInSetZDO(ZDO zdo) => m_zdo = zdo;
}

public class ZNet : MonoBehaviour
{
	public static ZNet instance;
	const long LocalPeer = 1L;

	void Awake()
	{
		instance = this;
		ZRoutedRpc.instance = new ZRoutedRpc(LocalPeer);
	}

	void OnDestroy()
	{
		if (instance != this) return;
		instance = null;
		ZRoutedRpc.instance = null;
	}

	/// The host of a hosted game is its own server.
	public bool IsServer() => true;
}

public class ZRoutedRpc
{
	public static ZRoutedRpc instance;
	readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
	readonly long m_id;

	public ZRoutedRpc(long id) => m_id = id;

	public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
	public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

	/// Server and client are this one peer, so every call reaches its own handler.
	public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
	{
		if (!m_functions.TryGetValue(methodName, out Delegate f)) return;
		var args = new object[parameters.Length + 1];
		args[0] = m_id;
		parameters.CopyTo(args, 1);
		f.DynamicInvoke(args);
	}

	public long GetServerPeerID() => m_id;
}

public class ZoneSystem : MonoBehaviour
{
	public static ZoneSystem instance;
	readonly HashSet<string> m_globalKeys = new HashSet<string>();

	void Awake() => instance = this;
	void OnDestroy() { if (instance == this) instance = null; }

	public void SetGlobalKey(string name) => m_globalKeys.Add(name);
	public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
}

public class Game : MonoBehaviour
{
	public static Game instance;

	void Awake() => instance = this;
	void OnDestroy() { if (instance == this) instance = null; }

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Start()
	{
	}

	/// Stand-in control: a fresh world (network, zones, game and inventory screen), after one frame so
	/// that each object's Start has run.
	public static Game StandInStartScene()
	{
		StandIn.LoadScene();
		new GameObject("_NetScene", typeof(ZNet));
		new GameObject("_ZoneSystem", typeof(ZoneSystem));
		new GameObject("_GameMain", typeof(Game));
		new GameObject("InventoryGui", typeof(RectTransform), typeof(InventoryGui));
		StandIn.RunFrame();
		return instance;
	}

	/// Stand-in control: spawns the local player with its ZNetView, replacing the one before, and calls OnSpawned.
	public Player StandInSpawnPlayer(long playerID)
	{
		if (Player.m_localPlayer != null) Destroy(Player.m_localPlayer.gameObject);
		var player = new GameObject("Player", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
		player.m_playerID = playerID;
		Player.m_localPlayer = player;
		player.OnSpawned();
		return player;
	}
}

public class Localization
{
	static Localization _instance;
	string m_language = "English";

	public static Localization instance => _instance ?? (_instance = new Localization());
	public string GetSelectedLanguage() => m_language;
	public void SetLanguage(string language) => m_language = language;
}

public class MessageHud
{
	public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Container : MonoBehaviour
{
}

public class Localize : MonoBehaviour
{
}
