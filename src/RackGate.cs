/*
 * Decides whether gear may be hung on the equipment rack. Bind hashes the rack art files once, and
 * LocalReady combines that result with the two patch results set at startup. On each connection
 * the client registers an Admit handler and sends a Hello carrying the protocol and its ready
 * state. The server records each ready connection in s_ready and answers Admit with its Enforcing
 * value, which the client keeps in s_serverAdmits. The RPC_PeerInfo prefix refuses any joining
 * connection that is not in s_ready while RequireRackPeers is on. DepositsAllowed reads this
 * shared state.
 */
using System;
using System.Runtime.CompilerServices;
using System.IO;
using System.Security.Cryptography;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TelneRex
{
    // The equipment rack art is hash-locked: rack storage is offered only when
    // every listed art file matches its reviewed hash.
    internal static class RackGate
    {
        /// <summary>
        /// The server accepts only the exact text Protocol + "|ready", so both sides must carry the
        /// same string.
        /// </summary>
        internal const string Protocol = "vrh-rack-r13.1";
        private const string Hello = "VRH_RackHello";
        private const string Admit = "VRH_RackAdmit";

        internal static ConfigEntry<bool> RequireRackPeers;
        /// <summary>
        /// Set once in Bind and never re-hashed afterwards.
        /// </summary>
        internal static bool ArtVerified;
        internal static bool JoinCheckActive;
        /// <summary>
        /// Client side only; it is cleared on each new connection and when ZNet is destroyed, so
        /// one server's answer never carries over to the next.
        /// </summary>
        private static bool s_serverAdmits;

        internal static void Bind(ConfigFile cfg)
        {
            RequireRackPeers = cfg.Bind("Equipment rack", "RequireRackPeers", true,
                "Server / host. Refuse any player whose game does not confirm the Roundhouse 0.5.18 rack runtime and rack art, "
                + "so an older client cannot destroy a loaded equipment rack and lose its gear. When false, players on any version "
                + "can join but NOBODY can hang gear on a rack on this server (taking gear off still works).");
            ArtVerified = CheckArt();
            Plugin.Note("equipment rack art " + (ArtVerified ? "verified (storage can be offered)"
                                                             : "NOT the reviewed R13 files - rack storage off on this game"));
        }

        /// <summary>
        /// Each file is hashed with SHA-256, turned into hex with the BitConverter dashes removed
        /// ("AB-CD" becomes "ABCD"), and compared ignoring case. A missing file, a mismatch or any
        /// exception gives false.
        /// </summary>
        private static bool CheckArt()
        {
            try
            {
                string dir = Path.Combine(Plugin.PiecesDir(), "shield_weapon_rack");
                using (var sha = SHA256.Create())
                {
                    foreach (var f in Art)
                    {
                        string path = Path.Combine(dir, f[0]);
                        if (!File.Exists(path)) return false;
                        string hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
                        if (!string.Equals(hash, f[1], StringComparison.OrdinalIgnoreCase)) return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Plugin.Warn("rack art check failed: " + e.Message);
                return false;
            }
        }

        // Storage needs the destruction patch, the join check and the proven art.
        internal static bool LocalReady { get { return RackStorage.Destruction.Ready && ArtVerified && JoinCheckActive; } }

        private static bool Enforcing
        {
            // Enforcing needs the option on as well as every local prerequisite.
            get { return RequireRackPeers != null && RequireRackPeers.Value && LocalReady; }
        }

        // Server: deposits while enforcing, or while alone. Client: as the server admitted.
        internal static bool DepositsAllowed()
        {
            // A server allows deposits while it enforces, or while it has no peers at all. A
            // client allows them only after the server has admitted it.
            if (!LocalReady || ZNet.instance == null) return false;
            if (ZNet.instance.IsServer()) return Enforcing || ZNet.instance.GetPeers().Count == 0;
            return s_serverAdmits;
        }

        /// <summary>
        /// Falls back to "?" when the socket or its host name is unavailable.
        /// </summary>
        private static string Host(ZRpc rpc) { try { return rpc.GetSocket().GetHostName() ?? "?"; } catch { return "?"; } }

        /// <summary>
        /// Peer-supplied text is cut to 48 characters and its line breaks become spaces, so the
        /// warning stays one short log line.
        /// </summary>
        private static string Clean(string s)
        {
            if (s == null) return "";
            s = s.Length > 48 ? s.Substring(0, 48) : s;
            return s.Replace('\n', ' ').Replace('\r', ' ');
        }

        // sha256 of the reviewed rack art files.
        private static readonly string[][] Art = {
            new[] { "piece_metadata.json", "f0a9bc537dd61faf67b8baf2b9b38a42b9e9493f3be69da0cac5e142e5a0efe0" },
            new[] { "material_bindings.json", "3904eb51621ef759126b070ee49f37e80eb8245b72fac0bb2557cc1f086e73ac" },
            new[] { "shield_weapon_rack_timber.obj", "687607006081f18e48239f93d2409d7dad4af9a7b24b6e4395cfec857af96f06" },
            new[] { "timber_albedo.png", "e80778e47190a78e13bdef31c59a238c11c83b8ab2bab04dd3befd516d58f306" },
        };

        /// <summary>
        /// Keyed by connection object, so entries disappear along with their ZRpc without any
        /// cleanup; being present is the whole meaning.
        /// </summary>
        private static readonly ConditionalWeakTable<ZRpc, object> s_ready = new ConditionalWeakTable<ZRpc, object>();

        // Handshake + join refusal.
        [HarmonyPatch]
        internal static class Patches
        {
            [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
            [HarmonyPostfix]
            private static void OnNewConnection(ZNet __instance, ZNetPeer peer)
            {
                try
                {
                    if (peer == null || peer.m_rpc == null) return;
                    if (__instance.IsServer())
                    {
                        // Each new peer connection on the server gets its own Hello handler.
                        peer.m_rpc.Register<string>(Hello, (ZRpc r, string said) =>
                        {
                            bool ok = said == Protocol + "|ready";
                            object x;
                            // TryGetValue comes first because ConditionalWeakTable.Add throws when
                            // the key already exists, for example on a repeated Hello.
                            if (ok && !s_ready.TryGetValue(r, out x)) s_ready.Add(r, new object());
                            if (!ok) Plugin.Warn("rack: peer " + Host(r) + " reports '" + Clean(said) + "' (needs " + Protocol + "|ready).");
                            // Admit is sent even to peers that are not ready, so every client
                            // learns whether it may deposit.
                            r.Invoke(Admit, new object[] { Enforcing });
                        });
                    }
                    else
                    {
                        // Cleared before the handler is registered, so a server that never answers
                        // leaves deposits off.
                        s_serverAdmits = false;
                        peer.m_rpc.Register<bool>(Admit, (ZRpc r, bool yes) =>
                        {
                            s_serverAdmits = yes;
                            Plugin.Note("rack storage on this server: " + (yes ? "on" : "off"));
                        });
                        // The Admit handler is registered before Hello is sent, so the reply
                        // always finds a handler.
                        peer.m_rpc.Invoke(Hello, new object[] { Protocol + (LocalReady ? "|ready" : "|notready") });
                    }
                }
                catch (Exception e) { Plugin.Warn("rack connection hook: " + e.Message); }
            }

            // While RequireRackPeers is on, the server refuses a joining peer that
            // did not confirm the rack protocol; a failed check refuses too.
            [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
            [HarmonyPrefix]
            private static bool PeerInfo(ZNet __instance, ZRpc rpc)
            {
                try
                {
                    // Lets the original method run on clients, with the option off, or without an
                    // rpc.
                    if (!__instance.IsServer() || RequireRackPeers == null || !RequireRackPeers.Value || rpc == null) return true;
                    object x;
                    // This only passes if the peer's Hello was handled on this same rpc before its
                    // peer info arrived; otherwise the peer is refused.
                    if (s_ready.TryGetValue(rpc, out x)) return true;
                    Plugin.Warn("rack: refused " + Host(rpc) + ": did not confirm the Roundhouse 0.5.19 equipment rack (old or missing mod/art). "
                        + "[Equipment rack] RequireRackPeers = false lets them in and turns rack storage off.");
                    // Sends a version error to the peer and returns false so the original
                    // RPC_PeerInfo is skipped.
                    rpc.Invoke("Error", new object[] { (int)ZNet.ConnectionStatus.ErrorVersion });
                    return false;
                }
                catch (Exception e)
                {
                    // The catch refuses as well, so a failed check never lets a peer in.
                    Plugin.Warn("rack join check failed, player refused: " + e.Message);
                    try { rpc.Invoke("Error", new object[] { (int)ZNet.ConnectionStatus.ErrorVersion }); } catch { }
                    return false;
                }
            }

            [HarmonyPatch(typeof(ZNet), "OnDestroy")]
            [HarmonyPostfix]
            private static void OnZNetGone() { s_serverAdmits = false; }
        }
    }
}
