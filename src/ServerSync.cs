using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;

namespace TalentForge
{
    /// <summary>
    /// The server's copy of each player's talents: every save is sent to the server, which keeps it
    /// in a file, and a spawning player gets it back where the local copy differs.
    /// </summary>
    public static class ServerSync
    {
        private const string SaveRpc = "TalentForge_Save";
        private const string RequestRpc = "TalentForge_Request";
        private const string RestoreRpc = "TalentForge_Restore";

        /// <summary>Player id to sanitized selection, loaded from the file on first use.</summary>
        private static Dictionary<long, string> _stored;

        private static string FilePath => Path.Combine(Paths.ConfigPath, "TalentForge.server-talents.txt");

        /// <summary>Registers the routed calls once the game has started.</summary>
        [HarmonyPatch(typeof(Game), "Start")]
        public static class RegisterPatch
        {
            [HarmonyPostfix]
            public static void Postfix()
            {
                ZRoutedRpc.instance.Register<long, string>(SaveRpc, OnServerSave);
                ZRoutedRpc.instance.Register<long>(RequestRpc, OnServerRequest);
                ZRoutedRpc.instance.Register<string>(RestoreRpc, OnClientRestore);
            }
        }

        /// <summary>Mirrors the spawning local player's talents and asks the server for its copy.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        public static class SpawnPatch
        {
            [HarmonyPostfix]
            public static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                TalentState.Mirror(__instance);
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RequestRpc, __instance.GetPlayerID());
            }
        }

        public static void OnLocalSave(string serialized)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), SaveRpc, player.GetPlayerID(), serialized);
        }

        private static Dictionary<long, string> Stored()
        {
            if (_stored != null) return _stored;
            _stored = new Dictionary<long, string>();
            if (!File.Exists(FilePath)) return _stored;
            // One "id=selection" line per player.
            foreach (string line in File.ReadAllLines(FilePath))
            {
                int split = line.IndexOf('=');
                if (split > 0 && long.TryParse(line.Substring(0, split), out long id)) _stored[id] = line.Substring(split + 1);
            }
            return _stored;
        }

        private static void OnServerSave(long sender, long playerId, string serialized)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            Stored()[playerId] = TalentState.Sanitize(serialized);
            var lines = new List<string>();
            foreach (var pair in _stored) lines.Add(pair.Key + "=" + pair.Value);
            try
            {
                File.WriteAllLines(FilePath, lines);
            }
            catch (IOException error)
            {
                TalentForgePlugin.Log.LogWarning($"TalentForge: could not write the server's talents: {error.Message}");
            }
        }

        private static void OnServerRequest(long sender, long playerId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // A player the server has never seen keeps what it has.
            if (Stored().TryGetValue(playerId, out string copy))
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RestoreRpc, copy);
        }

        private static void OnClientRestore(long sender, string copy)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            player.m_customData.TryGetValue(TalentState.CustomKey, out string local);
            if (TalentState.SameAllocation(local, copy)) return;
            TalentState.Save(player, new Dictionary<string, int>(TalentState.ParseRanks(copy)));
            TalentWindow.Refresh(null);
            player.Message(MessageHud.MessageType.Center, Loc.T("The server restored your talents."));
        }
    }
}
