/*
 * Checks, on the shared world, that plugin start left no warnings about missing or unpatchable
 * targets and patched each listed game method. It also checks that the config file holds every
 * section and that the console knows the capture command. `SafePatchTests` needs no world: it
 * patches a local `Target` class under its own Harmony id to pin how missing and ambiguous targets
 * are skipped and how field accessors report unknown names.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

[Collection("world")]
public class StartTests
{
    private readonly World w;
    public StartTests(World world) { w = world; }

    [Fact]
    public void PluginStartAppliesEveryPatchAndWritesItsSettings()
    {
        var log = w.All();
        // These are the warning texts SafePatch emits, as the tests below show, so their absence
        // means every target resolved.
        Assert.DoesNotContain("not found (game update?)", log);
        Assert.DoesNotContain("could not be patched", log);
        Assert.Contains("TelneRex 0.5.19 loaded (pieces folder: " + w.Pieces + ").", log);
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        foreach (var target in new[] { "ObjectDB.Awake", "ObjectDB.CopyOtherDB", "ZNetScene.Awake", "Terminal.InitTerminal",
                                       "Player.UpdatePlacementGhost", "WearNTear.Destroy", "WearNTear.GetMaterialProperties",
                                       "ZNet.OnNewConnection", "ZNet.RPC_PeerInfo", "ZNet.OnDestroy", "CookingStation.IsFireLit", "ZNetView.Register" })
            Assert.Contains(target, patched);
        // Two separate postfixes are expected on `UpdatePlacementGhost`, so both must have
        // applied.
        Assert.Equal(2, Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "UpdatePlacementGhost")).Postfixes.Count);
        // The config file is named after `PluginGuid` under the world folder's BepInEx/config.
        var cfg = File.ReadAllText(Path.Combine(w.Dir, "BepInEx", "config", TelneRex.Plugin.PluginGuid + ".cfg"));
        foreach (var section in new[] { "Build menu", "Seating", "Fort", "Docks", "Materials", "Equipment rack" })
            Assert.Contains("[" + section + "]", cfg);
        Assert.Contains("vrh_capture", w.Run("help"));
    }
}

public class SafePatchTests
{
    public class Target
    {
        public int calls;
        public int field = 7;
        public static string s_field = "s";
        /// <summary>
        /// Two overloads make a name-only patch target ambiguous.
        /// </summary>
        public void Over(int a) { } public void Over(string a) { }
        /// <summary>
        /// `NoInlining` keeps `Plain` a real call so the postfix runs: 1 from the body plus 10 from
        /// C gives 11.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Plain() { calls++; }
    }
    private static class Mixed
    {
        [HarmonyPatch(typeof(Target), "Missing")] [HarmonyPostfix] private static void A() { }
        [HarmonyPatch(typeof(Target), "Over")] [HarmonyPostfix] private static void B() { }
        [HarmonyPatch(typeof(Target), "Plain")] [HarmonyPostfix] private static void C(Target __instance) { __instance.calls += 10; }
    }

    [Fact]
    public void ApplySkipsMissingAndAmbiguousTargetsAndPatchesTheRest()
    {
        var warnings = new List<string>();
        // A is skipped as missing and B as ambiguous, giving 2; the ambiguous case uses the same
        // "not found" wording.
        int skipped = SafePatch.Apply(new Harmony("tests.safepatch"), typeof(Mixed), warnings.Add, "mixed");
        Assert.Equal(2, skipped);
        Assert.Contains("mixed: Target.Missing not found (game update?) - A is OFF.", warnings);
        Assert.Contains("mixed: Target.Over not found (game update?) - B is OFF.", warnings);
        var t = new Target(); t.Plain();
        Assert.Equal(11, t.calls);
    }

    [Fact]
    public void FieldRefsGiveAccessorsOrNullWithAWarning()
    {
        var warnings = new List<string>();
        var t = new Target();
        Assert.Equal(7, SafePatch.FieldRef<Target, int>("field", warnings.Add)(t));
        Assert.Equal("s", SafePatch.StaticFieldRef<string>(typeof(Target), "s_field", warnings.Add)());
        Assert.Empty(warnings);
        // Unknown names return null instead of throwing, and each adds one warning; `warnings[1]`
        // comes from the static lookup.
        Assert.Null(SafePatch.FieldRef<Target, int>("nothing", warnings.Add));
        Assert.Null(SafePatch.StaticFieldRef<string>(typeof(Target), "nothing", warnings.Add));
        Assert.Equal(2, warnings.Count);
        Assert.StartsWith("Target.nothing not found (game update?)", warnings[1]);
    }
}
