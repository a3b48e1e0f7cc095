// Test helper: one run of the example host in a fresh working folder, with its output captured.
// The mod's classes are static and Harmony patches are process-wide, so tests run one at a time.
using System.Reflection;
using System.Text;
using Host;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MadnessBlood.Tests;

public sealed class Session : IDisposable
{
    private readonly StringWriter _out = new();
    private readonly TextWriter _console = Console.Out;
    private readonly string _cwd = Directory.GetCurrentDirectory();
    private bool _quit;

    public string Dir { get; } = Directory.CreateTempSubdirectory("madnessblood-").FullName;
    public string Cfg => Path.Combine(Dir, "UserData", "MelonPreferences.cfg");
    public Game Game { get; }

    /// <param name="cfg">Text of UserData/MelonPreferences.cfg before the start, if any.</param>
    public Session(string cfg = null, bool start = true)
    {
        Directory.SetCurrentDirectory(Dir);
        if (cfg != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
            File.WriteAllText(Cfg, cfg);
        }
        Console.SetOut(_out);
        Game = new Game(boneLib: true);
        if (start) Game.Start();
    }

    /// <summary>Everything printed so far.</summary>
    public string Output => _out.ToString();

    /// <summary>Runs commands and returns what they printed.</summary>
    public string Do(params string[] lines)
    {
        int from = _out.GetStringBuilder().Length;
        foreach (var l in lines) Game.Do(l);
        return _out.ToString().Substring(from);
    }

    public void Quit()
    {
        if (_quit) return;
        _quit = true;
        Game.Quit();
    }

    public void Dispose()
    {
        try
        {
            Quit();
            Game.Level?.Unload();   // its shaders and materials go, as when the game leaves a level
        }
        finally
        {
            Console.SetOut(_console);
            Directory.SetCurrentDirectory(_cwd);
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    /// <summary>A private static field of one of the mod's classes.</summary>
    public static T Field<T>(Type type, string name) =>
        (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
}
