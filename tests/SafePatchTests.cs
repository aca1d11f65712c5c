/*
 * Checks SafePatch against a small Target class: Apply puts each Harmony patch method of a class
 * in place on its own, warns about and counts those that fail, and keeps the rest working;
 * FieldRef and StaticFieldRef read and write fields by name, or give null with a warning.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using SyneNex;
using Xunit;

namespace Tests
{
    public class Target
    {
        public static int s_count = 5;
        public int m_hp = 7;
        public bool m_made;

        /// <summary>
        /// NoInlining keeps the JIT from copying these bodies into callers, where a Harmony patch
        /// would not take effect.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public int Value() { return 1; }
        public string Name { [MethodImpl(MethodImplOptions.NoInlining)] get { return "plain"; } }
        [MethodImpl(MethodImplOptions.NoInlining)] public int Fail() { throw new InvalidOperationException(); }
        // No parameterless overload: Harmony would take that one by itself.
        public void Over(string a) { }
        public void Over(int a) { }
    }

    public static class TargetPatches
    {
        /// <summary>
        /// A postfix that adds 100 to the result, so Value gives 101.
        /// </summary>
        [HarmonyPatch(typeof(Target), nameof(Target.Value)), HarmonyPostfix]
        private static void Add(ref int __result) { __result += 100; }

        [HarmonyPatch(typeof(Target), MethodType.Constructor), HarmonyPostfix]
        private static void Made(Target __instance) { __instance.m_made = true; }

        /// <summary>
        /// A prefix that returns false skips the original getter and keeps the value it set.
        /// </summary>
        [HarmonyPatch(typeof(Target), nameof(Target.Name), MethodType.Getter), HarmonyPrefix]
        private static bool Rename(ref string __result) { __result = "patched"; return false; }

        /// <summary>
        /// Returning null from a finalizer swallows the exception, so t.Fail() in the test returns
        /// normally.
        /// </summary>
        [HarmonyPatch(typeof(Target), nameof(Target.Fail)), HarmonyFinalizer]
        private static Exception Swallow() { return null; }

        [HarmonyPatch(typeof(Target), "Gone"), HarmonyPrefix]
        private static void Missing() { }

        [HarmonyPatch(typeof(Target), nameof(Target.Over)), HarmonyPrefix]
        private static void Ambiguous() { }

        // Harmony refuses a parameter that the target does not have.
        [HarmonyPatch(typeof(Target), nameof(Target.Value)), HarmonyPrefix]
        private static void Broken(int __nosuch) { }
    }

    public class SafePatchTests
    {
        private readonly List<string> m_warnings = new List<string>();

        [Fact]
        public void Apply_PatchesEachMethodAndCountsTheOnesThatFail()
        {
            // Three of the seven patches fail (Missing, Ambiguous and Broken), each with one
            // warning, and the other four must still be in place.
            int failed = SafePatch.Apply(new Harmony("tests.safepatch"), typeof(TargetPatches), m_warnings.Add);

            Assert.Equal(3, failed);
            Assert.Equal(3, m_warnings.Count);
            Assert.Contains(m_warnings, w => w.StartsWith("TargetPatches: Target.Gone not found") && w.EndsWith("Missing is OFF."));
            Assert.Contains(m_warnings, w => w.Contains("Target.Over not found") && w.EndsWith("Ambiguous is OFF."));
            Assert.Contains(m_warnings, w => w.Contains("Target.Value could not be patched") && w.EndsWith("Broken is OFF."));
            var t = new Target();
            Assert.Equal(101, t.Value());
            Assert.True(t.m_made);
            Assert.Equal("patched", t.Name);
            t.Fail();
        }

        [Fact]
        public void FieldRefs_ReadAndWriteFieldsAndAreNullWhenGone()
        {
            var t = new Target();
            // The delegate returns a ref to the field, so assigning to hp(t) writes m_hp.
            var hp = SafePatch.FieldRef<Target, int>("m_hp", m_warnings.Add);
            Assert.Equal(7, hp(t));
            hp(t) = 9;
            Assert.Equal(9, t.m_hp);
            var count = SafePatch.StaticFieldRef<int>(typeof(Target), "s_count", m_warnings.Add);
            count() = 6;
            Assert.Equal(6, Target.s_count);
            Assert.Empty(m_warnings);

            Assert.Null(SafePatch.FieldRef<Target, int>("m_gone", m_warnings.Add));
            Assert.Null(SafePatch.StaticFieldRef<int>(typeof(Target), "s_gone", m_warnings.Add));
            // The warnings come in call order and are compared only up to " (game".
            Assert.Equal(new[] { "Target.m_gone not found", "Target.s_gone not found" }, m_warnings.ConvertAll(w => w.Substring(0, w.IndexOf(" (game"))));
        }
    }
}
