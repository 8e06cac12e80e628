/*
 * Defines the talent tree's nodes and builds the whole tree in code. Build clears and refills
 * Nodes and All, starting with an origin at the centre. For each of the thirteen arms it then adds
 * a ten-node spine, two five-node wings from ring 6, and four crossroads nodes joining the arm's
 * right wing to the next arm's left wing, 313 nodes in all. Each node's stats come from short
 * templates whose role letters Fill swaps for the arm's four effects before AddEntry parses them.
 * BindConfig must run before Describe, which reads the configured base value for each effect, and
 * IsAvailable and CanRefund answer the connectivity questions the allocation code asks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace TalentForge
{
    /// <summary>
    /// One stat on a node: the effect, and how many minor-node base values it is worth, taken from
    /// the number after the colon in a template, so P:2 doubles it.
    /// </summary>
    public class EffectAmount
    {
        public TalentEffect Effect;
        /// <summary>Multiplies the effect's base value.</summary>
        public float Factor;
    }

    /// <summary>
    /// One point in the tree. Its cost, rank cap and effect scale are read from configuration by
    /// tier on every access rather than stored, so changing those settings needs no rebuild.
    /// </summary>
    public class TalentNode
    {
        /// <summary>
        /// The key in Nodes and in the rank maps the allocation code saves. Build forms it as
        /// t{arm}_s{ring}, t{arm}_l{ring}, t{arm}_r{ring} or j{ring}_{arm}.
        /// </summary>
        public string Id;
        public string Name;
        public string Group;
        public NodeTier Tier;
        /// <summary>
        /// Map position in the same units as Spacing, so a spine node at ring 4 sits 480 units from
        /// the origin.
        /// </summary>
        public Vector2 Pos;
        public bool IsOrigin;

        public readonly List<EffectAmount> Effects = new List<EffectAmount>();
        /// <summary>
        /// Ids of neighbouring nodes. Link writes each connection into both nodes, and the
        /// connectivity checks walk these lists.
        /// </summary>
        public readonly List<string> Links = new List<string>();
        /// <summary>
        /// Build sets this only on each arm's last spine node.
        /// </summary>
        public TalentPerk Perk;

        /// <summary>What one allocation of this node costs.</summary>
        public int Cost
        {
            get
            {
                // The origin is free. Any tier other than notable or keystone is priced as a
                // minor.
                if (IsOrigin) return 0;
                switch (Tier)
                {
                    case NodeTier.Notable: return TalentForgePlugin.CostNotable.Value;
                    case NodeTier.Keystone: return TalentForgePlugin.CostKeystone.Value;
                    default: return TalentForgePlugin.CostMinor.Value;
                }
            }
        }

        /// <summary>How many times the node can be taken; minors only once.</summary>
        public int MaxRank
        {
            get
            {
                // The origin is never ranked up. Notables and keystones take their caps from
                // configuration.
                if (IsOrigin) return 1;
                switch (Tier)
                {
                    case NodeTier.Notable: return TalentForgePlugin.MaxRankNotable.Value;
                    case NodeTier.Keystone: return TalentForgePlugin.MaxRankKeystone.Value;
                    default: return 1;
                }
            }
        }

        /// <summary>What a notable's or keystone's effects are scaled by.</summary>
        public float TierMultiplier
        {
            get
            {
                // Minor nodes, the origin included, keep their base values unscaled.
                switch (Tier)
                {
                    case NodeTier.Notable: return TalentForgePlugin.NotableMultiplier.Value;
                    case NodeTier.Keystone: return TalentForgePlugin.KeystoneMultiplier.Value;
                    default: return 1f;
                }
            }
        }

        /// <summary>The tooltip's stats line.</summary>
        public string Describe()
        {
            var sb = new StringBuilder();
            foreach (EffectAmount ea in Effects)
            {
                if (sb.Length > 0) sb.Append(", ");
                // Each entry shows one rank's worth: factor times the configured base times the
                // tier scale. Example: a notable with P:2, a base of 2 and a multiplier of 1.5
                // shows +6, since the 0.# format keeps at most one decimal. BaseValue throws
                // KeyNotFoundException for an effect until BindConfig has filled it.
                float value = ea.Factor * TalentGraph.BaseValue[ea.Effect].Value * TierMultiplier;
                sb.Append('+').Append(value.ToString("0.#")).Append(TalentGraph.IsPercent(ea.Effect) ? "% " : " ")
                  .Append(Loc.T(TalentGraph.EffectName(ea.Effect)));
            }
            // A perk goes on its own line after the stats, marked with an asterisk.
            if (Perk != TalentPerk.None) sb.Append('\n').Append("* ").Append(Loc.T(Perks.Text(Perk)));
            // Only a node with neither effects nor a perk falls back to this text, and the origin
            // is the only such node Build creates.
            return sb.Length == 0 ? Loc.T("(start of the tree)") : sb.ToString();
        }
    }

    /// <summary>
    /// The whole tree: an origin with one arm per skill around it, neighbouring arms joined by crossroads nodes.
    /// </summary>
    public static class TalentGraph
    {
        /// <summary>
        /// Id of the centre node. The first spine node of every arm links to it, and the
        /// connectivity checks start from it.
        /// </summary>
        public const string OriginId = "origin";

        /// <summary>How far apart adjacent rings sit.</summary>
        private const float Spacing = 120f;
        /// <summary>How far the side wings sit from the spine.</summary>
        private const float RailOffset = 1f;

        /// <summary>The spine runs from ring 2 to ring 11, with two wings splitting off at ring 6.</summary>
        public const int FirstSpine = 2;
        /// <summary>
        /// The keystone's ring: FirstSpine 2, plus ten spine templates, minus one.
        /// </summary>
        public const int LastSpine = 11;
        /// <summary>
        /// Wings run from this ring to ring 10, one node per ring on each side, five per wing.
        /// </summary>
        public const int FirstRail = 6;

        /// <summary>
        /// Nodes by id for lookups. All below holds the same nodes in creation order: the origin,
        /// then each arm's spine and wings, then all crossroads. Build clears and refills both.
        /// </summary>
        public static readonly Dictionary<string, TalentNode> Nodes = new Dictionary<string, TalentNode>();
        public static readonly List<TalentNode> All = new List<TalentNode>();

        /// <summary>Value of one minor node, per effect, configurable.</summary>
        public static readonly Dictionary<TalentEffect, ConfigEntry<float>> BaseValue = new Dictionary<TalentEffect, ConfigEntry<float>>();

        /// <summary>
        /// Every effect except these five is shown with a percent sign and labelled percent in
        /// config text, so a new effect counts as a percent unless it is added here.
        /// </summary>
        public static bool IsPercent(TalentEffect e)
        {
            return e != TalentEffect.MaxHealth && e != TalentEffect.MaxStamina && e != TalentEffect.MaxEitr
                && e != TalentEffect.FishingSkill && e != TalentEffect.HealthRegen;
        }

        /// <summary>What an effect is called in tooltips and in the config.</summary>
        public static string EffectName(TalentEffect e)
        {
            // Any effect not named above falls to the last case, FishingSkill included. BindConfig
            // builds this text into each effect's config key, so changing it changes that key.
            switch (e)
            {
                case TalentEffect.MeleeDamage: return "melee damage";
                case TalentEffect.RangedDamage: return "bow/crossbow damage";
                case TalentEffect.MagicDamage: return "spell damage";
                case TalentEffect.AllDamage: return "all damage";
                case TalentEffect.MaxHealth: return "max health";
                case TalentEffect.MaxStamina: return "max stamina";
                case TalentEffect.MaxEitr: return "max eitr";
                case TalentEffect.RunSpeed: return "run speed";
                case TalentEffect.SwordDamage: return "sword damage";
                case TalentEffect.AxeDamage: return "axe damage";
                case TalentEffect.ClubDamage: return "mace damage";
                case TalentEffect.KnifeDamage: return "knife damage";
                case TalentEffect.BowDamage: return "bow damage";
                case TalentEffect.CrossbowDamage: return "crossbow damage";
                case TalentEffect.ElementalDamage: return "elemental magic damage";
                case TalentEffect.BloodDamage: return "blood magic damage";
                case TalentEffect.Experience: return "experience gained";
                case TalentEffect.ArmorBonus: return "armor from equipped items";
                case TalentEffect.MiningDamage: return "mining damage";
                case TalentEffect.ChoppingDamage: return "woodcutting damage";
                case TalentEffect.HarvestYield: return "harvest yield";
                case TalentEffect.FoodDuration: return "food duration";
                case TalentEffect.LifeSteal: return "life steal";
                case TalentEffect.HealthRegen: return "health per second";
                case TalentEffect.StaminaRegen: return "stamina regeneration";
                case TalentEffect.ElementalResist: return "elemental resistance";
                case TalentEffect.AmmoSave: return "chance to not use ammo";
                default: return "fishing skill levels";
            }
        }

        /// <summary>The colour each arm's nodes are drawn in.</summary>
        private static readonly Dictionary<string, Color> GroupColors = new Dictionary<string, Color>
        {
            { "Swords", new Color(0.92f, 0.36f, 0.26f) },
            { "Knives", new Color(0.80f, 0.26f, 0.50f) },
            { "Axes", new Color(0.95f, 0.55f, 0.20f) },
            { "Maces", new Color(0.72f, 0.50f, 0.32f) },
            { "Bows", new Color(0.46f, 0.82f, 0.36f) },
            { "Crossbows", new Color(0.30f, 0.72f, 0.55f) },
            { "Elemental Magic", new Color(0.42f, 0.62f, 1.00f) },
            { "Blood Magic", new Color(0.70f, 0.25f, 0.85f) },
            { "Mining", new Color(0.62f, 0.66f, 0.72f) },
            { "Woodcutting", new Color(0.55f, 0.72f, 0.28f) },
            { "Farming", new Color(0.85f, 0.80f, 0.25f) },
            { "Cooking", new Color(0.90f, 0.45f, 0.35f) },
            { "Fishing", new Color(0.30f, 0.65f, 0.90f) }
        };

        /// <summary>
        /// Groups not in the table, such as Origin and Crossroads, get a gold fallback colour.
        /// </summary>
        public static Color GroupColor(string group) =>
            GroupColors.TryGetValue(group, out Color c) ? c : new Color(0.95f, 0.82f, 0.45f);

        private static float DefaultBase(TalentEffect e)
        {
            // Defaults for one minor node's worth. Anything not listed, including the per-skill
            // damage effects, gets 2.
            switch (e)
            {
                case TalentEffect.AllDamage: return 1f;
                case TalentEffect.MaxHealth: case TalentEffect.MaxStamina: case TalentEffect.MaxEitr: return 5f;
                case TalentEffect.RunSpeed: return 1f;
                case TalentEffect.FishingSkill: return 1f;
                case TalentEffect.HarvestYield: return 3f;
                case TalentEffect.LifeSteal: return 0.5f;
                case TalentEffect.AmmoSave: return 1.5f;
                case TalentEffect.HealthRegen: return 0.2f;
                case TalentEffect.ElementalResist: return 1f;
                default: return 2f;
            }
        }

        /// <summary>Binds one minor node's worth of each effect, stating which unit it is in.</summary>
        public static void BindConfig()
        {
            const string section = "2 - Node values";
            // Every enum value gets an entry, so BaseValue covers any effect a template names.
            // Each default comes from DefaultBase and is bound between 0 and 1000.
            foreach (TalentEffect e in Enum.GetValues(typeof(TalentEffect)))
            {
                string unit = IsPercent(e) ? "percent" : "points";
                BaseValue[e] = TalentForgePlugin.BindSynced(section, EffectName(e) + " per minor node", DefaultBase(e), 0f, 1000f,
                    "Value of one minor node for " + EffectName(e) + " (" + unit + "). Notable and keystone nodes multiply it (see section 3).");
            }
        }

        #region Building

        /// <summary>One arm: its group, the four effects its templates refer to, and its node names.</summary>
        private class Arm
        {
            public string Group;
            /// <summary>
            /// The effects that stand for the letters P, C, A and B in the templates.
            /// </summary>
            public TalentEffect P, C, A, B;
            /// <summary>
            /// Twenty names: spine rings 2 to 11 use indexes 0 to 9, the left wing 10 to 14 and the
            /// right wing 15 to 19. Build indexes them by those offsets, so a shorter list throws.
            /// </summary>
            public string[] Names;
        }

        /// <summary>
        /// Names are split on commas only, so a name can't contain a comma, and any spaces around
        /// one would stay in the name.
        /// </summary>
        private static Arm MakeArm(string group, TalentEffect p, TalentEffect c, TalentEffect a, TalentEffect b, string names) =>
            new Arm { Group = group, P = p, C = c, A = a, B = b, Names = names.Split(',') };

        /// <summary>One entry per skill: spine names first, then the left wing's, then the right wing's.</summary>
        private static readonly Arm[] Arms =
        {
            MakeArm("Swords", TalentEffect.SwordDamage, TalentEffect.MeleeDamage, TalentEffect.ArmorBonus, TalentEffect.LifeSteal,
                "Fine Edge,Steel Nerve,Duelist,Keen Blade,Footwork,Blademaster,Honed Steel,Second Wind,Sword Saint,Edge Eternal,Parry,Riposte,Swordmaster,Cleave,Blade Dancer,Gambeson,Breath Control,Fencer Poise,Chainmail,Veteran Duelist"),
            MakeArm("Knives", TalentEffect.KnifeDamage, TalentEffect.MeleeDamage, TalentEffect.RunSpeed, TalentEffect.StaminaRegen,
                "Quick Stab,Light Foot,Assassin,Backstab,Silent Breath,Shadow Blade,Nick,Patience,Cutthroat,Phantom,Slice,Precision,Dagger Dancer,Deep Cut,Throat Slitter,Nimble,Lungs,Evasion,Leathers,Ghost Walk"),
            MakeArm("Axes", TalentEffect.AxeDamage, TalentEffect.MeleeDamage, TalentEffect.MaxHealth, TalentEffect.HealthRegen,
                "Hatchet,Thick Neck,Axeman,Heavy Swing,Steel Hide,Berserker,Reaver,Plate Wall,Skullsplitter,Axe Lord,Hew,Splitter,Executioner,Brutal Chop,Bearded Axe,Hardy,Armored Hide,Bulwark,Iron Skin,Warlord Mail"),
            MakeArm("Maces", TalentEffect.ClubDamage, TalentEffect.MeleeDamage, TalentEffect.ArmorBonus, TalentEffect.ElementalResist,
                "Mace Training,Sturdy,Crusher,Blunt Force,Guard,Pounder,Skull Cracker,Shrug Off,Hammer Fall,Earthshaker,Bash,Crush,Pulveriser,Stagger,Shatter,Vital,Iron Plates,Fortitude,Padded Armor,Immovable"),
            MakeArm("Bows", TalentEffect.BowDamage, TalentEffect.RangedDamage, TalentEffect.AmmoSave, TalentEffect.StaminaRegen,
                "Steady Aim,Quick Feet,Marksman,Draw Strength,Deep Breath,Hawkeye,Longshot,Fleet,Deadeye,Apex Hunter,Taut String,Tracker,Bowmaster,Barbed Shot,Sniper,Light Step,Stamina Draw,Skirmisher,Sprinter,Wind Runner"),
            MakeArm("Crossbows", TalentEffect.CrossbowDamage, TalentEffect.RangedDamage, TalentEffect.AmmoSave, TalentEffect.ArmorBonus,
                "Loaded,Padded Vest,Bolt Thrower,Heavy Bolt,Strong Back,Siege Engineer,Rapid Reload,Stand Firm,Ballista,Arbalist Supreme,Windlass,Piercing Bolt,Sapper,Crank,Doom Bolt,Brigandine,Strong Arms,Sentry,Plate Vest,Fortress"),
            MakeArm("Elemental Magic", TalentEffect.ElementalDamage, TalentEffect.MagicDamage, TalentEffect.MaxEitr, TalentEffect.ElementalResist,
                "Spark,Clear Mind,Pyromancer,Frost Touch,Deep Well,Stormcaller,Embers,Inner Calm,Tempest,Archmage,Ember,Chill,Elementalist,Lightning,Inferno,Eitr Pool,Vital Ward,Eitr Flow,Hearty,Eitr Font"),
            MakeArm("Blood Magic", TalentEffect.BloodDamage, TalentEffect.MagicDamage, TalentEffect.MaxEitr, TalentEffect.LifeSteal,
                "Blood Rite,Crimson Mind,Hemomancer,Siphon,Dark Well,Bloodcaller,Sanguine,Crimson Shell,Exsanguinate,Sanguine Lord,Bleed,Leech,Bloodcaster,Hex,Crimson Pact,Dark Eitr,Scab Armor,Red Font,Bone Plating,Eternal Thirst"),
            MakeArm("Mining", TalentEffect.MiningDamage, TalentEffect.Experience, TalentEffect.MaxStamina, TalentEffect.HealthRegen,
                "Pick Swing,Strong Lungs,Prospector,Rock Breaker,Hardy Miner,Deep Delver,Ore Sense,Cave Hardened,Mountain Heart,Mine Lord,Pickaxe Grip,Geology,Master Miner,Vein Finder,Stone Breaker,Endurance,Deep Breath,Tunnel Rat,Tough Hide,Dwarf Blood"),
            MakeArm("Woodcutting", TalentEffect.ChoppingDamage, TalentEffect.Experience, TalentEffect.MaxStamina, TalentEffect.StaminaRegen,
                "Chop,Lumber Lungs,Woodsman,Clean Cut,Bark Skin,Forester,Timber,Thick Bark,Fell Giant,Lumber Lord,Sharp Hatchet,Grain Reader,Master Logger,Axe Rhythm,Giant Slayer,Steady Stride,Strong Back,Bush Whacker,Wood Armor,Hardy Lumberjack"),
            MakeArm("Farming", TalentEffect.HarvestYield, TalentEffect.Experience, TalentEffect.MaxHealth, TalentEffect.HealthRegen,
                "Green Thumb,Hardy Farmer,Gardener,Rich Soil,Brisk Walk,Harvester,Bountiful,Field Stride,Abundance,Harvest Lord,Seed Sower,Fertilizer,Master Farmer,Forager,Cornucopia,Farm Health,Quick Steps,Sturdy Boots,Healthy Diet,Country Legs"),
            MakeArm("Cooking", TalentEffect.FoodDuration, TalentEffect.Experience, TalentEffect.MaxHealth, TalentEffect.StaminaRegen,
                "Simmer,Hearty Meals,Cook,Slow Roast,Full Belly,Chef,Seasoning,Second Helping,Feast,Head Chef,Stew Pot,Recipe,Master Cook,Spice Rack,Banquet,Appetite,Energy Bites,Sturdy Stomach,Filling Meal,Iron Stomach"),
            MakeArm("Fishing", TalentEffect.FishingSkill, TalentEffect.Experience, TalentEffect.RunSpeed, TalentEffect.ElementalResist,
                "Cast,Light Feet,Angler,Patience,Steady Hands,Fisherman,Lucky Bait,Calm Waters,Deep Sea,Fish Whisperer,Bait Craft,Reel In,Master Angler,Hooked,Legendary Catch,Shore Walker,Long Cast,Dock Runner,Tireless Angler,Sea Legs")
        };

        /// <summary>Tier letter and effects per ring; the letters P, C, A and B stand for an arm's four effects.</summary>
        private static readonly string[] SpineTemplate = { "m|P:1", "m|A:1", "n|P:1,C:1", "m|P:1", "m|B:1", "n|P:1,A:1", "m|P:1", "m|B:1", "n|P:2,B:1", "k|P:1,C:1,A:1" };
        /// <summary>
        /// Left wing for rings 6 to 10. Its last node doubles the primary effect.
        /// </summary>
        private static readonly string[] LeftTemplate = { "m|P:1", "m|C:1", "n|P:1,C:1", "m|P:1", "n|P:2" };
        /// <summary>
        /// Right wing for rings 6 to 10, built around the third and fourth effects.
        /// </summary>
        private static readonly string[] RightTemplate = { "m|A:1", "m|B:1", "n|A:1,B:1", "m|A:1", "n|A:1,P:1" };

        /// <summary>
        /// Converts an angle in degrees and a radius in rings into map units. Example: Polar(0, 2)
        /// gives (240, 0).
        /// </summary>
        private static Vector2 Polar(float angleDeg, float radius)
        {
            float a = angleDeg * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius * Spacing;
        }

        /// <summary>The unit vector pointing at the given angle.</summary>
        private static Vector2 Dir(float angleDeg)
        {
            // Unlike Polar it applies no Spacing, so Build can add and scale directions before
            // multiplying.
            float a = angleDeg * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(a), Mathf.Sin(a));
        }

        #endregion

        #region Bridges

        /// <summary>Crossroads nodes between neighbouring arms, one per arm for each of rings 7 to 10.</summary>
        private static readonly string[] BridgesVitals = {
            "Hale|m|MaxHealth:1",
            "Vigorous|m|MaxStamina:1",
            "Mindful|m|MaxEitr:1",
            "Hearty|m|MaxHealth:1",
            "Lithe|m|MaxStamina:1",
            "Focused|m|MaxEitr:1",
            "Robust|m|MaxHealth:1",
            "Spry|m|MaxStamina:1",
            "Attuned|m|MaxEitr:1",
            "Sturdy|m|MaxHealth:1",
            "Energetic|m|MaxStamina:1",
            "Clear Head|m|MaxEitr:1",
            "Stout|m|MaxHealth:1",
        };

        /// <summary>
        /// Used at ring 9.
        /// </summary>
        private static readonly string[] BridgesRecovery = {
            "Mending|m|HealthRegen:1",
            "Second Breath|m|StaminaRegen:1",
            "Swift|m|RunSpeed:1",
            "Warded|m|ElementalResist:1",
            "Padded|m|ArmorBonus:1",
            "Recovery|m|HealthRegen:1",
            "Catch Breath|m|StaminaRegen:1",
            "Fleet Foot|m|RunSpeed:1",
            "Resilient|m|ElementalResist:1",
            "Steadfast|m|ArmorBonus:1",
            "Rejuvenation|m|HealthRegen:1",
            "Stamina Flow|m|StaminaRegen:1",
            "Quick Step|m|RunSpeed:1",
        };

        /// <summary>
        /// Used at ring 8. Build takes vitals at ring 7, this list at 8, recovery at 9 and high at
        /// 10, which differs from the order these arrays are declared in.
        /// </summary>
        private static readonly string[] BridgesLow = {
            "Veteran|m|Experience:1",
            "Vigor|m|MaxHealth:1",
            "Endurance|m|MaxStamina:1",
            "Plating|m|ArmorBonus:1",
            "Pathfinder|m|RunSpeed:1",
            "Resolve|m|AllDamage:1",
            "Insight|m|MaxEitr:1",
            "Scholar|m|Experience:1",
            "Toughness|m|MaxHealth:1",
            "Second Wind|m|StaminaRegen:1",
            "Hardened|m|ElementalResist:1",
            "Wanderer|m|RunSpeed:1",
            "Lore|m|Experience:1",
        };

        /// <summary>
        /// Ring 10 notables with two effects each. Bridge entries name real effects rather than
        /// role letters, so they skip Fill. Each bridge array is indexed by arm number and needs
        /// one entry per arm, thirteen, in the same order as Arms.
        /// </summary>
        private static readonly string[] BridgesHigh = {
            "Adventurer|n|Experience:1,RunSpeed:1",
            "Survivor|n|MaxHealth:1,ArmorBonus:1",
            "Tireless|n|MaxStamina:1,Experience:1",
            "Ironclad|n|ArmorBonus:1,ElementalResist:1",
            "Trailblazer|n|RunSpeed:1,MaxStamina:1",
            "Warbringer|n|AllDamage:1,MaxHealth:1",
            "Arcane Scholar|n|MaxEitr:1,Experience:1",
            "Vampiric|n|LifeSteal:1,AllDamage:1",
            "Stalwart|n|HealthRegen:1,MaxHealth:1",
            "Delver|n|Experience:1,ArmorBonus:1",
            "Homesteader|n|MaxHealth:1,Experience:1",
            "Gourmand|n|StaminaRegen:1,HealthRegen:1",
            "Old Hand|n|Experience:1,RunSpeed:1",
        };

        #endregion

        /// <summary>Creates a node from "Effect:factor" pairs, separated by commas, and registers it.</summary>
        private static TalentNode AddNode(string id, string name, string group, NodeTier tier, Vector2 pos, string effects)
        {
            // IsOrigin is left false here, and the caller sets it afterwards.
            var node = new TalentNode { Id = id, Name = name, Group = group, Tier = tier, Pos = pos };
            // A null or empty effect string leaves the node with no stats, as for the origin.
            if (!string.IsNullOrEmpty(effects))
            {
                foreach (string part in effects.Split(','))
                {
                    // Enum.Parse needs the exact member name. float.Parse reads the factor with
                    // the invariant culture, so 0.5 parses the same on any locale. A malformed
                    // pair throws and stops the build.
                    string[] kv = part.Split(':');
                    node.Effects.Add(new EffectAmount
                    {
                        Effect = (TalentEffect)Enum.Parse(typeof(TalentEffect), kv[0]),
                        Factor = float.Parse(kv[1], CultureInfo.InvariantCulture)
                    });
                }
            }
            // A repeated id would replace the dictionary entry while All kept both nodes. Build's
            // id scheme gives each node a distinct id.
            Nodes[id] = node;
            All.Add(node);
            return node;
        }

        /// <summary>Connects two nodes both ways.</summary>
        private static void Link(string a, string b)
        {
            // The Contains checks make linking the same pair twice harmless. Both ids must already
            // be in Nodes, or the lookup throws.
            if (!Nodes[a].Links.Contains(b)) Nodes[a].Links.Add(b);
            if (!Nodes[b].Links.Contains(a)) Nodes[b].Links.Add(a);
        }

        /// <summary>The tier for a template's tier letter.</summary>
        private static NodeTier TierOf(char c)
        {
            switch (c)
            {
                // Any other letter, including m, means a minor node.
                case 'n': return NodeTier.Notable;
                case 'k': return NodeTier.Keystone;
                default: return NodeTier.Minor;
            }
        }

        /// <summary>Turns one line of node text ("Name|tier|effects") into a placed node.</summary>
        private static void AddEntry(string id, string entry, string group, Vector2 pos)
        {
            // The name is everything before the first '|'.
            string[] parts = entry.Split('|');
            // parts[1][0] takes the first letter of the tier field, so the entry must have all
            // three fields.
            AddNode(id, parts[0], group, TierOf(parts[1][0]), pos, parts[2]);
        }

        /// <summary>Rewrites a tier's role letters into this arm's own stats: P becomes the arm's primary, C its second,
        /// A its third and B the fourth, before the text is handed to whichever loop fills that ring.</summary>
        private static string Fill(Arm arm, string template)
        {
            // Example for Swords: n|P:1,C:1 splits into n and P:1,C:1. Each letter is then swapped
            // for the arm's effect name, giving n|SwordDamage:1,MeleeDamage:1.
            string[] head = template.Split('|');
            var refs = head[1].Split(',');
            for (int i = 0; i < refs.Length; i++)
            {
                string[] kv = refs[i].Split(':');
                // Any letter other than P, C or A is read as B.
                TalentEffect e = kv[0] == "P" ? arm.P : kv[0] == "C" ? arm.C : kv[0] == "A" ? arm.A : arm.B;
                // The enum's ToString gives the member name, which AddNode's Enum.Parse reads
                // back.
                refs[i] = e + ":" + kv[1];
            }
            return head[0] + "|" + string.Join(",", refs);
        }

        public static void Build()
        {
            // Clearing first lets Build run again without duplicating nodes or labels.
            Nodes.Clear();
            All.Clear();
            ArmLabels.Clear();

            // The origin goes in first so the first spine node of each arm can link to it.
            AddNode(OriginId, "Origin", "Origin", NodeTier.Minor, Vector2.zero, null).IsOrigin = true;

            int n = Arms.Length;
            for (int i = 0; i < n; i++)
            {
                Arm arm = Arms[i];
                // Arm 0 points along +y (90 degrees), and each next arm's angle is 360/13 degrees
                // smaller, about 27.7.
                float angle = 90f - i * 360f / n;
                Vector2 outward = Dir(angle);
                // Left and right are perpendicular to outward and mark the sides the wings sit on.
                Vector2 left = Dir(angle + 90f);
                Vector2 right = Dir(angle - 90f);
                // Prefix for this arm's ids, for example t3_ for arm 3.
                string p = "t" + i + "_";

                for (int k = 0; k < SpineTemplate.Length; k++)
                {
                    int ring = FirstSpine + k;
                    // Spine ring k+2 uses name k, and ring 2 sits 240 units out.
                    AddEntry(p + "s" + ring, arm.Names[k] + "|" + Fill(arm, SpineTemplate[k]), arm.Group, outward * ring * Spacing);
                    // The first spine node links to the origin and each later one to the ring
                    // before, forming a chain out from the centre.
                    Link(k == 0 ? OriginId : p + "s" + (ring - 1), p + "s" + ring);
                    // The keystone at ring 11 also carries the arm's perk.
                    if (k == SpineTemplate.Length - 1) Nodes[p + "s" + ring].Perk = Perks.ForGroup(arm.Group);
                }

                for (int k = 0; k < LeftTemplate.Length; k++)
                {
                    int ring = FirstRail + k;
                    // Wing nodes sit one Spacing, 120 units, to the side of the spine node at the
                    // same ring.
                    AddEntry(p + "l" + ring, arm.Names[10 + k] + "|" + Fill(arm, LeftTemplate[k]), arm.Group, (outward * ring + left * RailOffset) * Spacing);
                    // The right-hand wing at the same ring.
                    AddEntry(p + "r" + ring, arm.Names[15 + k] + "|" + Fill(arm, RightTemplate[k]), arm.Group, (outward * ring + right * RailOffset) * Spacing);
                    // Each wing node links to the spine node at its ring. From ring 7 on, it also
                    // links to the wing node one ring in, so a wing can be entered at any of rings
                    // 6 to 10.
                    Link(p + "s" + ring, p + "l" + ring);
                    Link(p + "s" + ring, p + "r" + ring);
                    if (k > 0) { Link(p + "l" + (ring - 1), p + "l" + ring); Link(p + "r" + (ring - 1), p + "r" + ring); }
                }

                // The arm's name sits a little past its keystone.
                ArmLabels.Add(new KeyValuePair<string, Vector2>(arm.Group, outward * 12.6f * Spacing));
            }

            // Crossroads: each arm's right wing meets the next arm's left wing at rings 7 to 10.
            for (int i = 0; i < n; i++)
            {
                // The modulo wraps the last arm, 12, back to arm 0, so the circle of arms closes.
                int next = (i + 1) % n;
                foreach (int k in new[] { 7, 8, 9, 10 })
                {
                    string a = "t" + i + "_r" + k, b = "t" + next + "_l" + k, id = "j" + k + "_" + i;
                    // Ring 7 takes the vitals list, ring 8 the low list, ring 9 recovery and ring
                    // 10 the high list, each indexed by arm number.
                    string entry = k == 7 ? BridgesVitals[i] : k == 8 ? BridgesLow[i] : k == 9 ? BridgesRecovery[i] : BridgesHigh[i];
                    // Each crossroads node sits halfway between the two wing nodes it joins.
                    // Example: j7_0 sits between t0_r7 and t1_l7.
                    AddEntry(id, entry, "Crossroads", (Nodes[a].Pos + Nodes[b].Pos) / 2f);
                    Link(a, id); Link(b, id);
                }
            }
        }

        /// <summary>Where each arm's name is written, a little past its keystone. Filled by Build.</summary>
        public static readonly List<KeyValuePair<string, Vector2>> ArmLabels = new List<KeyValuePair<string, Vector2>>();

        public static bool IsAvailable(TalentNode node, HashSet<string> owned)
        {
            // The origin counts as always owned. A node is available when it isn't owned yet and
            // links to the origin or to any owned node.
            if (node.IsOrigin || owned.Contains(node.Id)) return false;
            foreach (string n in node.Links)
                if (n == OriginId || owned.Contains(n)) return true;
            return false;
        }

        /// <summary>A node can be refunded only if everything else still owned stays connected to the origin.</summary>
        public static bool CanRefund(TalentNode node, HashSet<string> owned)
        {
            // Ownership here is only the id set, so ranks don't matter. The origin and unowned
            // nodes can't be refunded.
            if (node.IsOrigin || !owned.Contains(node.Id)) return false;
            var rest = new HashSet<string>(owned);
            rest.Remove(node.Id);

            var seen = new HashSet<string>();
            var queue = new Queue<string>();
            queue.Enqueue(OriginId);
            // A breadth-first walk from the origin that steps only onto nodes still owned,
            // collecting those it reaches in seen.
            while (queue.Count > 0)
            {
                var n = Nodes[queue.Dequeue()];
                foreach (string id in n.Links) if (rest.Contains(id) && seen.Add(id)) queue.Enqueue(id);
            }
            // Equal counts mean every remaining node was reached. Example: with t0_s2 and t0_s3
            // owned, refunding t0_s3 leaves t0_s2 reachable (1 = 1), but refunding t0_s2 strands
            // t0_s3 (0 vs 1).
            return seen.Count == rest.Count;
        }
    }
}
