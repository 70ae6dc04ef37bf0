/*
 * Calls game methods by name through reflection, matching only on name, static-ness and argument
 * count. Every miss, thrown exception or result of the wrong type becomes a caller-supplied
 * fallback. Bool, Call, Get and Static resolve through the cached Find, then fill trailing
 * parameters with their declared defaults before invoking. Field does the same for fields through
 * Harmony's Traverse.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Utils;
using UnityEngine;

namespace ShieldBash
{
    // ---------- safe reflection helpers (never break across game versions) ----------
    internal static class Safe
    {
        /// <summary>
        /// Keyed by type, name, argument count and static flag; misses are stored as null, so each
        /// one is searched for and warned about once.
        /// </summary>
        private static readonly Dictionary<string, MethodInfo> _cache = new Dictionary<string, MethodInfo>();

        private static MethodInfo Find(Type t, string name, int argc, bool isStatic)
        {
            string key = t.FullName + "." + name + "/" + argc + (isStatic ? "s" : "");
            MethodInfo m;
            if (_cache.TryGetValue(key, out m)) return m;
            // Walks up the base types and stops at the first class that declares a usable match;
            // DeclaredOnly limits each level's scan to its own methods.
            for (Type c = t; c != null && m == null; c = c.BaseType)
            {
                MethodInfo best = null;
                foreach (MethodInfo x in c.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    if (x.Name != name || x.IsStatic != isStatic || x.IsGenericMethodDefinition) continue;
                    ParameterInfo[] pi = x.GetParameters();
                    if (pi.Length < argc) continue;
                    bool rest = true;
                    // Parameters beyond the supplied count must all have defaults so the call can
                    // be completed without the caller.
                    for (int i = argc; i < pi.Length; i++) if (!pi[i].HasDefaultValue) { rest = false; break; }
                    if (!rest) continue;
                    // Among valid overloads the one with the fewest parameters wins: with one
                    // argument, M(int) beats M(int, bool = false).
                    if (best == null || pi.Length < best.GetParameters().Length) best = x;
                }
                m = best;
            }
            _cache[key] = m;
            if (m == null) Jotunn.Logger.LogWarning("[ShieldBash] Not found in game: " + key + " (using fallback value)");
            return m;
        }

        public static bool Bool(object target, string name, bool fallback)
        {
            if (target == null) return fallback;
            try
            {
                MethodInfo m = Find(target.GetType(), name, 0, false);
                if (m == null) return fallback;
                object r = m.Invoke(target, Defaults(m, new object[0]));
                return r is bool ? (bool)r : fallback;
            }
            catch { return fallback; }
        }

        public static void Call(object target, string name, params object[] firstArgs)
        {
            if (target == null) return;
            object ignored;
            Invoke(target.GetType(), target, name, firstArgs, out ignored);
        }

        public static T Get<T>(object target, string name, T fallback, params object[] firstArgs)
        {
            if (target == null) return fallback;
            object r;
            // A null or differently typed result also yields the fallback, since it fails the is-T
            // test.
            return Invoke(target.GetType(), target, name, firstArgs, out r) && r is T ? (T)r : fallback;
        }

        public static T Static<T>(Type type, string name, T fallback, params object[] firstArgs)
        {
            object r;
            return Invoke(type, null, name, firstArgs, out r) && r is T ? (T)r : fallback;
        }

        private static bool Invoke(Type type, object target, string name, object[] firstArgs, out object result)
        {
            result = null;
            try
            {
                // A null target selects static methods. Parameter types are not checked, so a
                // mismatch surfaces as an exception from Invoke, which is logged and reported as
                // false.
                MethodInfo m = Find(type, name, firstArgs.Length, target == null);
                if (m == null) return false;
                result = m.Invoke(target, Defaults(m, firstArgs));
                return true;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[ShieldBash] " + name + " call failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds the full argument array: the caller's leading values in order, then each
        /// remaining parameter's declared default.
        /// </summary>
        private static object[] Defaults(MethodInfo m, object[] firstArgs)
        {
            ParameterInfo[] pi = m.GetParameters();
            object[] args = new object[pi.Length];
            for (int i = 0; i < pi.Length; i++)
                if (i < firstArgs.Length) args[i] = firstArgs[i];
                else if (pi[i].HasDefaultValue) args[i] = pi[i].DefaultValue;
                else args[i] = pi[i].ParameterType.IsValueType ? Activator.CreateInstance(pi[i].ParameterType) : null;
            return args;
        }

        public static T Field<T>(object target, string name, T fallback) where T : class
        {
            if (target == null) return fallback;
            try
            {
                HarmonyLib.Traverse t = HarmonyLib.Traverse.Create(target).Field(name);
                // A missing field, a null value or a value not of type T all return the fallback.
                return t.FieldExists() ? (t.GetValue() as T ?? fallback) : fallback;
            }
            catch { return fallback; }
        }
    }
}
