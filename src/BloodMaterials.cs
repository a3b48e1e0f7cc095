/*
 * Builds the droplet and stain blood materials by cloning materials or shaders already in memory,
 * and hands out per-colour copies of the stain material. EnsureReady runs Init at most once until
 * Invalidate resets the Ready and Failed flags. Init indexes one loaded material per shader name
 * and lets Build pick a source for each layer through a chain of settings and ranked shader lists.
 * Configure then rewrites each clone into a transparent, alpha-blended material whose colour comes
 * only from the blood texture. StainFor derives tinted copies from StainMat, and Dump writes a
 * shader report to a text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace BetterBlood;

/// <summary>
/// Builds (once) two materials out of materials and shaders that are already loaded.
///
/// Two layers:
///   DROPLETS - the droplet material, preferring a sprite shader.
///   STAINS   - the stain decal material, lit when possible.
/// Both clone an existing material or shader, override only the texture, and strip
/// keywords that would bring in unwanted behaviour.
/// </summary>
internal static class BloodMaterials
{
    /// <summary>Persistent stain decal material; shared by every wound. Only valid when Ready.</summary>
    public static Material StainMat;
    /// <summary>Persistent droplet material. Only valid when Ready.</summary>
    public static Material DropletMat;

    /// <summary>
    /// Both lit flags come from IsLit on the chosen shader's name.
    /// </summary>
    public static bool StainIsLit;
    public static bool DropletIsLit;

    /// <summary>
    /// Both flags stay false until the first EnsureReady. Failed stops repeated setup after an
    /// exception or a missing shader, and only Invalidate resets the two flags.
    /// </summary>
    public static bool Ready;
    public static bool Failed;

    /// <summary>True when the materials were built in flat-blood mode.</summary>
    public static bool IsFlat { get; private set; }

    /// <summary>
    /// Cleared on every scene change and set by Dump, so DumpIfNeeded writes the file at most once
    /// per scene.
    /// </summary>
    static bool _dumpedThisScene;

    /// <summary>
    /// Returns true once the materials exist. After a failure it returns false at once and does not
    /// retry until Invalidate runs; an exception thrown inside Init is logged and latched as
    /// Failed.
    /// </summary>
    public static bool EnsureReady()
    {
        if (Ready) return true;
        if (Failed) return false;
        try { Init(); }
        catch (Exception e) { MelonLogger.Error("MadnessBlood: material setup failed: " + e); Failed = true; }
        return Ready;
    }

    /// <summary>Called on every scene change: force a fresh material build next time.</summary>
    public static void OnSceneChanged()
    {
        _dumpedThisScene = false;
        Invalidate();
    }

    public static void Invalidate()
    {
        // Only the flags and the per-colour stain cache are reset; DropletMat, StainMat and the
        // dropped per-colour copies stay in use until the next Init replaces and destroys them.
        Ready = false;
        Failed = false;
        _replaced.AddRange(_stainByColor.Values);
        _stainByColor.Clear();
    }

    /// <summary>True while nothing has destroyed the persistent materials.</summary>
    public static bool Healthy()
    {
        // Both materials must pass. A destroyed material, an unsupported shader or a shader
        // replaced by the engine's error shader counts as broken.
        return Ok(DropletMat) && Ok(StainMat);
    }

    static bool Ok(Material m)
    {
        try
        {
            if (m == null) return false;
            Shader sh = m.shader;
            if (sh == null || !sh.isSupported) return false;
            string n = sh.name;
            // An empty name or the error shader's name marks a shader that did not load.
            return !string.IsNullOrEmpty(n) && !n.Contains("InternalErrorShader");
        }
        catch { return false; }
    }

    public static void DumpIfNeeded()
    {
        // Skipped when this scene was already dumped or dumping is off; any failure is ignored.
        if (_dumpedThisScene || !Settings.DumpMaterials.Value) return;
        try { Dump(); } catch { }
    }

    // ------------------------------------------------------------------

    static void Init()
    {
        // Runs first because the droplet and stain textures passed to Build below come from
        // BloodTextures.
        BloodTextures.Build();
        // Emptied here as well, so per-colour copies cloned from an earlier StainMat are not
        // reused with the new one.
        _stainByColor.Clear();

        // Indexed once and shared by both Build calls.
        var byShader = IndexMaterialsByShader();

        // Flat mode passes no material name, which also makes Build skip ShaderOverride, and draws
        // both layers from FlatShaders.
        bool flat = Settings.FlatBlood.Value;
        IsFlat = flat;

        // ---------- droplets
        Material dm = Build("MadnessBlood_Droplets", flat ? "" : Settings.DropletMaterial.Value,
                            flat ? FlatShaders : DropletShaders, byShader,
                            flat ? BloodTextures.DropletFlat : BloodTextures.Droplet, 3001,
                            out bool dLit, out int dRank, flat);
        // ---------- stains
        Material sm = Build("MadnessBlood_Stains", flat ? "" : Settings.StainMaterial.Value,
                            flat ? FlatShaders : StainShaders, byShader,
                            BloodTextures.StainAtlas(Settings.ParsedBloodColor(), flat), 2999,
                            out bool sLit, out int sRank, flat);

        // Queue 3001 for droplets and 2999 for stains puts both past the opaque range and draws
        // stains before droplets. If either layer gets no material, both are given up: Failed is
        // latched and the previous materials stay untouched.
        if (dm == null || sm == null)
        {
            MelonLogger.Error("MadnessBlood: no usable shader found - blood effects disabled. " +
                              "Check UserData/MadnessBlood/materials.txt and set ShaderOverride.");
            Failed = true;
            return;
        }

        // The materials the new pair replaces, and the per-colour copies Invalidate dropped, are
        // destroyed; the callers move the renderer and stains onto the new pair in the same frame.
        _replaced.Add(DropletMat); _replaced.Add(StainMat);
        foreach (Material old in _replaced) if (old != null) UnityEngine.Object.Destroy(old);
        _replaced.Clear();

        // The fields are written only after both builds succeed, so a half-built pair is never
        // published. Each rank is the matching index in its shader list, 99 for the fallback, or 0
        // when an override or named material was used.
        DropletMat = dm; DropletIsLit = dLit;
        _dropletRank = dRank;
        StainMat = sm; StainIsLit = sLit;
        _stainRank = sRank;
        MelonLogger.Msg($"MadnessBlood: droplets -> '{dm.shader.name}' (lit={dLit}), stains -> '{sm.shader.name}' (lit={sLit})" +
                        (flat ? " [flat blood]" : "") + ".");

        Ready = true;
        // Init ignores _dumpedThisScene here, so every rebuild rewrites the file while dumping is
        // on.
        if (Settings.DumpMaterials.Value) Dump();
    }

    /// <summary>
    /// Clones a material for our use. <paramref name="forcedName"/>, when set, takes the
    /// material with exactly that name; otherwise the ranked shader list decides, and any
    /// remaining transparent-queue material whose shader is not banned is accepted as a last resort.
    /// </summary>
    static Material Build(string name, string forcedName, string[] ranked,
                          Dictionary<string, Material> byShader, Texture2D tex, int queue, out bool lit, out int rank, bool flat)
    {
        // Defaults for the override and named-material paths, which return without setting a rank.
        lit = false; rank = 0;

        // ShaderOverride is tried first and is skipped in flat mode. If the named shader is
        // neither on a loaded material nor found by Shader.Find, a warning is logged and the next
        // step runs.
        if (!flat && !string.IsNullOrWhiteSpace(Settings.ShaderOverride.Value))
        {
            string want = Settings.ShaderOverride.Value.Trim();
            var m = FromShader(name, want, byShader, tex, queue, out lit);
            if (m != null) return m;
            MelonLogger.Warning($"MadnessBlood: ShaderOverride '{want}' not found, using automatic choice.");
        }

        // The named material must match exactly after trimming, and it is cloned without the Ok
        // check.
        if (!string.IsNullOrWhiteSpace(forcedName))
        {
            Material src = FindByName(forcedName.Trim());
            if (src != null)
            {
                var m = new Material(src) { name = name };
                Configure(m, tex, queue);
                lit = IsLit(m.shader);
                return m;
            }
            MelonLogger.Warning($"MadnessBlood: material '{forcedName}' not found, using automatic choice.");
        }

        // 1) ranked shaders, preferring an existing material that uses them
        for (int i = 0; i < ranked.Length; i++)
        {
            // The first index that yields a material wins and becomes the rank. For example, if
            // the first two stain shaders cannot be found but the third can, rank is 2.
            var m = FromShader(name, ranked[i], byShader, tex, queue, out lit);
            if (m != null) { rank = i; return m; }
        }

        // 2) any shader that is not banned and sits in a transparent queue.
        foreach (var kv in byShader)
        {
            // Last resort: the first non-banned shader whose example material sits at queue 2500
            // or above. The dictionary's enumeration order decides which shader that is.
            if (Banned(kv.Key)) continue;
            if (kv.Value.renderQueue < 2500) continue;
            MelonLogger.Warning($"MadnessBlood: {name} falling back to unknown shader '{kv.Key}'.");
            var m = new Material(kv.Value) { name = name };
            Configure(m, tex, queue);
            lit = IsLit(m.shader);
            rank = 99;
            return m;
        }

        // Null only when every step found nothing; Init treats that as failure.
        return null;
    }

    static Material FromShader(string name, string shaderName, Dictionary<string, Material> byShader,
                               Texture2D tex, int queue, out bool lit)
    {
        lit = false;
        Material m;
        // A loaded material using this shader is cloned only if it passes Ok. Otherwise a bare
        // material is made from Shader.Find, and when that finds nothing no material is produced.
        if (byShader.TryGetValue(shaderName, out Material found) && Ok(found))
            m = new Material(found) { name = name };
        else
        {
            Shader s = Shader.Find(shaderName);
            if (s == null) return null;
            m = new Material(s) { name = name };
        }
        Configure(m, tex, queue);
        lit = IsLit(m.shader);
        return m;
    }

    // ------------------------------------------------------------------

    static void Configure(Material mat, Texture2D tex, int queue)
    {
        // Each keyword is disabled in its own try, so one throw does not stop the rest.
        foreach (string k in BadKeywords)
        {
            try { mat.DisableKeyword(k); } catch { }
        }

        // force Surface = Transparent + standard blend / ZWrite States
        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        try { mat.SetOverrideTag("RenderType", "Transparent"); } catch { }
        // SetF skips properties the shader lacks, so this block works on shaders without these
        // controls. Colour blends SrcAlpha over OneMinusSrcAlpha and alpha blends One over
        // OneMinusSrcAlpha. Depth writes, alpha clipping and culling are all off, so both faces
        // render.
        SetF(mat, "_Surface", 1f); SetF(mat, "_Blend", 0f); SetF(mat, "_BlendOp", 0f);
        SetF(mat, "_SrcBlend", (float)BlendMode.SrcAlpha);
        SetF(mat, "_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
        SetF(mat, "_SrcBlendAlpha", (float)BlendMode.One);
        SetF(mat, "_DstBlendAlpha", (float)BlendMode.OneMinusSrcAlpha);
        SetF(mat, "_ZWrite", 0f); SetF(mat, "_AlphaClip", 0f); SetF(mat, "_Cull", 0f);

        // Zero effect properties, black out emission and set the main colour properties to
        // white so only our texture and any tint applied later decide the colour.
        Shader sh = mat.shader;
        int count = 0;
        // If the property query throws, count stays 0 and the loop is skipped; the fallback after
        // the loop still assigns the texture.
        try { count = sh.GetPropertyCount(); } catch { }
        bool texSet = false;
        for (int i = 0; i < count; i++)
        {
            string pn; ShaderPropertyType t;
            try { pn = sh.GetPropertyName(i); t = sh.GetPropertyType(i); } catch { continue; }
            // Names are lower-cased so all the matching below ignores case.
            string l = pn.ToLowerInvariant();

            // Every texture slot other than the main one is emptied, normal and mask maps
            // included. The metallic/gloss slots are refilled after the loop.
            if (t == ShaderPropertyType.Texture)
            {
                // only the main albedo/sprite slot gets our diffuse texture; the rest are nulled
                if (IsMainTex(l))
                {
                    mat.SetTexture(pn, tex); mat.SetTextureScale(pn, Vector2.one); mat.SetTextureOffset(pn, Vector2.zero);
                    texSet = true;
                }
                else mat.SetTexture(pn, null);
            }
            else if (t == ShaderPropertyType.Color)
            {
                // Emission colours go black. Only the four listed main colour names are reset to
                // white, and any other colour property keeps the template's value.
                if (l.Contains("emiss")) mat.SetColor(pn, Color.black);
                else if (l == "_basecolor" || l == "_color" || l == "_tintcolor" || l == "_maincolor")
                    mat.SetColor(pn, Color.white);
            }
            else if (t == ShaderPropertyType.Float || t == ShaderPropertyType.Range)
            {
                // The checks run in order, so a name containing both "emiss" and "smooth" is
                // zeroed rather than set to 0.82.
                if (l.Contains("parallax") || l.Contains("height") || l.Contains("distort") ||
                    l.Contains("soft") || l.Contains("fade") || l.Contains("emiss") ||
                    l.Contains("flipbook") || l.Contains("metal")) mat.SetFloat(pn, 0f);
                // consistent wet look whatever template we cloned from
                else if (l.Contains("smooth") || l.Contains("gloss")) mat.SetFloat(pn, 0.82f);
                else if (l.Contains("bumpscale") || l.Contains("normalstrength")) mat.SetFloat(pn, 0f);
            }
        }
        // Point every MAS/metallic-gloss slot at a small non-metallic, glossy mask.
        foreach (string pn in new[] { "_MetallicSmoothness", "_MetallicGlossMap", "_MASMap", "_MAS" })
        {
            // Runs after the loop that nulled these slots, and every material shares the single
            // WetMas texture.
            if (mat.HasProperty(pn)) mat.SetTexture(pn, WetMas());
        }

        SetF(mat, "_AlphaCutoff", 0.35f);
        // Reached when no property matched the main-texture names. _BaseMap and _MainTex are tried
        // through HasProperty, and if neither exists mainTexture is set directly.
        if (!texSet)
        {
            foreach (string pn in new[] { "_BaseMap", "_MainTex" })
            {
                if (mat.HasProperty(pn)) { mat.SetTexture(pn, tex); texSet = true; }
            }
            if (!texSet) mat.mainTexture = tex;
        }

        // Set last, so it overrides whatever queue the template or shader carried.
        mat.renderQueue = queue;
        mat.enableInstancing = true;
        mat.hideFlags = HideFlags.DontUnloadUnusedAsset;   // owned resource: survive unused-asset cleanup
    }

    /// <summary>
    /// Per-colour decal material for the stain layer. Cached by colour; once the cache holds
    /// 24 entries, an existing material is reused instead of creating a new one.
    /// </summary>
    public static Material StainFor(Color blood)
    {
        // Null until Init has produced StainMat.
        if (StainMat == null) return null;
        // Colours that produce the same key share one material.
        int key = BloodTextures.Key(blood);
        // A cached material that the engine has destroyed compares equal to null, so it is
        // rebuilt.
        if (_stainByColor.TryGetValue(key, out Material mat) && mat != null)
            return mat;

        // Once 24 entries exist, the first non-null cached material is returned, so its colour can
        // differ from the one asked for. If every entry was destroyed, a new material is still
        // made and added.
        if (_stainByColor.Count >= 24)
        {
            foreach (Material existing in _stainByColor.Values)
            {
                if (existing != null) return existing;
            }
        }

        // Cloning StainMat keeps all of Configure's settings; only the main texture is swapped for
        // this colour's atlas, in the current flat or normal style.
        mat = new Material(StainMat) { name = "MadnessBlood_Stains_" + key.ToString() };
        SetMainTexture(mat, BloodTextures.StainAtlas(blood, IsFlat));
        mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
        _stainByColor[key] = mat;
        return mat;
    }

    static void SetMainTexture(Material mat, Texture2D tex)
    {
        // Uses the same main-slot rule as Configure but leaves other slots alone. Each property
        // has its own try, so one failure does not skip the rest.
        bool set = false;
        int count = 0; try { count = mat.shader.GetPropertyCount(); } catch { }
        for (int i = 0; i < count; i++)
        {
            try
            {
                if (mat.shader.GetPropertyType(i) != ShaderPropertyType.Texture) continue;
                string pn = mat.shader.GetPropertyName(i);
                if (!IsMainTex(pn.ToLowerInvariant())) continue;
                mat.SetTexture(pn, tex); set = true;
            }
            catch { }
        }
        if (!set) mat.mainTexture = tex;
    }

    static Texture2D _wetMas;

    /// <summary>
    /// Made once and kept for the whole session; it is not rebuilt on scene change. It is a 4x4
    /// RGBA32 texture without mipmaps, in linear space, and all 16 pixels hold the same value.
    /// </summary>
    static Texture2D WetMas()
    {
        if (_wetMas != null) return _wetMas;
        var t = new Texture2D(4, 4, TextureFormat.RGBA32, false, true)
        {
            name = "MadnessBlood_WetMAS"
        };
        _wetMas = t;
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32> px = new(16);
        for (int i = 0; i < 16; i++)
        {
            px[i] = new Color32(0, byte.MaxValue, 225, 225);
        }
        t.SetPixels32(px);
        // Uploads the pixels without generating mipmaps and keeps the texture readable.
        t.Apply(false, false);
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return t;
    }

    /// <summary>
    /// Expects an already lower-cased name; these eight names count as the main albedo slot.
    /// </summary>
    static bool IsMainTex(string l)
        => l == "_basemap" || l == "_maintex" || l == "_albedo" || l == "_albedomap"
           || l == "_basecolormap" || l == "_decaltex" || l == "_decalmap" || l == "_basetex";

    // ------------------------------------------------------------------

    /// <summary>Stain shaders, first match wins.</summary>
    static readonly string[] StainShaders =
    {
        "SLZ/Decal Lit Parallax",
        "SLZ/Lit MAS Transparent",
        "Universal Render Pipeline/Particles/Unlit (Particles)",
        "Universal Render Pipeline/Particles/Unlit",
        "Sprites/Default",
    };

    /// <summary>Droplet shaders, first match wins; the sprite shader is preferred.</summary>
    static readonly string[] DropletShaders =
    {
        "Sprites/Default",
        "Universal Render Pipeline/Particles/Unlit (Particles)",
        "Universal Render Pipeline/Particles/Unlit",
        "Sprites/Default",
        "SLZ/Lit MAS Transparent",
    };

    /// <summary>Unlit shaders used for both layers in flat-blood mode, first match wins.</summary>
    static readonly string[] FlatShaders =
    {
        "Sprites/Default",
        "Universal Render Pipeline/Unlit",
        "Universal Render Pipeline/Particles/Unlit (Particles)",
        "Unlit/Transparent",
    };

    /// <summary>
    /// Banned matches these against the lower-cased shader name as substrings. An entry with a
    /// trailing space or slash matches only where that character follows.
    /// </summary>
    static readonly string[] BannedShaderWords =
    {
        "additive", "add ", "hdradd", "mod2x", "distort", "skybox", "glow", "emiss",
        "hologram", "laser", "forcefield", "highlight", "star", "falloff", "error", "hidden/"
    };

    /// <summary>keywords that would drag in unwanted behaviour when inherited</summary>
    static readonly string[] BadKeywords =
    {
        "_SOFTPARTICLES_ON", "_FADING_ON", "_CAMERAFADING_ON", "_DISTORTION_ON",
        "_FLIPBOOKBLENDING_ON", "_FLIPBOOK_BLENDING", "_EMISSION", "_NORMALMAP",
        "_PARALLAXMAP", "_ALPHAMODULATE_ON", "_ALPHAPREMULTIPLY_ON", "_ADDITIVE_ON",
        "_ALPHATEST_ON"
    };

    /// <summary>
    /// One example material per loaded shader name. Cloning an existing material keeps its
    /// settings instead of guessing what a shader needs.
    /// </summary>
    static Dictionary<string, Material> IndexMaterialsByShader()
    {
        // Ordinal comparison keeps names that differ only in case apart. FindObjectsOfTypeAll
        // covers every loaded material, including ones the scene does not use, and the first
        // material met for each shader name is kept.
        var d = new Dictionary<string, Material>(StringComparer.Ordinal);
        foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
        {
            if (m == null) continue;
            try
            {
                Shader s = m.shader;
                if (s == null) continue;
                string sn = s.name;
                if (!d.ContainsKey(sn)) d[sn] = m;
            }
            catch { }
        }
        return d;
    }

    /// <summary>True for any shader whose name contains a banned word.</summary>
    static bool Banned(string shaderName)
    {
        string l = shaderName.ToLowerInvariant();
        foreach (string w in BannedShaderWords)
            if (l.Contains(w)) return true;
        return false;
    }

    static Material FindByName(string name)
    {
        // A linear scan over all loaded materials that returns the first exact name match.
        foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
            if (m != null && m.name == name) return m;
        return null;
    }

    static bool IsLit(Shader s)
    {
        // A name containing "unlit" is never lit, and one with "lit" but no "unlit" is. For
        // example, a sprite shader with neither word counts as unlit.
        string n = s.name.ToLowerInvariant();
        return n.Contains("lit") && !n.Contains("unlit");
    }

    /// <summary>
    /// Writes the value only if the shader declares the property, so missing properties are skipped
    /// silently.
    /// </summary>
    static void SetF(Material m, string p, float v) { if (m.HasProperty(p)) m.SetFloat(p, v); }

    // ------------------------------------------------------------------

    static void Dump()
    {
        // Marked before writing, so a failed dump is not retried in this scene.
        _dumpedThisScene = true;
        try
        {
            string dir = Path.Combine(MelonEnvironment.UserDataDirectory, "MadnessBlood");
            Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            sb.AppendLine("MadnessBlood material dump - scene: " + SceneManager.GetActiveScene().name);
            sb.AppendLine("Put a shader name below into ShaderOverride, or a material name into DropletMaterialName / StainMaterialName.");
            sb.AppendLine();

            // The chosen section appears only when the materials have been built.
            if (Ready)
            {
                sb.AppendLine("[chosen]");
                Describe(sb, "droplets", DropletMat);
                Describe(sb, "stains", StainMat);
                sb.AppendLine();
            }

            sb.AppendLine("[one material per shader]  shader | example material | queue | banned");
            foreach (var kv in IndexMaterialsByShader())
            {
                // Only names starting with exactly "Hidden/" are skipped here; banned shaders are
                // still listed, with a marker.
                if (kv.Key.StartsWith("Hidden/")) continue;
                sb.AppendLine($"{kv.Key} | {kv.Value.name} | {kv.Value.renderQueue} | {(Banned(kv.Key) ? "banned" : "")}");
            }
            sb.AppendLine();

            sb.AppendLine("[materials with blood/gore/decal/splat in the name]");
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null) continue;
                try
                {
                    string n = m.name.ToLowerInvariant();
                    if (n.Contains("blood") || n.Contains("gore") || n.Contains("decal") || n.Contains("splat"))
                        sb.AppendLine($"{m.name} | {(m.shader != null ? m.shader.name : "<null>")} | {m.renderQueue}");
                }
                catch { }
            }

            // Overwrites the previous report every time.
            File.WriteAllText(Path.Combine(dir, "materials.txt"), sb.ToString());
        }
        catch (Exception e) { MelonLogger.Warning("MadnessBlood: material dump failed: " + e.Message); }
    }

    static void Describe(StringBuilder sb, string label, Material m)
    {
        sb.AppendLine($"{label}: shader '{m.shader.name}', queue {m.renderQueue}, keywords [{string.Join(" ", m.shaderKeywords)}]");
        int count = 0; try { count = m.shader.GetPropertyCount(); } catch { }
        for (int i = 0; i < count; i++)
        {
            try
            {
                string pn = m.shader.GetPropertyName(i);
                ShaderPropertyType t = m.shader.GetPropertyType(i);
                // The texture branch uses the engine's object truth test, so a destroyed or
                // missing texture prints "null". Types not listed, such as Float and Range, are
                // read with GetFloat.
                string val = t switch
                {
                    ShaderPropertyType.Texture => m.GetTexture(pn) ? m.GetTexture(pn).name : "null",
                    ShaderPropertyType.Color => m.GetColor(pn).ToString(),
                    ShaderPropertyType.Vector => m.GetVector(pn).ToString(),
                    _ => m.GetFloat(pn).ToString("0.###")
                };
                sb.AppendLine($"    {pn} ({t}) = {val}");
            }
            catch { }
        }
    }

    /// <summary>
    /// Keyed by BloodTextures.Key and emptied by both Init and Invalidate.
    /// </summary>
    static readonly Dictionary<int, Material> _stainByColor = new Dictionary<int, Material>();
    /// <summary>Per-colour copies dropped by Invalidate, destroyed by the next successful Init.</summary>
    static readonly List<Material> _replaced = new List<Material>();
    static int _stainRank = int.MaxValue, _dropletRank = int.MaxValue;
}
