using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

// Patches every [HarmonyPatch] prefix, postfix and finalizer method in a class one by one, and reports each original
// method that could not be resolved or patched instead of throwing, so the remaining patches are still applied.
public static class SafePatch
{
    public delegate void Logger(string message);

    // Apply every [HarmonyPatch] method in patchClass onto harmony. A target that does not resolve (missing, or ambiguous
    // without an argument list) yields the warning "<name>: <Type>.<method> not found (game update?)" and that one patch
    // is skipped; a target Harmony cannot patch yields "<name>: <Type>.<method> could not be patched (<reason>)".
    // Returns the number of skipped patch methods. warn, if non-null, receives each of these lines.
    public static int Apply(Harmony harmony, Type patchClass, Logger warn, string name = null)
    {
        // The name prefixes every warning line.
        if (name == null) name = patchClass.Name;
        int skipped = 0;
        // DeclaredOnly and Static: inherited or instance methods are never patched.
        MethodInfo[] methods = patchClass.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        foreach (MethodInfo patch in methods)
        {
            // Only attributes on the method itself are read, so each patch method must name its
            // target type.
            List<HarmonyMethod> attributes = HarmonyMethodExtensions.GetFromMethod(patch);
            if (attributes == null || attributes.Count == 0) continue;
            HarmonyMethod info = HarmonyMethod.Merge(attributes);
            bool hasHook = patch.GetCustomAttribute<HarmonyPrefix>() != null ||
                           patch.GetCustomAttribute<HarmonyPostfix>() != null ||
                           patch.GetCustomAttribute<HarmonyFinalizer>() != null;
            // Such methods, like transpilers, are passed over without counting as skipped.
            if (!hasHook) continue;   // only prefix, postfix and finalizer patches are applied here

            string desc = DescribeInfo(info);
            try { skipped += ApplyOne(harmony, patch, info, desc, warn, name); }
            catch (Exception e)
            {
                // Harmony throws for whatever goes wrong while patching; report it and skip this patch.
                skipped++;
                if (warn != null) warn.Invoke(name + ": " + desc + " could not be patched (" + e.GetType().Name + ": " +
                                              e.Message + ") - " + patch.Name + " is OFF.");
            }
        }
        return skipped;
    }

    // Resolve one patch's target, warn if there is none, otherwise add the patch. Returns 1 if it was skipped.
    private static int ApplyOne(Harmony harmony, MethodInfo patch, HarmonyMethod info, string desc,
                                Logger warn, string name)
    {
        MethodBase original = Resolve(info);
        if (original == null)
        {
            if (warn != null) warn.Invoke(name + ": " + desc + " not found (game update?) - " + patch.Name + " is OFF.");
            return 1;
        }

        PatchProcessor processor = harmony.CreateProcessor(original);
        // One HarmonyMethod carries the attribute priority and ordering; a method tagged with
        // several hook kinds is added once for each.
        var prefix = new HarmonyMethod(patch) { priority = info.priority, before = info.before, after = info.after };
        if (patch.GetCustomAttribute<HarmonyPrefix>() != null) processor.AddPrefix(prefix);
        if (patch.GetCustomAttribute<HarmonyPostfix>() != null) processor.AddPostfix(prefix);
        if (patch.GetCustomAttribute<HarmonyFinalizer>() != null) processor.AddFinalizer(prefix);
        // All hooks for this original are applied together; a throw here reaches the catch in
        // Apply and counts as one skip.
        processor.Patch();
        return 0;
    }

    // Typed accessor for an instance field. Returns null (and warns) if the field cannot be accessed.
    public static AccessTools.FieldRef<T, F> FieldRef<T, F>(string field, Logger warn)
    {
        // A missing field surfaces as an exception here, not as null.
        try { return AccessTools.FieldRefAccess<T, F>(field); }
        catch (Exception e)
        {
            if (warn != null) warn.Invoke(typeof(T).Name + "." + field + " not found (game update?): " + e.Message);
            return null;
        }
    }

    // ...and the same for a static field.
    public static AccessTools.FieldRef<F> StaticFieldRef<F>(Type type, string field, Logger warn)
    {
        try
        {
            FieldInfo fi = AccessTools.Field(type, field);
            // AccessTools.Field returns null rather than throwing for a missing field.
            if (fi == null) { if (warn != null) warn.Invoke(type.Name + "." + field + " not found (game update?)."); return null; }
            return AccessTools.StaticFieldRefAccess<F>(fi);
        }
        catch (Exception e)
        {
            if (warn != null) warn.Invoke(type.Name + "." + field + ": " + e.Message);
            return null;
        }
    }

    // Find the original member a [HarmonyPatch] declaration points at: the class type plus (optionally) the method name,
    // argument list and kind. A missing member returns null, an ambiguous match without an argument list returns null.
    private static MethodBase Resolve(HarmonyMethod info)
    {
        if (info.declaringType == null) return null;
        switch (info.methodType)
        {
            case MethodType.Constructor:
                return AccessTools.Constructor(info.declaringType, info.argumentTypes);
            case MethodType.StaticConstructor:
                // A static constructor takes no arguments, so argumentTypes is ignored.
                return AccessTools.Constructor(info.declaringType, null, true);
            case MethodType.Getter:
                return info.methodName == null ? null : AccessTools.PropertyGetter(info.declaringType, info.methodName);
            case MethodType.Setter:
                return info.methodName == null ? null : AccessTools.PropertySetter(info.declaringType, info.methodName);
        }

        // A normal method.
        if (info.methodName == null) return null;
        // With an argument list, only that exact overload matches.
        if (info.argumentTypes != null) return AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
        // Without one, several overloads sharing the name throw AmbiguousMatchException; that is
        // treated as unresolved.
        try { return AccessTools.Method(info.declaringType, info.methodName); }
        catch (AmbiguousMatchException) { return null; }
    }

    private static string DescribeInfo(HarmonyMethod info)
    {
        string dt = info.declaringType != null ? info.declaringType.Name : "?";
        return dt + "." + (info.methodName ?? "?");
    }
}
