/*
 * Stand-in for a level of the game, as the example plays it: a room (floor, four walls, ceiling),
 * a kinematic door, a loose physics crate, four NPCs with body-part colliders (red-blooded and
 * organic, blue-surfaced with enemy health, a non-organic robot and a guard with plain health),
 * the player rig with its avatar and a camera, materials on the shaders a URP game has loaded, and
 * a light probe. Built-in shaders outlive a level; the level's own go with it.
 */
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Data;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Host;

public sealed class Level
{
    /// <summary>Shaders built into the engine, alive for the whole run.</summary>
    private static Shader[] _builtIn;

    /// <summary>What the level loaded besides its objects; unloaded with it.</summary>
    private readonly List<Object> _assets = new();
    private readonly Mesh _cube;
    private readonly Dictionary<string, Material> _materials = new();

    /// <summary>Body parts by target ("red", "blue", "bot", "guard", "player") and part name.</summary>
    public Dictionary<string, Dictionary<string, Collider>> Targets { get; } = new();
    public Transform Door { get; private set; }
    public Transform Crate { get; private set; }
    public Camera Camera { get; private set; }

    public Level()
    {
        _builtIn ??= new[]
        {
            new Shader("Sprites/Default", 3000, ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color)),
            new Shader("Unlit/Transparent", 3000, ("_MainTex", ShaderPropertyType.Texture)),
            new Shader("Hidden/InternalErrorShader", 2000),
        };
        _cube = Asset(new Mesh { name = "Cube" });
        _cube.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, -0.5f), new Vector3(-0.5f, 0.5f, -0.5f),
            new Vector3(-0.5f, -0.5f, 0.5f), new Vector3(0.5f, -0.5f, 0.5f), new Vector3(0.5f, 0.5f, 0.5f), new Vector3(-0.5f, 0.5f, 0.5f),
        };
        _cube.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 };
        _cube.RecalculateBounds();

        (string, ShaderPropertyType) T(string n) => (n, ShaderPropertyType.Texture);
        (string, ShaderPropertyType) C(string n) => (n, ShaderPropertyType.Color);
        (string, ShaderPropertyType) F(string n) => (n, ShaderPropertyType.Float);
        (string, ShaderPropertyType) R(string n) => (n, ShaderPropertyType.Range);
        var blend = new[] { F("_Surface"), F("_Blend"), F("_SrcBlend"), F("_DstBlend"), F("_ZWrite"), F("_Cull"), F("_AlphaClip") };
        var lit = Asset(new Shader("Universal Render Pipeline/Lit", 2000,
            new[] { T("_BaseMap"), C("_BaseColor"), T("_BumpMap"), F("_BumpScale"), T("_MetallicGlossMap"), R("_Metallic"),
                    R("_Smoothness"), T("_EmissionMap"), C("_EmissionColor"), T("_ParallaxMap"), R("_Parallax") }.Concat(blend).ToArray()));
        var unlit = Asset(new Shader("Universal Render Pipeline/Unlit", 2000, new[] { T("_BaseMap"), C("_BaseColor") }.Concat(blend).ToArray()));
        var particles = Asset(new Shader("Universal Render Pipeline/Particles/Unlit", 3000,
            new[] { T("_BaseMap"), C("_BaseColor"), R("_SoftParticlesNearFadeDistance"), R("_DistortionStrength"), C("_EmissionColor") }
                .Concat(blend).ToArray()));
        var additive = Asset(new Shader("Legacy Shaders/Particles/Additive", 3000, T("_MainTex"), C("_TintColor")));

        Material Mat(string name, Shader s) => _materials[name] = Asset(new Material(s) { name = name });
        Mat("Floor_Concrete", lit);
        Mat("Wall_Tile", lit);
        Mat("Ceiling_Panel", unlit);
        Mat("Door_Metal", lit);
        Mat("Crate_Wood", lit);
        Mat("Skin", lit);
        Mat("Robot_Metal", lit);
        Mat("Muzzle_Glow", additive);
        Mat("UI_Sprite", _builtIn[0]);
        var spray = Mat("Blood_Spray_Particles", particles);
        var hole = Mat("BulletHole_Decal", unlit);

        Surface("Blood", new Color(1f, 0.08f, 0.08f), spray, hole);
        Surface("Blue Blood", new Color(0.1f, 0.35f, 1f), spray, hole);
        Surface("Metal", new Color(0.6f, 0.6f, 0.6f), null, hole);
        Surface("Avatar Slime", new Color(0.25f, 1f, 0.2f), spray, hole);

        // The room: floor top at y = 0, walls 5 m from the centre, ceiling at 3 m.
        Box("Floor", null, new Vector3(0, -0.1f, 0), new Vector3(10, 0.2f, 10), "Floor_Concrete");
        Box("Wall_North", null, new Vector3(0, 1.5f, 5.1f), new Vector3(10, 3, 0.2f), "Wall_Tile");
        Box("Wall_South", null, new Vector3(0, 1.5f, -5.1f), new Vector3(10, 3, 0.2f), "Wall_Tile");
        Box("Wall_East", null, new Vector3(5.1f, 1.5f, 0), new Vector3(0.2f, 3, 10), "Wall_Tile");
        Box("Wall_West", null, new Vector3(-5.1f, 1.5f, 0), new Vector3(0.2f, 3, 10), "Wall_Tile");
        Box("Ceiling", null, new Vector3(0, 3.1f, 0), new Vector3(10, 0.2f, 10), "Ceiling_Panel");

        Door = Box("Door", null, new Vector3(1.5f, 1.1f, 2.2f), new Vector3(1.2f, 2.2f, 0.08f), "Door_Metal").transform;
        Door.gameObject.AddComponent<Rigidbody>().isKinematic = true;
        Crate = Box("Crate", null, new Vector3(-1.5f, 0.3f, 2.2f), new Vector3(0.6f, 0.6f, 0.6f), "Crate_Wood").transform;
        Crate.gameObject.AddComponent<Rigidbody>();

        Npc("red", "NPC_Red", new Vector3(-1.5f, 0, 1), "Blood", "Skin", puppet: true, organic: true);
        Npc("blue", "NPC_Blue", new Vector3(1.5f, 0, 1), "Blue Blood", "Skin", puppet: false, organic: true);
        Npc("bot", "NPC_Robot", new Vector3(-3.5f, 0, 2.5f), "Metal", "Robot_Metal", puppet: true, organic: false);
        Npc("guard", "NPC_Guard", new Vector3(3.5f, 0, 2.5f), "Blood", "Skin", puppet: false, organic: true, plainHealth: true);
        Player();

        // A dim room, a little brighter from above.
        var probe = new SphericalHarmonicsL2();
        for (int ch = 0; ch < 3; ch++) { probe[ch, 0] = 1.4f; probe[ch, 1] = 0.3f; }
        LightProbes.Probe = probe;
    }

    public void Unload()
    {
        foreach (var a in _assets) Object.Destroy(a);
        LightProbes.Probe = default;
    }

    private T Asset<T>(T a) where T : Object
    {
        _assets.Add(a);
        return a;
    }

    private readonly Dictionary<string, SurfaceData> _surfaces = new();

    private void Surface(string name, Color tint, Material effect, Material decal)
    {
        _surfaces[name] = Asset(new SurfaceData
        {
            name = name, ParicleColorTint = tint,
            impactEffectSpawnable = effect == null ? null : new Spawnable { name = "Impact_" + name.Replace(' ', '_'), material = effect },
            bulletDecalSpawnable = new Spawnable { name = "BulletHole", material = decal },
        });
    }

    private GameObject Box(string name, Transform parent, Vector3 localPos, Vector3 size, string material)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localScale = size;
        go.AddComponent<BoxCollider>();
        go.AddComponent<MeshFilter>().sharedMesh = _cube;
        go.AddComponent<MeshRenderer>().sharedMaterial = _materials[material];
        return go;
    }

    private void Npc(string key, string name, Vector3 at, string surface, string material, bool puppet, bool organic, bool plainHealth = false)
    {
        var root = new GameObject(name);
        root.transform.position = at;
        root.AddComponent<Rigidbody>();
        root.AddComponent<ImpactProperties>().surfaceData = _surfaces[surface];
        Health health = null;
        Enemy_Health enemy = null;
        if (puppet)
        {
            root.AddComponent<PuppetMaster>();
            var sub = root.AddComponent<SubBehaviourHealth>();
            sub.isOrganic = organic;
            sub.cur_hp = 100f;
        }
        else if (plainHealth) health = root.AddComponent<Health>();
        else enemy = root.AddComponent<Enemy_Health>();

        var parts = Targets[key] = new Dictionary<string, Collider>();
        void Part(string part, Vector3 pos, Vector3 size, EnemyDamageReceiver.BodyPart e, PlayerDamageReceiver.BodyPart p)
        {
            var go = Box(part, root.transform, pos, size, material);
            if (enemy != null) { var r = go.AddComponent<EnemyDamageReceiver>(); r.bodyPart = e; r.health = enemy; }
            if (health != null) { var r = go.AddComponent<PlayerDamageReceiver>(); r.bodyPart = p; r.health = health; }
            parts[part.ToLowerInvariant()] = go.GetComponent<BoxCollider>();
        }
        Part("Head", new Vector3(0, 1.6f, 0), new Vector3(0.22f, 0.24f, 0.22f), EnemyDamageReceiver.BodyPart.Head, PlayerDamageReceiver.BodyPart.Head);
        Part("Chest", new Vector3(0, 1.2f, 0), new Vector3(0.42f, 0.55f, 0.26f), EnemyDamageReceiver.BodyPart.Chest, PlayerDamageReceiver.BodyPart.Chest);
        Part("Arm", new Vector3(0.3f, 1.15f, 0), new Vector3(0.12f, 0.55f, 0.12f), EnemyDamageReceiver.BodyPart.Arm, PlayerDamageReceiver.BodyPart.ArmRight);
        Part("Leg", new Vector3(0, 0.47f, 0), new Vector3(0.36f, 0.9f, 0.22f), EnemyDamageReceiver.BodyPart.Leg, PlayerDamageReceiver.BodyPart.Legs);
    }

    private void Player()
    {
        var root = new GameObject("PlayerRig");
        root.transform.position = new Vector3(0, 0, -3);
        root.AddComponent<Rigidbody>();   // the rig is a physics body: blood never stains it
        var avatar = root.AddComponent<Il2CppSLZ.VRMK.Avatar>();
        avatar.surfaceData = _surfaces["Avatar Slime"];
        root.AddComponent<RigManager>()._avatar = avatar;
        var health = root.AddComponent<Player_Health>();
        health._rigManager = root.GetComponent<RigManager>();

        var parts = Targets["player"] = new Dictionary<string, Collider>();
        Collider Part(string name, Vector3 pos, Vector3 size, PlayerDamageReceiver.BodyPart part)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = pos;
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            var r = go.AddComponent<PlayerDamageReceiver>();
            r.bodyPart = part;
            r.health = health;
            return parts[name.ToLowerInvariant()] = box;
        }
        var head = Part("Head", new Vector3(0, 1.6f, 0), new Vector3(0.22f, 0.24f, 0.22f), PlayerDamageReceiver.BodyPart.Head);
        // The body's colliders carry the avatar's surface; the hands have none of their own.
        Part("Chest", new Vector3(0, 1.2f, 0), new Vector3(0.4f, 0.5f, 0.25f), PlayerDamageReceiver.BodyPart.Chest)
            .gameObject.AddComponent<ImpactProperties>().surfaceData = avatar.surfaceData;
        Part("Hand", new Vector3(0.35f, 1.0f, 0.25f), new Vector3(0.09f, 0.1f, 0.18f), PlayerDamageReceiver.BodyPart.Hand);

        var eye = new GameObject("Camera") { tag = "MainCamera" };
        eye.transform.SetParent(head.transform, false);
        Camera = eye.AddComponent<Camera>();
    }
}
