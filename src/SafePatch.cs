/*
 * Applies the Harmony patch methods of a class one at a time and builds field accessors, turning
 * each failure into a logged warning plus a counted failure or a null return instead of an
 * exception. Apply reads each method's Harmony attributes, resolves the target through Resolve,
 * and patches it with its own processor.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace SyneNex
{
    /// <summary>
    /// Applies Harmony patches one by one, each inside its own try. A single
    /// patch whose target moved or disappeared after a game update turns off
    /// (and is reported in the log) instead of killing every patch in the
    /// class with it.
    /// </summary>
    public static class SafePatch
    {
        /// <summary>
        /// FieldRef and StaticFieldRef accept a null sink, but Apply calls it unconditionally and
        /// so needs a non-null one.
        /// </summary>
        public delegate void Logger(string message);

        /// <summary>
        /// Returns how many patch methods were skipped; 0 means every attributed prefix, postfix
        /// and finalizer was applied.
        /// </summary>
        public static int Apply(Harmony harmony, Type patchClass, Logger warn, string name = null)
        {
            if (name == null) name = patchClass.Name;
            int failed = 0;
            // DeclaredOnly limits the scan to methods written in patchClass itself, not inherited
            // ones.
            foreach (MethodInfo m in patchClass.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                                                          | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                var list = HarmonyMethodExtensions.GetFromMethod(m);
                if (list == null || list.Count == 0) continue;
                // Merge combines every Harmony attribute found on the method into one description
                // of the target.
                var info = HarmonyMethod.Merge(list);
                bool prefix = m.GetCustomAttribute<HarmonyPrefix>() != null;
                bool postfix = m.GetCustomAttribute<HarmonyPostfix>() != null;
                bool finalizer = m.GetCustomAttribute<HarmonyFinalizer>() != null;
                // Methods that carry targeting attributes but no prefix, postfix or finalizer
                // marker are skipped without being counted.
                if (!prefix && !postfix && !finalizer) continue;

                // The '?' placeholders keep the log line readable when the attributes leave the
                // type or name unset.
                string loc = (info.declaringType != null ? info.declaringType.Name : "?") + "." + (info.methodName ?? "?");
                try
                {
                    MethodBase target = Resolve(info);
                    if (target == null)
                    {
                        failed++;
                        warn(name + ": " + loc + " not found (game update?) - " + m.Name + " is OFF.");
                        continue;
                    }
                    // Each method gets a separate processor, so a failing Patch call leaves the
                    // patches already applied in place.
                    var processor = harmony.CreateProcessor(target);
                    // Priority and ordering are copied from the attributes so they still apply
                    // when patching by hand.
                    var hm = new HarmonyMethod(m) { priority = info.priority, before = info.before, after = info.after };
                    if (prefix) processor.AddPrefix(hm);
                    if (postfix) processor.AddPostfix(hm);
                    if (finalizer) processor.AddFinalizer(hm);
                    processor.Patch();
                }
                catch (Exception e)
                {
                    failed++;
                    warn(name + ": " + loc + " could not be patched (" + e.GetType().Name + ": " + e.Message + ") - " + m.Name + " is OFF.");
                }
            }
            return failed;
        }

        /// <summary>
        /// AccessTools.FieldRefAccess throws when the field is gone (game
        /// update renamed or removed it). Same rule as patches: a missing
        /// field must not kill the mod. Returns null on failure; callers
        /// check for null.
        /// </summary>
        public static AccessTools.FieldRef<T, F> FieldRef<T, F>(string field, Logger warn)
        {
            try { return AccessTools.FieldRefAccess<T, F>(field); }
            catch (Exception e) { if (warn != null) warn(typeof(T).Name + "." + field + " not found (game update?): " + e.Message); return null; }
        }

        /// <summary>Static-field variant (keep a cache of the FieldRef, call once).</summary>
        public static AccessTools.FieldRef<F> StaticFieldRef<F>(Type type, string field, Logger warn)
        {
            try
            {
                FieldInfo fi = AccessTools.Field(type, field);
                if (fi == null) { if (warn != null) warn(type.Name + "." + field + " not found (game update?)."); return null; }
                // A null returned from AccessTools.Field is handled above, so only an existing
                // field reaches this call.
                return AccessTools.StaticFieldRefAccess<F>(fi);
            }
            catch (Exception e) { if (warn != null) warn(type.Name + "." + field + ": " + e.Message); return null; }
        }

        private static MethodBase Resolve(HarmonyMethod info)
        {
            if (info.declaringType == null) return null;
            // A missing methodType is treated as an ordinary method.
            switch (info.methodType ?? MethodType.Normal)
            {
                case MethodType.Constructor:
                    // The final argument selects instance constructors here, and static ones in
                    // the next case.
                    return AccessTools.Constructor(info.declaringType, info.argumentTypes, false);
                case MethodType.StaticConstructor:
                    return AccessTools.Constructor(info.declaringType, null, true);
                case MethodType.Getter:
                    // Property accessors need a name; without one the target counts as not found.
                    return info.methodName != null ? AccessTools.PropertyGetter(info.declaringType, info.methodName) : null;
                case MethodType.Setter:
                    return info.methodName != null ? AccessTools.PropertySetter(info.declaringType, info.methodName) : null;
                default:
                    if (info.methodName == null) return null;
                    if (info.argumentTypes != null)
                        return AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
                    // No signature given: an overload makes the name
                    // ambiguous, which counts as not found.
                    try { return AccessTools.Method(info.declaringType, info.methodName); }
                    catch (AmbiguousMatchException) { return null; }
            }
        }
    }
}
