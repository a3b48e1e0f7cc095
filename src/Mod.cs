/*
 * The mod's identity: its version, and the assembly attributes by which MelonLoader finds Core
 * and knows which game the mod is for.
 */
using MelonLoader;

[assembly: MelonInfo(typeof(BetterBlood.Core), "MadnessBlood", BetterBlood.Mod.Version, "MadnessBlood")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace BetterBlood;

internal static class Mod
{
    public const string Version = "1.0.0";
}
