/*
 * Builds and runs the talent tree window for the local player, entirely in code on Jotunn's
 * GUIManager. Open, or a language change seen by Tick, calls Build. Build lays out a wood panel
 * holding a masked viewport, a large scaled content rect with edges, node buttons and a label
 * layer, then the controls, the totals popup and the builds panel. Every handle is kept in static
 * fields that all methods share. Node clicks, respec, slot loads and imports go to TalentActions
 * or TalentState, and when they succeed they end in Refresh, which recolours nodes and edges from
 * the saved ranks, reapplies the search dimming and redraws totals and slots. Refresh and ShowInfo
 * do nothing until Build has filled those fields.
 */
using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace TalentForge
{
    ///
    /// The talent tree window: a wood panel with a zoomable, draggable canvas inside, round node buttons on it
    /// joined by edges, a totals popup and a builds panel, all built by code. A node is allocated with a left
    /// click and refunded with a right click.
    ///
    public static class TalentWindow
    {
        /// <summary>
        /// The content rect is 3400 units square, so at this scale it draws 544 units across inside
        /// a 980 by 470 viewport; ResetView returns to this scale.
        /// </summary>
        const float DefaultScale = 0.16f;
        const float DefaultOffsetY = 0f;
        /// <summary>
        /// The slot index is appended to this key, so slot 0 is stored under "TalentForge.Slot0" in
        /// the player's custom data as "name|serialized ranks".
        /// </summary>
        const string SlotKey = "TalentForge.Slot";
        const int SlotCount = 5;
        static GameObject _panel;
        /// <summary>
        /// All text is baked in at build time, so Open and Tick compare this with Loc.Language to
        /// decide whether the panel must be rebuilt.
        /// </summary>
        static string _builtLanguage;
        /// <summary>
        /// Unscaled time before which Tick skips the language comparison.
        /// </summary>
        static float _nextLanguageCheck;
        static RectTransform _content;
        static PanZoom _pan;
        static Text _pointsText;
        static Text _infoText;
        /// <summary>
        /// Outcome text of the last action, shown in the info line whenever no node is hovered.
        /// </summary>
        static string _lastMessage = string.Empty;
        static Sprite _circle;
        /// <summary>
        /// Child of the content that holds the node names; it is handed to PanZoom as its Labels
        /// object.
        /// </summary>
        static RectTransform _labels;
        static RectTransform _totalsRect;
        static Text _totalsText;
        static GameObject _buildsPanel;
        static InputField _nameInput;
        static InputField _codeInput;
        static Text _buildsStatus;
        /// <summary>
        /// Keyed by node id and cleared and refilled on every Build, so views from a destroyed
        /// panel never linger; Refresh skips nodes that have no view.
        /// </summary>
        static readonly Dictionary<string, NodeView> Views = new Dictionary<string, NodeView>();
        /// <summary>
        /// Keeps both end ids so Refresh can light the bar when each end is owned or is the origin.
        /// </summary>
        sealed class EdgeView { public string A, B; public Image Image; }
        static readonly List<EdgeView> Edges = new List<EdgeView>();
        /// <summary>
        /// Trimmed, lower-cased search text; empty means no filtering.
        /// </summary>
        static string _filter = string.Empty;
        static readonly Text[] SlotLabels = new Text[SlotCount];

        /// <summary>
        /// Close only hides the panel, so this is false both before the first build and after
        /// closing.
        /// </summary>
        public static bool IsOpen { get { return _panel != null && _panel.activeSelf; } }

        public static void Toggle() { if (IsOpen) Close(); else Open(); }

        /// <summary>
        /// Reloads localization first, then drops a panel built in another language so Build
        /// recreates it with current text. If Build fails because the GUI is not ready, nothing is
        /// shown and game input stays unblocked. A null message keeps whatever the last action
        /// reported.
        /// </summary>
        public static void Open()
        {
            if (Player.m_localPlayer == null) return;
            Loc.Reload();
            if (_panel != null && _builtLanguage != Loc.Language)
            {
                Object.Destroy(_panel);
                _panel = null;
            }
            if (_panel == null && !Build()) return;
            _panel.SetActive(true);
            GUIManager.BlockInput(true);
            Refresh(null);
        }

        /// <summary>
        /// Hides instead of destroying, so reopening in the same language reuses every view. The
        /// builds panel is a child of the main panel and is hidden here so it starts closed on the
        /// next open.
        /// </summary>
        public static void Close()
        {
            if (_panel != null) _panel.SetActive(false);
            HideBuilds();
            GUIManager.BlockInput(false);
        }

        ///
        /// Closes on Escape or when the player is gone, and rebuilds the window when the player
        /// switches the game language while it is open.
        ///
        public static void Tick()
        {
            if (!IsOpen) return;
            if (Player.m_localPlayer == null || Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            // The language check is throttled to once per second of unscaled time, so it still
            // runs while the game's time scale is zero.
            if (Time.unscaledTime > _nextLanguageCheck)
            {
                _nextLanguageCheck = Time.unscaledTime + 1f;
                if (Loc.Language != _builtLanguage)
                {
                    Loc.Reload();
                    // A failed Build leaves _panel null, which makes IsOpen false and means Close
                    // will never run, so input blocking has to be released right here.
                    Object.Destroy(_panel);
                    _panel = null;
                    if (Build()) { _panel.SetActive(true); Refresh(null); }
                    else GUIManager.BlockInput(false);
                }
            }
        }

        /// 64px antialiased white disk, cached, for the nodes and their ring.
        static Sprite GetCircle()
        {
            if (_circle != null) return _circle;
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            var centre = new Vector2(32f, 32f);
            var radius = 31f;
            for (var y = 0; y < 64; y++)
            {
                for (var x = 0; x < 64; x++)
                {
                    var dist = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), centre);
                    // Alpha fades over one pixel at the rim: a pixel centre 30.5 from the centre
                    // gets 1, one at 31 gets 0.5, and one at 31.5 or farther gets 0.
                    var alpha = Mathf.Clamp01(radius - dist + 0.5f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            tex.Apply();
            // Created once and reused by every ring and fill image; the pivot is centred so scaled
            // images stay centred on the node.
            _circle = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
            return _circle;
        }

        /// <summary>
        /// Diameter in content units; the origin is always 70 whatever its tier, and BuildNodes
        /// adds 8 for the dark ring.
        /// </summary>
        static float NodeSize(TalentNode n)
        {
            if (n.IsOrigin) return 70f;
            switch (n.Tier)
            {
                case NodeTier.Keystone: return 84f;
                case NodeTier.Notable: return 62f;
                default: return 42f;
            }
        }

        /// Centered label of any size, anchored at the center of its parent.
        static Text AddText(Transform parent, string text, float x, float y, int size, Color color, float width, float height)
        {
            var gui = GUIManager.Instance;
            var half = new Vector2(0.5f, 0.5f);
            var go = gui.CreateText(text, parent, half, half, new Vector2(x, y), gui.AveriaSerifBold, size, color, true, Color.black, width, height, false);
            var t = go.GetComponent<Text>();
            t.alignment = TextAnchor.MiddleCenter;
            return t;
        }

        static RectTransform NewRect(string name, Transform parent, Vector2 size, Vector2 pos)
        {
            // Anchors and pivot sit at the parent's centre, so pos is an offset from that centre
            // and tree positions map straight onto the content.
            var go = new GameObject(name, typeof(RectTransform));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            return rt;
        }

        static bool Build()
        {
            var gui = GUIManager.Instance;
            // Bails out before touching any field, so a too-early call leaves the previous state
            // alone and the caller can try again.
            if (gui == null || GUIManager.CustomGUIFront == null)
            {
                TalentForgePlugin.Log.LogWarning("TalentForge: the GUI is not available yet, try again in a moment.");
                return false;
            }
            _builtLanguage = Loc.Language;
            Views.Clear();
            Edges.Clear();
            var half = new Vector2(0.5f, 0.5f);
            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, half, half, Vector2.zero, 1060f, 720f, true);
            // Built inactive; Open and Tick switch it on only after the whole build has succeeded.
            _panel.SetActive(false);
            var t = _panel.transform;
            AddText(t, Loc.T("Talent Tree"), 0f, 325f, 32, gui.ValheimOrange, 360f, 40f);
            _pointsText = AddText(t, string.Empty, 0f, 288f, 20, Color.white, 800f, 30f);

            // The viewport is raised 22 units; RectMask2D clips the zoomed content to its 980 by
            // 470 rect, and the Image gives a translucent backdrop.
            var viewport = NewRect("TFViewport", t, new Vector2(980f, 470f), new Vector2(0f, 22f));
            var mask = viewport.gameObject.AddComponent<Image>();
            mask.color = new Color(0f, 0f, 0f, 0.4f);
            viewport.gameObject.AddComponent<RectMask2D>();
            _content = NewRect("TFContent", viewport, new Vector2(3400f, 3400f), Vector2.zero);
            _content.localScale = new Vector3(DefaultScale, DefaultScale, 1f);
            _content.anchoredPosition = new Vector2(0f, DefaultOffsetY);
            _pan = viewport.gameObject.AddComponent<PanZoom>();
            _pan.Content = _content;

            // Edges are added to the content before the label layer and nodes, so later siblings
            // draw over them and the bars appear under the circles.
            BuildEdges();
            BuildNodes();
            // _labels only exists once BuildNodes has run, so this must come after it.
            _pan.Labels = _labels.gameObject;
            _pan.UpdateLabels();

            _infoText = AddText(t, string.Empty, 0f, -262f, 16, Color.white, 980f, 70f);
            BuildControls(t, gui, half);
            return true;
        }

        /// Each unique pair once, anchored at the midpoint and rotated to the segment.
        static void BuildEdges()
        {
            // The key orders the two ids ordinally: a link listed as a-to-b and again as b-to-a
            // both give "a|b", so a pair draws one bar.
            var seen = new HashSet<string>();
            foreach (var n in TalentGraph.All)
            {
                foreach (var link in n.Links)
                {
                    var key = string.CompareOrdinal(n.Id, link) < 0 ? n.Id + "|" + link : link + "|" + n.Id;
                    if (!seen.Add(key)) continue;
                    var other = TalentGraph.Nodes[link];
                    var delta = other.Pos - n.Pos;
                    // The bar is as long as the segment, 7 units thick and centred on the
                    // midpoint: from (0,0) to (100,100) it is about 141.4 long, centred at (50,50)
                    // and rotated 45 degrees.
                    var rt = NewRect("edge", _content, new Vector2(delta.magnitude, 7f), (n.Pos + other.Pos) / 2f);
                    rt.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
                    var im = rt.gameObject.AddComponent<Image>();
                    // Bars take no pointer events, so they never block clicks on nodes they pass
                    // under.
                    im.raycastTarget = false;
                    Edges.Add(new EdgeView { A = n.Id, B = other.Id, Image = im });
                }
            }
        }

        /// Node names live in their own _labels layer; arm headers and the start caption sit on the content.
        static void BuildNodes()
        {
            // Created before any node, so every node circle draws over the name layer.
            _labels = NewRect("TFLabels", _content, new Vector2(3400f, 3400f), Vector2.zero);
            foreach (var n in TalentGraph.All)
            {
                var size = NodeSize(n);
                // The ring image is the only raycast target in the node, so pointer events land on
                // this object, which carries the NodeView.
                var go = NewRect("node_" + n.Id, _content, new Vector2(size + 8f, size + 8f), n.Pos);
                var ring = go.gameObject.AddComponent<Image>();
                ring.sprite = GetCircle();
                ring.color = new Color(0f, 0f, 0f, 0.85f);
                var fillRect = NewRect("fill", go, new Vector2(size, size), Vector2.zero);
                var fill = fillRect.gameObject.AddComponent<Image>();
                fill.sprite = GetCircle();
                fill.raycastTarget = false;
                var view = go.gameObject.AddComponent<NodeView>();
                view.Id = n.Id;
                view.Fill = fill;
                view.Ring = ring;
                if (n.Effects.Count > 0)
                {
                    // The icon is 68 percent of the fill and shows only the first effect's sprite.
                    var iconRect = NewRect("icon", go, new Vector2(size * 0.68f, size * 0.68f), Vector2.zero);
                    var icon = iconRect.gameObject.AddComponent<Image>();
                    icon.sprite = IconFactory.Get(n.Effects[0].Effect);
                    icon.raycastTarget = false;
                    icon.preserveAspect = true;
                    view.Icon = icon;
                }
                if (n.MaxRank > 1)
                {
                    // Sits on the lower rim: y is -21 for a 42-unit node.
                    var rankText = AddText(go, string.Empty, 0f, -size * 0.5f, 22, Color.white, 80f, 30f);
                    rankText.raycastTarget = false;
                    view.RankText = rankText;
                }
                Views[n.Id] = view;
                // Only notables and keystones get a name; for an 84-unit keystone the label sits
                // 64 units below its centre.
                if (n.Tier != NodeTier.Passive && !n.IsOrigin)
                {
                    var label = AddText(_labels, Loc.T(n.Name), n.Pos.x, n.Pos.y - size / 2f - 22f, 26, new Color(1f, 0.95f, 0.8f), 260f, 34f);
                    label.raycastTarget = false;
                }
            }
            foreach (var arm in TalentGraph.ArmLabels)
            {
                var text = AddText(_content, Loc.T(arm.Key).ToUpperInvariant(), arm.Value.x, arm.Value.y, 64, TalentGraph.GroupColor(arm.Key), 560f, 80f);
                text.raycastTarget = false;
            }
            // Fixed 58 units below the content centre.
            var start = AddText(_content, Loc.T("Start"), 0f, -58f, 26, new Color(1f, 0.95f, 0.8f), 200f, 34f);
            start.raycastTarget = false;
        }

        /// Back to the home position and base scale.
        public static void ResetView()
        {
            if (_content == null) return;
            _content.anchoredPosition = new Vector2(0f, DefaultOffsetY);
            _content.localScale = new Vector3(DefaultScale, DefaultScale, 1f);
            // Lets PanZoom re-evaluate the label layer for the new scale.
            if (_pan != null) _pan.UpdateLabels();
        }

        public static void OnNodeClick(string id, bool refund)
        {
            var player = Player.m_localPlayer;
            // Unknown ids and a missing player are ignored. Otherwise TalentActions' message
            // becomes the last message through Refresh, even when the action failed.
            if (player == null || !TalentGraph.Nodes.TryGetValue(id, out var node)) return;
            string message;
            if (refund) TalentActions.TryRefund(player, node, out message);
            else TalentActions.TryAllocate(player, node, out message);
            Refresh(message);
        }

        /// <summary>
        /// Refunds everything at once, with no confirmation step.
        /// </summary>
        static void OnRespec()
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            TalentActions.Respec(player);
            Refresh(Loc.T("All nodes were refunded."));
        }

        /// Shows the hovered node's details in the info text at the bottom, or the last message when nothing is hovered.
        public static void ShowInfo(string id)
        {
            if (_infoText == null) return;
            // A null id means the pointer has left every node, so the line falls back to the last
            // message and the totals drop the preview.
            if (id == null || !TalentGraph.Nodes.TryGetValue(id, out var n))
            {
                _infoText.text = _lastMessage;
                UpdateTotals(null);
                return;
            }
            var player = Player.m_localPlayer;
            // Without a player, owned is empty and have stays 0, so a non-origin node reads as
            // available or locked.
            var owned = player != null ? TalentState.Get(player) : new HashSet<string>();
            var ranks = player != null ? TalentState.GetRanks(player) : null;
            int have = 0;
            if (player != null) ranks.TryGetValue(n.Id, out have);
            // Order matters: with MaxRank 3, have 1 gives "Rank 1/3 …" and have 3 gives "Max rank
            // 3/3 (right click to refund)"; with MaxRank 1, have 1 gives "Taken (right click to
            // refund)".
            var state = n.IsOrigin ? Loc.T("Start of the tree")
                : have > 0 && have < n.MaxRank ? Loc.F("Rank {0}/{1} - click to add a rank, right click to remove one", have, n.MaxRank)
                : have > 0 ? (n.MaxRank > 1 ? Loc.F("Max rank {0}/{1}", have, n.MaxRank) : Loc.T("Taken")) + Loc.T(" (right click to refund)")
                : TalentGraph.IsAvailable(n, owned) ? Loc.T("Available - click to take")
                : Loc.T("Locked - take a connected node first");
            var sb = new StringBuilder();
            sb.Append(Loc.T(n.Name));
            if (!n.IsOrigin)
            {
                // Produces a header such as "Name  [Notable, 2 points per rank, up to rank 3]",
                // with cost being per rank.
                sb.Append("  [").Append(Loc.T(n.Tier.ToString())).Append(", ").Append(n.Cost).Append(' ')
                  .Append(Loc.T(n.Cost == 1 ? "point" : "points"));
                if (n.MaxRank > 1) sb.Append(' ').Append(Loc.F("per rank, up to rank {0}", n.MaxRank));
                sb.Append(']');
            }
            sb.Append('\n').Append(n.Describe()).Append('\n').Append(state);
            _infoText.text = sb.ToString();
            UpdateTotals(id);
        }

        /// <summary>Repaints every node and edge from the saved tree and updates the running totals.</summary>
        public static void Refresh(string message)
        {
            // The message is stored before the early return, so it still shows once the panel
            // exists.
            if (message != null) _lastMessage = message;
            var player = Player.m_localPlayer;
            if (_panel == null || player == null) return;
            var budget = TalentBudget.Get(player);
            _pointsText.text = Loc.F("Points: {0} available  /  {1} total  ({2} spent)", budget.Available, budget.Total, budget.Spent);
            var owned = TalentState.Get(player);
            var ranks = TalentState.GetRanks(player);
            foreach (var n in TalentGraph.All)
            {
                if (!Views.TryGetValue(n.Id, out var view)) continue;
                var color = TalentGraph.GroupColor(n.Group);
                bool isOwned = owned.Contains(n.Id);
                // Rank count first, then the fill: gold start, group color when taken, lit tint when
                // available, dark grey while locked.
                if (view.RankText != null)
                {
                    // A missing rank counts as 0, so the text reads "0/3" until a rank is taken.
                    ranks.TryGetValue(n.Id, out int have);
                    view.RankText.text = have + "/" + n.MaxRank;
                    view.RankText.color = have >= n.MaxRank ? new Color(1f, 0.85f, 0.4f) : Color.white;
                }
                bool avail = TalentGraph.IsAvailable(n, owned);
                if (view.Icon != null)
                {
                    view.Icon.color = isOwned ? Color.white : avail ? new Color(1f, 1f, 1f, 0.9f) : new Color(0.65f, 0.65f, 0.68f, 0.7f);
                }
                if (n.IsOrigin) view.Fill.color = new Color(1f, 0.85f, 0.4f);
                else if (isOwned) view.Fill.color = color;
                else if (avail)
                {
                    // Available nodes the player can afford are brighter: a group colour of (0.8,
                    // 0.2, 0.2) becomes (0.6, 0.24, 0.24) when affordable and (0.4, 0.19, 0.19)
                    // when not.
                    float lit = budget.Available >= n.Cost ? 0.6f : 0.35f;
                    view.Fill.color = new Color(color.r * lit + 0.12f, color.g * lit + 0.12f, color.b * lit + 0.12f);
                }
                else view.Fill.color = new Color(0.22f, 0.22f, 0.24f);
                // Runs after the fill and icon colours are set, so search dimming only lowers the
                // alpha of the final colour.
                ApplyDim(view, n);
            }
            foreach (var e in Edges)
            {
                // An edge is lit only when both ends are owned or are the origin, so it traces the
                // taken path back to the start.
                bool hot = (e.A == TalentGraph.OriginId || owned.Contains(e.A)) && (e.B == TalentGraph.OriginId || owned.Contains(e.B));
                e.Image.color = hot ? new Color(1f, 0.72f, 0.25f, 1f) : new Color(0.3f, 0.3f, 0.32f, 0.9f);
            }
            _infoText.text = _lastMessage;
            UpdateTotals(null);
            // Keeps the slot summaries current, since they are read from the same player's custom
            // data.
            RefreshBuilds();
        }

        static Button AddButton(Transform parent, GUIManager gui, string text, float x, float y, float w, float h, UnityEngine.Events.UnityAction action)
        {
            var half = new Vector2(0.5f, 0.5f);
            var button = gui.CreateButton(text, parent, half, half, new Vector2(x, y), w, h).GetComponent<Button>();
            button.onClick.AddListener(action);
            return button;
        }

        static InputField AddInput(Transform parent, GUIManager gui, string placeholder, float x, float y, float w, float h)
        {
            var half = new Vector2(0.5f, 0.5f);
            return gui.CreateInputField(parent, half, half, new Vector2(x, y), InputField.ContentType.Standard, placeholder, 16, w, h).GetComponent<InputField>();
        }

        /// The window's own search box and buttons, outside the scaled content viewport.
        static void BuildControls(Transform root, GUIManager gui, Vector2 center)
        {
            // A rebuilt panel has an empty search box, so the filter is reset to match it; every
            // keystroke re-runs Refresh to redo the dimming.
            _filter = string.Empty;
            var search = AddInput(root, gui, Loc.T("Search..."), -385f, 325f, 250f, 32f);
            if (search != null) search.onValueChanged.AddListener(text =>
            {
                _filter = text.Trim().ToLowerInvariant();
                Refresh(null);
            });
            AddButton(root, gui, Loc.T("Totals"), 440f, 325f, 100f, 34f, ToggleTotals);

            AddButton(root, gui, Loc.T("Respec"), -430f, -322f, 120f, 36f, OnRespec);
            AddButton(root, gui, Loc.T("Builds"), -300f, -322f, 120f, 36f, ToggleBuilds);
            AddButton(root, gui, Loc.T("Center view"), -30f, -322f, 140f, 36f, ResetView);
            // Zoom out divides by PanZoom's step factor and zoom in multiplies by it, so one press
            // of each gets back to the same scale.
            AddButton(root, gui, "-", 70f, -322f, 56f, 36f, () => { if (_pan != null) _pan.ZoomCenter(1f / _pan.StepFactor); });
            AddButton(root, gui, "+", 135f, -322f, 56f, 36f, () => { if (_pan != null) _pan.ZoomCenter(_pan.StepFactor); });
            AddButton(root, gui, Loc.T("Close"), 440f, -322f, 120f, 36f, Close);
            // BuildTotals reads _content.parent, so it needs the viewport that Build already
            // created.
            BuildTotals();
            BuildBuilds(root, gui, center);
        }

        // ---- Search: dim everything that does not match ----
        static bool FilterActive { get { return _filter.Length > 0; } }

        /// <summary>
        /// The origin always matches so it is never dimmed. A node matches on its source or
        /// translated name, any effect name in source or translated form, or its perk text.
        /// </summary>
        static bool Matches(TalentNode n)
        {
            if (n.IsOrigin) return true;
            if (_filter.Length == 0) return true;
            if (n.Name.ToLowerInvariant().Contains(_filter) || Loc.T(n.Name).ToLowerInvariant().Contains(_filter)) return true;
            foreach (var e in n.Effects)
            {
                var text = TalentGraph.EffectName(e.Effect);
                if (text.Contains(_filter) || Loc.T(text).ToLowerInvariant().Contains(_filter)) return true;
            }
            return n.Perk != TalentPerk.None && Loc.T(Perks.Text(n.Perk)).ToLowerInvariant().Contains(_filter);
        }

        static void ApplyDim(NodeView view, TalentNode n)
        {
            bool filtering = FilterActive;
            bool match = !filtering || Matches(n);
            // Unmatched rings fade to 0.2 alpha, while matches during a search get a yellow
            // highlight ring; with no search, rings keep their normal dark colour.
            if (view.Ring != null) view.Ring.color = !match ? new Color(0f, 0f, 0f, 0.2f)
                : filtering && !n.IsOrigin ? new Color(1f, 0.95f, 0.4f, 1f) : new Color(0f, 0f, 0f, 0.85f);
            if (!match)
            {
                var c = view.Fill.color; c.a = 0.2f; view.Fill.color = c;
                if (view.Icon != null) { var ic = view.Icon.color; ic.a = 0.2f; view.Icon.color = ic; }
            }
        }

        static void CenterOn(Vector2 position, float scale)
        {
            if (_content == null) return;
            _content.localScale = new Vector3(scale, scale, 1f);
            // Moves a content point to the viewport centre: (500, 0) at scale 0.5 puts the content
            // at (-250, 0).
            _content.anchoredPosition = -position * scale;
            if (_pan != null) _pan.UpdateLabels();
        }

        // ---- Totals popup: what this tree is worth, live; the hovered node adds its own numbers ----
        static void BuildTotals()
        {
            var holder = (RectTransform)_content.parent; // the viewport
            // Parented to the viewport instead of the scaled content, so it keeps its size when
            // zooming and is clipped by the same mask.
            _totalsRect = NewRect("TFTotals", holder, new Vector2(270f, 120f), Vector2.zero);
            var bg = _totalsRect.gameObject.AddComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.65f);
            // Takes no pointer events, so it never blocks clicks on the nodes beneath it.
            bg.raycastTarget = false;
            // Not raycast target, or it blocks the node clicks.
            _totalsText = AddText(_totalsRect, string.Empty, 0f, 0f, 14, Color.white, 258f, 100f);
            _totalsText.alignment = TextAnchor.UpperLeft;
            _totalsText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _totalsText.verticalOverflow = VerticalWrapMode.Overflow;
            _totalsText.raycastTarget = false;
        }

        static void ToggleTotals()
        {
            if (_totalsRect != null) _totalsRect.gameObject.SetActive(!_totalsRect.gameObject.activeSelf);
        }

        static void UpdateTotals(string hoverId)
        {
            var player = Player.m_localPlayer;
            if (_totalsText == null || player == null) return;
            var taken = TalentState.GetRanks(player);
            TalentNode hover = null;
            int hoverHave = 0;
            if (hoverId != null && TalentGraph.Nodes.TryGetValue(hoverId, out hover)) taken.TryGetValue(hoverId, out hoverHave);
            // A preview is shown only for a non-origin node that still has a rank left to take.
            bool willAdd = hover != null && !hover.IsOrigin && hoverHave < hover.MaxRank;
            var sb = new StringBuilder();
            sb.Append("<color=#ffd966>").Append(Loc.T("Totals")).Append("</color>");
            bool any = false;
            foreach (TalentEffect e in System.Enum.GetValues(typeof(TalentEffect)))
            {
                float have = TalentState.GetBonus(player, e);
                float plus = 0f;
                // Each matching effect adds Factor × base value × tier multiplier: factor 1, base
                // 5 and multiplier 2 preview "(+10)".
                if (willAdd) foreach (var a in hover.Effects) if (a.Effect == e) plus += a.Factor * TalentGraph.BaseValue[e].Value * hover.TierMultiplier;
                // Effects with neither a current bonus nor a preview are left out; "0.#" prints
                // 12.34 as "12.3".
                if (have <= 0.0001f && plus <= 0.0001f) continue;
                any = true;
                var unit = TalentGraph.IsPercent(e) ? "%" : string.Empty;
                sb.Append('\n').Append(Loc.T(TalentGraph.EffectName(e))).Append(": +").Append(have.ToString("0.#")).Append(unit);
                if (plus > 0.0001f) sb.Append(" <color=#7CFC00>(+").Append(plus.ToString("0.#")).Append(unit).Append(")</color>");
            }
            foreach (var kv in taken)
            {
                // Perks are listed once per taken node, with "x2" and so on when that node holds
                // more than one rank.
                var node = TalentGraph.Nodes[kv.Key];
                if (node.Perk == TalentPerk.None) continue;
                any = true; sb.Append("\n* ").Append(Loc.T(Perks.Text(node.Perk)));
                if (kv.Value > 1) sb.Append(" x").Append(kv.Value);
            }
            if (willAdd && hover.Perk != TalentPerk.None)
            {
                sb.Append("\n<color=#7CFC00>* ").Append(Loc.T(Perks.Text(hover.Perk))).Append("</color>");
                any = true;
            }
            if (!any) sb.Append('\n').Append(Loc.T("(nothing taken yet)"));
            _totalsText.text = sb.ToString();
            // Resize to the content: wrapped text may take more than the initial size allowed.
            float textH = _totalsText.preferredHeight + 14f;
            _totalsText.rectTransform.sizeDelta = new Vector2(258f, textH - 8f);
            _totalsText.rectTransform.anchoredPosition = Vector2.zero;
            _totalsRect.sizeDelta = new Vector2(270f, textH);
            // The box's top edge stays 6 units under the viewport's top (half height 235) at any
            // height: with textH 100 its centre is at 179 and its top at 229, and x -349 leaves
            // its left edge 6 units inside the left side.
            _totalsRect.anchoredPosition = new Vector2(-349f, 235f - textH / 2f - 6f); // viewport top edge area, left
        }

        // ---- Builds: five saved loadouts plus a code you can hand to someone ----
        static void BuildBuilds(Transform root, GUIManager gui, Vector2 center)
        {
            // A child of the main panel, starting hidden; ToggleBuilds shows it and HideBuilds or
            // Close hides it.
            _buildsPanel = gui.CreateWoodpanel(root, center, center, Vector2.zero, 620f, 500f, false);
            _buildsPanel.SetActive(false);
            var t = _buildsPanel.transform;
            AddText(t, Loc.T("Builds"), 0f, 215f, 28, gui.ValheimOrange, 300f, 36f);
            _nameInput = AddInput(t, gui, Loc.T("Build name"), 0f, 168f, 360f, 32f);
            for (int i = 0; i < SlotCount; i++)
            {
                // The for variable is shared by every iteration, so each row's lambdas capture
                // this copy; otherwise all buttons would act on the slot after the last.
                int slot = i;
                // Rows are spaced 52 apart, at y 112, 60, 8, -44 and -96.
                float y = 112f - 52f * i;
                var label = AddText(t, string.Empty, -120f, y, 16, Color.white, 350f, 34f);
                label.alignment = TextAnchor.MiddleLeft;
                SlotLabels[i] = label;
                AddButton(t, gui, Loc.T("Save"), 150f, y, 92f, 34f, () => OnSaveSlot(slot));
                AddButton(t, gui, Loc.T("Load"), 250f, y, 92f, 34f, () => OnLoadSlot(slot));
            }
            _codeInput = AddInput(t, gui, Loc.T("Paste a code here"), 0f, -158f, 540f, 32f);
            AddButton(t, gui, Loc.T("Export"), -150f, -208f, 130f, 34f, OnExport);
            AddButton(t, gui, Loc.T("Import"), 0f, -208f, 130f, 34f, OnImport);
            AddButton(t, gui, Loc.T("Close"), 150f, -208f, 130f, 34f, HideBuilds);
            _buildsStatus = AddText(t, string.Empty, 0f, -240f, 14, Color.white, 580f, 24f);
            RefreshBuilds();
        }

        static void ToggleBuilds()
        {
            if (_buildsPanel != null) { _buildsPanel.SetActive(!_buildsPanel.activeSelf); RefreshBuilds(); }
        }

        static void HideBuilds() { if (_buildsPanel != null) _buildsPanel.SetActive(false); }

        static void SetBuildStatus(string text) { if (_buildsStatus != null) _buildsStatus.text = text; }

        static string SlotData(Player player, int slot)
        {
            // Returns null for a slot that was never saved, which callers treat as empty.
            return player.m_customData.TryGetValue(SlotKey + slot, out var raw) ? raw : null;
        }

        static void RefreshBuilds()
        {
            var player = Player.m_localPlayer;
            if (_buildsPanel == null || player == null) return;
            for (int i = 0; i < SlotCount; i++)
            {
                var raw = SlotData(player, i);
                string summary;
                if (raw == null) summary = Loc.T("(empty)");
                else
                {
                    int bar = raw.IndexOf('|');
                    // "Tank|data" gives the name "Tank" and parses ranks from "data"; a value with
                    // no bar is used whole as the name and has no ranks.
                    var name = bar > 0 ? raw.Substring(0, bar) : raw;
                    var ranks = TalentState.ParseRanks(bar >= 0 ? raw.Substring(bar + 1) : string.Empty);
                    summary = Loc.F("{0} ({1} nodes, {2} points)", name, ranks.Count, TalentState.SpentPoints(ranks));
                }
                SlotLabels[i].text = Loc.F("Slot {0}: {1}", i + 1, summary);
            }
        }

        static void OnSaveSlot(int slot)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            // Bars are stripped from the name so the first bar in the stored value always splits
            // name from data; an empty name becomes "Build N" with N counted from 1.
            string name = _nameInput != null ? _nameInput.text.Replace("|", string.Empty).Trim() : string.Empty;
            if (name.Length == 0) name = Loc.F("Build {0}", slot + 1);
            player.m_customData[SlotKey + slot] = name + "|" + TalentState.Serialize(TalentState.GetRanks(player));
            SetBuildStatus(Loc.F("Saved the build in slot {0}.", slot + 1));
            RefreshBuilds();
        }

        static void OnLoadSlot(int slot)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            var raw = SlotData(player, slot);
            if (raw == null) { SetBuildStatus(Loc.T("That slot is empty.")); return; }
            int bar = raw.IndexOf('|');
            // Only the part after the first bar is passed on; ApplyRaw does the checking.
            ApplyRaw(player, bar >= 0 ? raw.Substring(bar + 1) : string.Empty);
        }

        static void OnExport()
        {
            var player = Player.m_localPlayer;
            if (player == null || _codeInput == null) return;
            var ranks = TalentState.GetRanks(player);
            // The "TF1:" prefix is what OnImport requires before it reads anything.
            _codeInput.text = "TF1:" + TalentState.Serialize(ranks);
            SetBuildStatus(Loc.T("Code ready: copy it from the box."));
        }

        static void OnImport()
        {
            var player = Player.m_localPlayer;
            if (player == null || _codeInput == null) return;
            var code = _codeInput.text.Trim();
            if (code.StartsWith("TF1:"))
            {
                var data = code.Substring(4);
                // Non-empty data that sanitizes to nothing is rejected; a bare "TF1:" passes with
                // empty data and goes on as an empty build.
                if (data.Length > 0 && TalentState.Sanitize(data).Length == 0) { SetBuildStatus(Loc.T("Invalid code.")); return; }
                ApplyRaw(player, data);
            }
            else SetBuildStatus(Loc.T("Invalid code."));
        }

        static void ApplyRaw(Player player, string raw)
        {
            // Sanitized and parsed into a fresh dictionary before anything is saved.
            var cleaned = new Dictionary<string, int>(TalentState.ParseRanks(TalentState.Sanitize(raw)));
            // A build costing more than the player's total points is refused, and nothing is
            // saved.
            if (TalentState.SpentPoints(cleaned) > TalentBudget.Get(player).Total) { SetBuildStatus(Loc.T("Not enough points for that build.")); return; }
            TalentState.Save(player, cleaned);
            // Saves first and then refreshes, so the tree repaints from the new ranks; the message
            // goes to both the info line and the builds status.
            Refresh(Loc.T("Build loaded."));
            SetBuildStatus(Loc.T("Build loaded."));
        }
    }
}
