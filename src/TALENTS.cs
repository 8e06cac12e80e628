/*
 * A plugin that binds server-synced and client settings, builds the talent graph, applies every
 * Harmony patch in the assembly and opens or closes the talent window on a hotkey. A player's
 * selections are one string of comma-separated node ids, each id repeated once per rank. The local
 * player keeps it in custom data and mirrors it onto the player's ZDO so other machines can read
 * it. TalentState turns these strings into rank maps, id sets and per-effect bonus totals, caches
 * each by the raw string, and drops all caches on any setting change. PanZoom drags and zooms the
 * tree around the pointer, and NodeView forwards clicks and hover on one node to the window.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TalentForge
{
    /// <summary>
    /// The BepInEx entry point: binds the settings, builds the tree, applies the patches and opens the
    /// window on its hotkey.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class TalentForgePlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "TalentForge";
        public const string PluginName = "TalentForge";
        public const string PluginVersion = "1.0.0";

        public static ManualLogSource Log;
        /// <summary>
        /// Assigned first in Awake. BindSynced reads its Config, so BindSynced can't run before
        /// Awake has started.
        /// </summary>
        private static TalentForgePlugin _instance;

        public static ConfigEntry<int> PointsPerLevel, PointsPerBoss, PointsPerPrestigeRank;
        public static ConfigEntry<int> CostMinor, CostNotable, CostKeystone, MaxRankNotable, MaxRankKeystone;
        public static ConfigEntry<float> NotableMultiplier, KeystoneMultiplier;
        public static ConfigEntry<string> Language;
        public static ConfigEntry<KeyCode> Hotkey;
        public static ConfigEntry<bool> ShowInventoryButton;
        public static ConfigEntry<float> InventoryButtonOffsetX, InventoryButtonOffsetY;

        /// A server-wide setting: admin only, so the server's value reaches every client.
        public static ConfigEntry<T> BindSynced<T>(string section, string key, T value, T min, T max, string description) where T : IComparable
        {
            return _instance.Config.Bind(section, key, value, new ConfigDescription(description,
                new AcceptableValueRange<T>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private void Awake()
        {
            _instance = this;
            Log = Logger;

            const string points = "1 - Points", tiers = "3 - Tiers", client = "4 - Client";
            PointsPerLevel = BindSynced(points, "Points per level", 2, 0, 100, "Talent points for each skill level.");
            PointsPerBoss = BindSynced(points, "Points per boss", 5, 0, 100, "Talent points for each defeated boss.");
            PointsPerPrestigeRank = BindSynced(points, "Points per prestige rank", 10, 0, 100, "Talent points for each prestige rank.");
            // Runs after _instance is assigned, so any BindSynced call inside it finds this
            // plugin's Config.
            TalentGraph.BindConfig();
            CostMinor = BindSynced(tiers, "Minor cost", 1, 0, 100, "Points one rank of a minor node costs.");
            CostNotable = BindSynced(tiers, "Notable cost", 2, 0, 100, "Points one rank of a notable node costs.");
            CostKeystone = BindSynced(tiers, "Keystone cost", 3, 0, 100, "Points one rank of a keystone node costs.");
            MaxRankNotable = BindSynced(tiers, "Notable max rank", 3, 1, 10, "How many times a notable node can be taken.");
            MaxRankKeystone = BindSynced(tiers, "Keystone max rank", 3, 1, 10, "How many times a keystone node can be taken.");
            NotableMultiplier = BindSynced(tiers, "Notable multiplier", 1.5f, 0f, 100f, "What a notable node's values are multiplied by.");
            KeystoneMultiplier = BindSynced(tiers, "Keystone multiplier", 2f, 0f, 100f, "What a keystone node's values are multiplied by.");

            Language = Config.Bind(client, "Language", "auto", "\"auto\" follows the game's language; or a code such as \"pt\".");
            Hotkey = Config.Bind(client, "Hotkey", KeyCode.K, "Opens and closes the talent tree.");
            ShowInventoryButton = Config.Bind(client, "Show inventory button", true, "Adds a Talents button beside Skills in the inventory.");
            InventoryButtonOffsetX = Config.Bind(client, "Inventory button offset X", 0f, "Moves the Talents button right.");
            InventoryButtonOffsetY = Config.Bind(client, "Inventory button offset Y", 0f, "Moves the Talents button up.");

            // Runs only after every setting is bound; the node count logged below reads the built
            // graph.
            TalentGraph.Build();
            new HarmonyLib.Harmony(PluginGUID).PatchAll(typeof(TalentForgePlugin).Assembly);
            // Bonus totals are cached from these settings, so any change drops them.
            Config.SettingChanged += (sender, args) => TalentState.ClearCache();
            Log.LogInfo($"{PluginName} {PluginVersion}: {TalentGraph.All.Count} nodes.");
        }

        private void Update()
        {
            // The window toggles only while a local player exists, but Tick runs every frame
            // regardless.
            if (Input.GetKeyDown(Hotkey.Value) && Player.m_localPlayer != null) TalentWindow.Toggle();
            TalentWindow.Tick();
        }
    }

    /// <summary>
    /// A selected node is stored on the player as its id, repeated once per rank.
    /// </summary>
    public static class TalentState
    {
        // "TalentForge.Nodes" holds a comma-separated list of node ids.
        public const string CustomKey = "TalentForge.Nodes";
        /// <summary>
        /// Mirror writes the selection string under this key, and GetRaw reads it for players other
        /// than the local one.
        /// </summary>
        public const string ZdoKey = "TalentForge_Nodes";

        /// <summary>
        /// The three caches are keyed by the raw selection string. When a cache holds more than 64
        /// entries, it is wiped whole before the next insert. Callers get the cached objects
        /// themselves, so they must not change them.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> SetCache =
            new Dictionary<string, HashSet<string>>();
        private static readonly Dictionary<string, Dictionary<string, int>> RankCache =
            new Dictionary<string, Dictionary<string, int>>();
        private static readonly Dictionary<string, float[]> TotalsCache =
            new Dictionary<string, float[]>();

        public static void ClearCache()
        {
            SetCache.Clear();
            RankCache.Clear();
            TotalsCache.Clear();
        }

        /// <summary>
        /// Counts how often each id appears, skipping empty entries, the origin and ids missing
        /// from the graph, and caps each count at the node's MaxRank. For example, "a,a,a,b" with
        /// a.MaxRank 2 gives {a:2, b:1}. Null and empty both give an empty map.
        /// </summary>
        public static Dictionary<string, int> ParseRanks(string raw)
        {
            raw = raw ?? string.Empty;
            if (RankCache.TryGetValue(raw, out Dictionary<string, int> ranks)) return ranks;

            ranks = new Dictionary<string, int>();
            foreach (string entry in raw.Split(','))
            {
                // The origin is never ranked, so it can't be counted as spent or stored back.
                if (entry.Length == 0 || entry == TalentGraph.OriginId) continue;
                if (!TalentGraph.Nodes.TryGetValue(entry, out TalentNode node)) continue;
                ranks.TryGetValue(entry, out var current);
                if (current < node.MaxRank) ranks[entry] = current + 1;
            }
            if (RankCache.Count > 64) RankCache.Clear();
            RankCache[raw] = ranks;
            return ranks;
        }

        /// Drops any node that isn't connected back to the origin.
        public static string Sanitize(string raw)
        {
            var ranks = ParseRanks(raw);
            var reached = new HashSet<string>();
            var queue = new Queue<string>();
            queue.Enqueue(TalentGraph.OriginId);
            while (queue.Count > 0)
            {
                // Only the origin and ids already in ranks are ever queued, and ParseRanks keeps
                // only ids found in Nodes, so this lookup finds each one.
                var node = TalentGraph.Nodes[queue.Dequeue()];
                foreach (var neighbor in node.Links)
                    if (ranks.ContainsKey(neighbor) && reached.Add(neighbor)) queue.Enqueue(neighbor);
            }
            var kept = new Dictionary<string, int>();
            foreach (var id in reached) kept[id] = ranks[id];
            return Serialize(kept);
        }

        /// <summary>
        /// Compares parsed rank maps, so order, repeats beyond MaxRank and unknown ids don't
        /// matter. For example, "a,b,a" matches "a,a,b".
        /// </summary>
        public static bool SameAllocation(string a, string b)
        {
            var x = ParseRanks(a);
            var y = ParseRanks(b);
            if (x.Count != y.Count) return false;
            foreach (var pair in x)
                if (!y.TryGetValue(pair.Key, out int rank) || rank != pair.Value) return false;
            return true;
        }

        /// <summary>
        /// Returns the ids with at least one rank, filtered exactly as ParseRanks filters them.
        /// </summary>
        public static HashSet<string> ParseSet(string raw)
        {
            raw = raw ?? string.Empty;
            if (SetCache.TryGetValue(raw, out HashSet<string> set)) return set;
            set = new HashSet<string>(ParseRanks(raw).Keys);
            if (SetCache.Count > 64) SetCache.Clear();
            SetCache[raw] = set;
            return set;
        }

        /// <summary>
        /// The inverse of ParseRanks: each id is written once per rank, so {a:2, b:1} gives
        /// "a,a,b". A rank of zero or less writes nothing.
        /// </summary>
        public static string Serialize(Dictionary<string, int> ranks)
        {
            var sb = new StringBuilder();
            foreach (var pair in ranks)
                for (int i = 0; i < pair.Value; i++)
                {
                    if (sb.Length > 0) sb.Append(',');
                    sb.Append(pair.Key);
                }
            return sb.ToString();
        }

        /// <summary>
        /// The local player's custom data is read directly. Other players are read from the ZDO
        /// string that Mirror writes. Non-players and players without a valid view read as empty.
        /// </summary>
        private static string GetRaw(Character character)
        {
            var player = character as Player;
            if (player == null) return string.Empty;
            if (player == Player.m_localPlayer)
                return player.m_customData.TryGetValue(CustomKey, out string local) ? local : string.Empty;
            var view = player.GetComponent<ZNetView>();
            return view != null && view.IsValid() ? view.GetZDO().GetString(ZdoKey, string.Empty) : string.Empty;
        }

        public static HashSet<string> Get(Character character)
        {
            return ParseSet(GetRaw(character));
        }

        public static Dictionary<string, int> GetRanks(Character character)
        {
            return ParseRanks(GetRaw(character));
        }

        /// <summary>
        /// An empty selection removes the key instead of storing an empty string. The string is
        /// then copied to the ZDO and handed to ServerSync. The caches need no clearing here,
        /// because a new string gets its own cache entries.
        /// </summary>
        public static void Save(Player player, Dictionary<string, int> ranks)
        {
            string serialized = Serialize(ranks);
            if (serialized.Length == 0) player.m_customData.Remove(CustomKey);
            else player.m_customData[CustomKey] = serialized;

            Mirror(player);
            ServerSync.OnLocalSave(serialized);
        }

        /// Copies the local selections onto the player's ZDO so other machines can read them.
        public static void Mirror(Player player)
        {
            var view = player.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            player.m_customData.TryGetValue(CustomKey, out string serialized);
            view.GetZDO().Set(ZdoKey, serialized ?? string.Empty);
        }

        /// <summary>
        /// Sums cost times rank over the ranked nodes, skipping ids not in the graph. For example,
        /// a node costing 2 at rank 3 adds 6.
        /// </summary>
        public static int SpentPoints(Dictionary<string, int> ranks)
        {
            int spent = 0;
            foreach (var pair in ranks)
                if (TalentGraph.Nodes.TryGetValue(pair.Key, out TalentNode node)) spent += node.Cost * pair.Value;
            return spent;
        }

        /// <summary>
        /// On a cache miss, fills one total per effect for the whole string. Each ranked node adds
        /// Factor × the effect's base setting × TierMultiplier × rank. For example, factor 1, base
        /// 5, multiplier 1.5 and rank 2 add 15. Later calls with the same string only index the
        /// array. Settings feed these totals, which is why a setting change clears the cache.
        /// </summary>
        public static float GetBonus(Character character, TalentEffect effect)
        {
            string raw = GetRaw(character);
            int count = Enum.GetValues(typeof(TalentEffect)).Length;
            if (raw.Length == 0) return 0f;
            if (!TotalsCache.TryGetValue(raw, out float[] totals))
            {
                totals = new float[count];
                foreach (var pair in ParseRanks(raw))
                {
                    TalentNode node = TalentGraph.Nodes[pair.Key];
                    foreach (var entry in node.Effects)
                        totals[(int)entry.Effect] += entry.Factor
                            * TalentGraph.BaseValue[entry.Effect].Value * node.TierMultiplier * pair.Value;
                }
                if (TotalsCache.Count > 64) TotalsCache.Clear();
                TotalsCache[raw] = totals;
            }
            return totals[(int)effect];
        }

        /// <summary>
        /// Returns the rank of the first node met that carries this perk. If several nodes share a
        /// perk, only one of their ranks is returned.
        /// </summary>
        public static int PerkRank(Character character, TalentPerk perk)
        {
            string raw = GetRaw(character);
            if (perk == TalentPerk.None || raw.Length == 0) return 0;
            var ranks = ParseRanks(raw);
            foreach (var pair in ranks)
                if (TalentGraph.Nodes[pair.Key].Perk == perk) return pair.Value;
            return 0;
        }

        /// <summary>
        /// The earliest Time.time at which the next budget check may run, shared by all calls.
        /// </summary>
        private static float _nextCheck;

        /// If the budget no longer covers what's spent, everything is refunded.
        public static void ValidateBudget(Player player)
        {
            // Only the local player's own talents are checked, at most every five seconds.
            if (player != Player.m_localPlayer || Time.time < _nextCheck) return;
            _nextCheck = Time.time + 5f;
            if (Get(player).Count == 0) return;

            TalentBudget.Breakdown budget = TalentBudget.Get(player);
            if (budget.Spent > budget.Total)
            {
                Save(player, new Dictionary<string, int>());
                TalentWindow.Refresh(null);
                player.Message(MessageHud.MessageType.Center,
                    Loc.T("TalentForge: talents were reset (points dropped below what was spent)"));
            }
        }
    }

    /// <summary>
    /// Moves and scales Content inside its parent for the tree view. Labels are shown only when the
    /// scale is at least LabelScale.
    /// </summary>
    public class PanZoom : MonoBehaviour, IDragHandler, IScrollHandler
    {
        public const float LabelScale = 0.45f;
        public RectTransform Content;
        public GameObject Labels;
        public float MinScale = 0.10f;
        public float MaxScale = 1.60f;
        /// One wheel notch zooms by this factor (wheel + or -).
        public float StepFactor = 1.25f;

        /// <summary>
        /// The pointer delta is in screen pixels. Dividing it by the canvas scale factor turns it
        /// into anchored units, so the content follows the cursor. Without a canvas, or at a zero
        /// factor, it divides by 1.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            var canvas = GetComponentInParent<Canvas>();
            float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            Content.anchoredPosition += eventData.delta / scale;
        }

        /// <summary>
        /// Only the sign of the wheel matters: one event is one step of StepFactor or its inverse,
        /// and near-zero deltas are ignored.
        /// </summary>
        public void OnScroll(PointerEventData eventData)
        {
            float dir = eventData.scrollDelta.y;
            if (Mathf.Abs(dir) < 0.001f) return;
            ZoomAt(eventData.position, dir > 0f ? StepFactor : 1f / StepFactor);
        }

        /// <summary>
        /// Converts the screen point into the parent's local space. An overlay canvas needs a null
        /// camera. If the conversion fails, the zoom centres on the parent's origin.
        /// </summary>
        public void ZoomAt(Vector2 screenPosition, float factor)
        {
            var parent = (RectTransform)Content.parent;
            var canvas = GetComponentInParent<Canvas>();
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screenPosition, cam, out Vector2 pivot))
                pivot = Vector2.zero;
            ApplyZoom(pivot, factor);
        }

        public void ZoomCenter(float factor)
        {
            ApplyZoom(Vector2.zero, factor);
        }

        /// <summary>
        /// Keeps the content point under the pivot in place. For example, at scale 1, position
        /// (0,0) and pivot (100,0), factor 1.25 gives contentPoint (100,0), scale 1.25 and position
        /// (-25,0), so that point stays at 100. Only the x scale is read, so the scale must stay
        /// uniform. At a clamp limit the scale is unchanged, and so is the position.
        /// </summary>
        private void ApplyZoom(Vector2 pivotInParent, float factor)
        {
            float current = Content.localScale.x;
            float next = Mathf.Clamp(current * factor, MinScale, MaxScale);

            Vector2 contentPoint = (pivotInParent - Content.anchoredPosition) / current;
            Content.localScale = new Vector3(next, next, 1f);
            Content.anchoredPosition = pivotInParent - contentPoint * next;
            UpdateLabels();
        }

        public void UpdateLabels()
        {
            if (Labels != null)
                Labels.SetActive(Content.localScale.x >= LabelScale);
        }
    }

    /// <summary>
    /// Carries one node's Id. A left click calls OnNodeClick with false and a right click with
    /// true; other buttons are ignored. Hover shows the node's info, and leaving passes null to
    /// clear it.
    /// </summary>
    public class NodeView : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public string Id;
        public Image Fill;
        public Image Icon;
        public Text RankText;
        public Image Ring;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) TalentWindow.OnNodeClick(Id, false);
            else if (eventData.button == PointerEventData.InputButton.Right) TalentWindow.OnNodeClick(Id, true);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            TalentWindow.ShowInfo(Id);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            TalentWindow.ShowInfo(null);
        }
    }
}
