/*
 * Stand-in for MelonLoader's mod base, logger and attributes. The host creates the mod it finds
 * through MelonInfo, gives it a Harmony instance and calls its lifecycle. MelonLoader's HarmonyX has
 * UnpatchSelf(); Lib.Harmony has UnpatchAll(id), which the extension below bridges.
 */
using HarmonyLib;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null)
        {
            Developer = developer;
            Name = name;
        }

        public string Developer { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        public HarmonyLib.Harmony HarmonyInstance { get; set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this HarmonyLib.Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }

    /// <summary>Writes each line to standard output under the loaded mod's name.</summary>
    public static class MelonLogger
    {
        /// <summary>Set by the host from the mod's MelonInfo name.</summary>
        public static string Name { get; set; } = "MelonLoader";

        public static void Msg(string txt) => Console.WriteLine($"[{Name}] {txt}");
        public static void Warning(string txt) => Console.WriteLine($"[{Name}] [Warning] {txt}");
        public static void Error(string txt) => Console.WriteLine($"[{Name}] [Error] {txt}");
    }
}
