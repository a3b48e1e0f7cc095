/*
 * Stand-in for MelonLoader and the game running the mod: the example that does the host's part.
 * It loads BoneLib (unless started with --no-bonelib), finds the mod through its MelonInfo
 * attribute, creates it with a Harmony instance and calls its lifecycle; it loads the level and then
 * plays it from typed commands, one a line, from the terminal or piped in. Each frame advances
 * Time, lets the preferences watcher look at the cfg file and calls OnUpdate.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BoneLib.BoneMenu;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host;

public sealed class Game
{
    public const string Help =
        "hit <red|blue|bot|guard|player> <head|chest|arm|leg|hand> <damage> [piercing|blunt|slicing|stabbing|fire|ice|electric]\n" +
        "key <KeyCode>             press a key during the next frame\n" +
        "run <seconds>             play at 60 frames a second\n" +
        "menu [page/.../element] [+|-|on|off]   show the BoneMenu tree, or use an element\n" +
        "edit <Entry> <value>      edit UserData/MelonPreferences.cfg [MadnessBlood] while the game runs\n" +
        "aim <yaw> <pitch>         turn your view (degrees; pitch up is positive)\n" +
        "door <degrees>            swing the door open\n" +
        "scene <name>              load another level\n" +
        "look                      what would be on screen\n" +
        "quit";

    private readonly bool _boneLib;
    private MelonMod _mod;
    private HarmonyLib.Harmony _harmony;
    private readonly List<KeyCode> _keys = new();

    public Level Level { get; private set; }

    public Game(bool boneLib) { _boneLib = boneLib; }

    /// <summary>What MelonLoader does at start-up, then the first level.</summary>
    public void Start()
    {
        MelonPreferences.Reset();
        if (_boneLib) Assembly.Load("BoneLib");
        var asm = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "MadnessBlood.dll"));
        var info = asm.GetCustomAttribute<MelonInfoAttribute>();
        MelonLogger.Name = info.Name;
        Console.WriteLine($"Loading {info.Name} v{info.Version} ({info.SystemType.FullName}) from {Path.GetFileName(asm.Location)}");
        _mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        _harmony = new HarmonyLib.Harmony(info.Name);
        // Only the instance is handed over. MelonLoader also applies the Harmony patch attributes
        // in the mod's assembly (PatchAll) before OnInitializeMelon, unless the assembly opts out.
        _mod.HarmonyInstance = _harmony;
        _mod.OnInitializeMelon();
        _mod.OnLateInitializeMelon();
        LoadScene("Arena", loadingFrames: 0);
    }

    /// <summary>Runs one command; false once the game has quit.</summary>
    public bool Do(string line)
    {
        var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0 || a[0].StartsWith('#')) return true;
        try
        {
            switch (a[0].ToLowerInvariant())
            {
                case "hit": Hit(a); break;
                case "key":
                    _keys.Add(Enum.Parse<KeyCode>(a[1], true));
                    Frames(1);
                    break;
                case "run": Frames((int)MathF.Round(Number(a[1]) * 60f)); break;
                case "menu":
                    if (!_boneLib) Console.WriteLine("BoneLib is not loaded (started with --no-bonelib).");
                    else Menu(line.Trim().Substring(4).Trim());
                    break;
                case "edit": Edit(a[1], string.Join(' ', a.Skip(2))); break;
                case "aim":
                    Level.Camera.transform.localRotation = Quaternion.Euler(-Number(a[2]), Number(a[1]), 0f);
                    Console.WriteLine($"Looking along {Level.Camera.transform.forward}.");
                    break;
                case "door":
                    Level.Door.rotation = Quaternion.AngleAxis(Number(a[1]), Vector3.up);
                    Console.WriteLine($"Door swung to {a[1]} degrees.");
                    break;
                case "scene": LoadScene(a[1], loadingFrames: 90); break;
                case "look": Look(); break;
                case "help": Console.WriteLine(Help); break;
                case "quit": Quit(); return false;
                default: Console.WriteLine("Unknown command. " + Help); break;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException or FormatException or ArgumentException or KeyNotFoundException)
        {
            Console.WriteLine($"Can't do '{line.Trim()}': {e.Message}");
        }
        return true;
    }

    public void Quit()
    {
        _mod.OnDeinitializeMelon();
        MelonPreferences.Save();
        Console.WriteLine($"Quit. Methods still patched by {_harmony.Id}: {_harmony.GetPatchedMethods().Count()}.");
    }

    public void Frames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            Time.Advance(1f / 60f);
            MelonPreferences.Poll();
            Input.SetKeysDown(_keys);
            _keys.Clear();
            // OnUpdate is the only per-frame callback here. MelonLoader also calls OnFixedUpdate,
            // OnLateUpdate and OnGUI on a mod.
            _mod.OnUpdate();
        }
        Input.SetKeysDown(_keys);
    }

    /// <summary>The old level goes, the game keeps running through the loading screen, then the new one is initialised.</summary>
    private void LoadScene(string name, int loadingFrames)
    {
        // The mod is never told the old scene has gone. MelonLoader calls OnSceneWasUnloaded when
        // a scene unloads.
        SceneManager.LoadScene(name);
        Level?.Unload();
        Frames(loadingFrames);
        Level = new Level();
        var scene = SceneManager.GetActiveScene();
        _mod.OnSceneWasLoaded(scene.buildIndex, scene.name);
        _mod.OnSceneWasInitialized(scene.buildIndex, scene.name);
        Console.WriteLine($"Scene '{name}' loaded.");
    }

    /// <summary>An attack from a shooter in front of the target reaches the part's collider, as a bullet's would.</summary>
    private void Hit(string[] a)
    {
        var col = Level.Targets[a[1].ToLowerInvariant()][a[2].ToLowerInvariant()];
        float damage = Number(a[3]);
        var type = a.Length > 4 ? Enum.Parse<AttackType>(a[4], true) : AttackType.Piercing;
        var centre = col.bounds.center;
        var from = a[1] == "player" ? centre + new Vector3(0, 0, 2.5f) : Level.Camera.transform.position;
        var dir = (centre - from).normalized;
        if (!col.Raycast(new Ray(from, dir), out var rh, 20f)) rh = new RaycastHit { point = centre, normal = -dir };
        var attack = new Attack { damage = damage, origin = rh.point, normal = rh.normal, direction = dir, collider = col, attackType = type };

        col.GetComponent<PlayerDamageReceiver>()?.ReceiveAttack(attack);
        col.GetComponent<EnemyDamageReceiver>()?.ReceiveAttack(attack);
        col.GetComponentInParent<SubBehaviourHealth>()?.TakeDamage(attack);
        col.GetComponentInParent<ImpactProperties>()?.ReceiveAttack(attack);

        var root = col.transform.root;
        float hp = root.GetComponent<SubBehaviourHealth>()?.cur_hp ?? root.GetComponent<Enemy_Health>()?.cur_Health ?? root.GetComponent<Health>().curr_Health;
        Console.WriteLine($"Hit {root.name}/{col.name} for {damage} ({type}) at {rh.point}: health {hp}.");
    }

    private static float Number(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Edits the cfg as a user would in a text editor while the game runs.</summary>
    private static void Edit(string entry, string value)
    {
        string path = Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");
        string text = File.Exists(path) ? File.ReadAllText(path) : "";
        var line = new Regex($@"^{Regex.Escape(entry)}\s*=.*$", RegexOptions.Multiline);
        string set = $"{entry} = {value}";
        if (line.IsMatch(text)) text = line.Replace(text, set.Replace("$", "$$"), 1);
        else if (text.Contains("[MadnessBlood]")) text = text.Replace("[MadnessBlood]", "[MadnessBlood]\n" + set);
        else text += $"\n[MadnessBlood]\n{set}\n";
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        Console.WriteLine($"Edited {path}: {set}");
    }

    /// <summary>Each enabled renderer: object, material, shader, vertex and triangle count; identical lines are counted once.</summary>
    private static void Look()
    {
        var lines = new List<string>();
        foreach (var r in Resources.FindObjectsOfTypeAll<MeshRenderer>())
        {
            if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
            var mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
            var mat = r.sharedMaterial;
            string on = r.transform.parent != null ? $" on {r.transform.parent.name}" : "";
            string colour = mesh != null && mesh.colors.Length > 0 ? $"  colour {mesh.colors[0]}" : "";
            lines.Add($"{r.name}{on}  material '{(mat != null ? mat.name : "none")}'  shader '{(mat != null && mat.shader != null ? mat.shader.name : "none")}'" +
                      $"  verts {mesh?.vertexCount ?? 0}  tris {(mesh?.triangles.Length ?? 0) / 3}{colour}");
        }
        foreach (var g in lines.GroupBy(l => l))
            Console.WriteLine(g.Count() > 1 ? $"{g.Key}  x{g.Count()}" : g.Key);
        Console.WriteLine($"{lines.Count} renderers on screen.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Menu(string arg)
    {
        string action = null;
        var parts = arg.Split(' ');
        if (parts.Length > 1 && parts[^1] is "+" or "-" or "on" or "off")
        {
            action = parts[^1];
            arg = string.Join(' ', parts[..^1]);
        }
        if (arg.Length == 0) { Print(Page.Root, ""); return; }

        Element e = Page.Root;
        foreach (var name in arg.Split('/'))
            e = (e as Page)?.Elements.LastOrDefault(x => x.ElementName.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"no menu element '{name}'");
        switch (e)
        {
            case Page p: Print(p, ""); return;
            case FunctionElement f: f.Invoke(); break;
            case BoolElement b: b.SetValue(action == null ? !b.Value : action == "on"); break;
            case FloatElement f when action == "-": f.Decrement(); break;
            case FloatElement f: f.Increment(); break;
            case IntElement i when action == "-": i.Decrement(); break;
            case IntElement i: i.Increment(); break;
        }
        Console.WriteLine($"{e.ElementName}{Value(e)}");
    }

    private static void Print(Page page, string indent)
    {
        foreach (var e in page.Elements)
        {
            Console.WriteLine($"{indent}{e.ElementName}{Value(e)}{(e is Page ? "/" : "")}");
            if (e is Page p) Print(p, indent + "  ");
        }
    }

    private static string Value(Element e) => e switch
    {
        BoolElement b => $" = {(b.Value ? "on" : "off")}",
        FloatElement f => $" = {f.Value:0.###}",
        IntElement i => $" = {i.Value}",
        _ => "",
    };
}

public static class Program
{
    public static void Main(string[] args)
    {
        var game = new Game(boneLib: !args.Contains("--no-bonelib"));
        game.Start();
        string line;
        while ((line = Console.ReadLine()) != null)
            if (!game.Do(line)) return;
        game.Quit();
    }
}
