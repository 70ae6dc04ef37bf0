// Stand-in for the Jotunn library (its GUID, network attribute, logger and asset loading), which
// can't be had here.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    /// One line to the console for each message, with its level.
    public static class Logger
    {
        public static void LogInfo(object data) { Console.WriteLine("[Info] " + data); }
        public static void LogWarning(object data) { Console.WriteLine("[Warning] " + data); }
        public static void LogError(object data) { Console.WriteLine("[Error] " + data); }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced }

    public enum VersionStrictness { None }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel level, VersionStrictness strictness)
        {
            Level = level;
            Strictness = strictness;
        }

        public CompatibilityLevel Level { get; }
        public VersionStrictness Strictness { get; }
    }

    public static class AssetUtils
    {
        /// Null when the assembly holds no resource of that name. The engine's bundle format is not
        /// read here, so a bundle that is found holds no assets.
        public static AssetBundle LoadAssetBundleFromResources(string bundleName, Assembly resourceAssembly)
        {
            bool found = resourceAssembly.GetManifestResourceNames().Any(n => n == bundleName || n.EndsWith("." + bundleName));
            return found ? new AssetBundle { name = bundleName } : null;
        }
    }
}
