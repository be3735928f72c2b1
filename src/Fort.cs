/*
 * Gives the pieces named in EarthFilled stone-like support by overwriting the four values returned
 * from WearNTear.GetMaterialProperties, but only while the EarthFilledSupport entry created by
 * Bind is on.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TelneRex
{
    // Pieces whose names (without "(Clone)") are listed in EarthFilled support
    // like stone while EarthFilledSupport is on. Names match exactly.
    internal static class Fort
    {
        internal static readonly HashSet<string> EarthFilled = new HashSet<string>(System.StringComparer.Ordinal);

        internal static ConfigEntry<bool> EarthSupport;

        internal static void Bind(ConfigFile cfg)
        {
            EarthSupport = cfg.Bind("Fort", "EarthFilledSupport", true,
                "Fort walls, towers and decks support like stone (max 1000) so stone and wood pieces can be built on top. "
                + "Off = plain wood support. Restart to apply to pieces already loaded.");
        }

        internal static class SupportPatch
        {
            [HarmonyPatch(typeof(WearNTear), "GetMaterialProperties")]
            [HarmonyPostfix]
            private static void Postfix(WearNTear __instance, ref float __0, ref float __1, ref float __2, ref float __3)
            {
                // EarthSupport stays null until Bind runs, so the postfix leaves every piece
                // unchanged before the config is bound.
                if (EarthSupport == null || !EarthSupport.Value || __instance == null) return;
                string name = __instance.gameObject.name;
                // Spawned instances carry a "(Clone)" suffix, so "wall(Clone)" is cut to "wall"
                // and trimmed before the exact, case-sensitive lookup.
                int cut = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
                if (cut >= 0) name = name.Substring(0, cut);
                if (!EarthFilled.Contains(name.Trim())) return;
                // 1000 is the maximum the config text promises; all four outputs replace whatever
                // the game computed for this piece.
                __0 = 1000f;
                __1 = 20f;
                __2 = 0.2f;
                __3 = 0.1f;
            }
        }
    }
}
