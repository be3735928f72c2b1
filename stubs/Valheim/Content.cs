// Stand-in for the game's content and its world start. The prefabs and items that the plugin looks
// up by name are made here in code, each with the components the game gives it that the plugin
// reads; the art is blank (cubes and 2x2 textures). GameWorld.Start does what the game does at
// load: network, ObjectDB, ZNetScene, the console, and the local player with the main camera.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

public static class GameWorld
{
    public static Player Player { get; private set; }
    public static Terminal Terminal { get; private set; }
    public static ZNet Net { get; private set; }
    private static GameObject s_holder;

    public static void Start()
    {
        new ZDOMan(1);
        Net = new GameObject("ZNet").AddComponent<ZNet>();
        Content.Build(Holder());
        var db = Waking<ObjectDB>("ObjectDB", d => d.m_items = new List<GameObject>(Content.Items));
        var zs = Waking<ZNetScene>("ZNetScene", z => z.m_prefabs = new List<GameObject>(Content.Prefabs));
        Terminal = new GameObject("Console").AddComponent<Terminal>();
        var go = new GameObject("Player");
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        Player = go.AddComponent<Player>();
        var body = new GameObject("body") { layer = go.layer };
        body.transform.SetParent(go.transform, false);
        var capsule = body.AddComponent<CapsuleCollider>(); capsule.center = new Vector3(0f, 0.9f, 0f); capsule.height = 1.8f; capsule.radius = 0.3f;
        var eye = new GameObject("Eye");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.transform.SetParent(eye.transform, false);
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();
        Player.m_eye = eye.transform;
        Player.m_localPlayer = Player;
        Loop.RunStarts();
    }

    // Aims the player's eye (and camera) at a point: the body turns, the eye pitches.
    public static void Look(Vector3 point)
    {
        var flat = point - Player.transform.position; flat.y = 0f;
        if (flat.sqrMagnitude > 1e-8f) Player.transform.rotation = Quaternion.LookRotation(flat);
        Player.m_eye.rotation = Quaternion.LookRotation(point - Player.m_eye.position);
    }

    internal static Transform Holder()
    {
        if (s_holder == null) { s_holder = new GameObject("GamePrefabs"); s_holder.SetActive(false); }
        return s_holder.transform;
    }

    // A scene object whose serialized fields are set before it wakes.
    private static T Waking<T>(string name, Action<T> setup) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        var c = go.AddComponent<T>();
        setup(c);
        go.SetActive(true);
        return c;
    }
}

public static class Content
{
    public static readonly List<GameObject> Items = new List<GameObject>();
    public static readonly List<GameObject> Prefabs = new List<GameObject>();
    private static Transform s_holder;
    private static Mesh s_cube;
    private static Material s_wood, s_stone, s_straw;

    private static KeyValuePair<string, ShaderPropertyType> P(string n, ShaderPropertyType t) { return new KeyValuePair<string, ShaderPropertyType>(n, t); }

    internal static void Build(Transform holder)
    {
        if (Prefabs.Count > 0) return;
        s_holder = holder;
        s_cube = Cube();
        var shader = new Shader("Custom/Piece", P("_MainTex", ShaderPropertyType.Texture), P("_BumpMap", ShaderPropertyType.Texture),
            P("_BumpScale", ShaderPropertyType.Float), P("_Color", ShaderPropertyType.Color), P("_Cutoff", ShaderPropertyType.Range),
            P("_ValueNoise", ShaderPropertyType.Float), P("_ValueNoiseVertex", ShaderPropertyType.Float), P("_TriplanarMap", ShaderPropertyType.Float),
            P("_MetallicTex", ShaderPropertyType.Texture), P("_AddSnow", ShaderPropertyType.Int), P("_RippleDistance", ShaderPropertyType.Float));
        s_wood = Mat(shader, "woodwall", 0f);
        s_stone = Mat(shader, "stonewall", 1f);
        s_straw = Mat(shader, "RoofStraw", 0f);

        var wood = Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50);
        Item("Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 50);
        var coal = Item("Coal", "$item_coal", ItemDrop.ItemData.ItemType.Material, 50);
        var raw = Item("RawMeat", "$item_meat_raw", ItemDrop.ItemData.ItemType.Material, 20);
        var cooked = Item("CookedMeat", "$item_meat_cooked", ItemDrop.ItemData.ItemType.Consumable, 20);
        var hammer = Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1);
        Gear("ShieldWood", "$item_shield_wood", ItemDrop.ItemData.ItemType.Shield, 3);
        Gear("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0);
        Gear("Battleaxe", "$item_battleaxe", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 0);
        var table = hammer.AddComponent<PieceTable>();
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

        var menu = table.m_pieces;
        menu.Add(Piece("woodwall", "$piece_woodwall", s_wood, new Vector3(2f, 2f, 0.2f), WearNTear.MaterialType.Wood));
        menu.Add(Piece("stone_wall_1x1", "$piece_stonewall", s_stone, new Vector3(1f, 1f, 1f), WearNTear.MaterialType.Stone));
        menu.Add(Piece("stone_floor_2x2", "$piece_stonefloor", s_stone, new Vector3(2f, 0.25f, 2f), WearNTear.MaterialType.Stone));
        menu.Add(Piece("wood_floor", "$piece_woodfloor", s_wood, new Vector3(2f, 0.1f, 2f), WearNTear.MaterialType.Wood));
        menu.Add(Piece("wood_roof", "$piece_woodroof", s_straw, new Vector3(2f, 0.2f, 2f), WearNTear.MaterialType.Wood));
        menu.Add(Piece("wood_roof_45", "$piece_woodroof45", s_straw, new Vector3(2f, 0.2f, 2f), WearNTear.MaterialType.Wood));
        menu.Add(Piece("wood_pole2", "$piece_woodpole", s_wood, new Vector3(0.2f, 2f, 0.2f), WearNTear.MaterialType.Wood));
        menu.Add(Piece("wood_beam", "$piece_woodbeam", s_wood, new Vector3(2f, 0.2f, 0.2f), WearNTear.MaterialType.Wood));
        menu.Add(Piece("stone_stair", "$piece_stonestair", s_stone, new Vector3(1f, 1f, 2f), WearNTear.MaterialType.Stone));
        menu.Add(Piece("wood_stair", "$piece_woodstair", s_wood, new Vector3(1f, 1f, 2f), WearNTear.MaterialType.Wood));
        var gate = Piece("wood_gate", "$piece_woodgate", s_wood, new Vector3(2f, 2f, 0.2f), WearNTear.MaterialType.Wood);
        gate.AddComponent<Door>().m_name = "$piece_woodgate";
        menu.Add(gate);
        var door = Piece("wood_door", "$piece_wooddoor", s_wood, new Vector3(1f, 2f, 0.1f), WearNTear.MaterialType.Wood);
        door.AddComponent<Door>().m_name = "$piece_wooddoor";
        menu.Add(door);
        var torch = Piece("piece_walltorch", "$piece_walltorch", s_wood, new Vector3(0.1f, 0.6f, 0.1f), WearNTear.MaterialType.Wood);
        Fire(torch, wood, 0.7f);
        menu.Add(torch);
        var pit = Piece("fire_pit", "$piece_fire", s_stone, new Vector3(1.5f, 0.3f, 1.5f), WearNTear.MaterialType.Stone);
        Fire(pit, wood, 0.3f);
        menu.Add(pit);
        var bed = Piece("bed", "$piece_bed", s_wood, new Vector3(1f, 0.5f, 2f), WearNTear.MaterialType.Wood);
        bed.AddComponent<Bed>().m_spawnPoint = Child(bed, "spawnpoint", new Vector3(0f, 0.5f, 0f)).transform;
        menu.Add(bed);
        var chest = Piece("piece_chest_wood", "$piece_chest_wood", s_wood, new Vector3(1f, 0.6f, 0.6f), WearNTear.MaterialType.Wood);
        var container = chest.AddComponent<Container>(); container.m_name = "$piece_chest_wood"; container.m_width = 5; container.m_height = 2;
        menu.Add(chest);
        var stand = Piece("itemstand", "$piece_itemstand", s_wood, new Vector3(0.6f, 0.6f, 0.1f), WearNTear.MaterialType.Wood);
        var itemStand = stand.AddComponent<ItemStand>();
        itemStand.m_attachOther = Child(stand, "attach_other", new Vector3(0f, 0.3f, 0.1f)).transform;
        itemStand.m_supportedTypes.Add(ItemDrop.ItemData.ItemType.Trophy);
        menu.Add(stand);
        menu.Add(Piece("piece_table", "$piece_table", s_wood, new Vector3(2f, 1f, 1f), WearNTear.MaterialType.Wood));
        var chair = Piece("piece_chair", "$piece_chair", s_wood, new Vector3(0.6f, 0.5f, 0.6f), WearNTear.MaterialType.Wood);
        var seat = chair.AddComponent<Chair>();
        seat.m_name = "$piece_chair";
        seat.m_attachPoint = Child(chair, "attachpoint", new Vector3(0f, 0.38f, 0f)).transform;
        menu.Add(chair);

        menu.Add(Station("piece_workbench", "$piece_workbench", new Vector3(2f, 1f, 1f), false));
        menu.Add(Station("piece_stonecutter", "$piece_stonecutter", new Vector3(1f, 1f, 1f), false));
        menu.Add(Station("piece_cauldron", "$piece_cauldron", new Vector3(0.8f, 0.8f, 0.8f), true));
        var cooking = Piece("piece_cookingstation", "$piece_cookingstation", s_wood, new Vector3(1.2f, 0.1f, 0.3f), WearNTear.MaterialType.Wood);
        var cs = cooking.AddComponent<CookingStation>();
        cs.m_name = "$piece_cookingstation";
        var slots = new List<Transform>();
        for (int i = 0; i < 2; i++)
        {
            var s = Child(cooking, "slot" + i, new Vector3(-0.3f + 0.6f * i, 0.6f, 0f));
            s.AddComponent<MeshFilter>().sharedMesh = s_cube; s.AddComponent<MeshRenderer>().sharedMaterial = s_wood;
            s.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.05f, 0.2f);
            slots.Add(s.transform);
        }
        cs.m_slots = slots.ToArray();
        cs.m_fireCheckPoints = new[] { cooking.transform };
        cs.m_overCookedItem = coal.GetComponent<ItemDrop>();
        cs.m_conversion.Add(new CookingStation.ItemConversion { m_from = raw.GetComponent<ItemDrop>(), m_to = cooked.GetComponent<ItemDrop>(), m_cookTime = 25f });
        menu.Add(cooking);
        menu.Add(Raft());
        var bench = menu.Find(p => p.name == "piece_workbench").GetComponent<CraftingStation>();
        // Every piece that is not a station gets the workbench as its station, including the fire
        // pit, which needs none in the game.
        foreach (var p in menu) { if (p.GetComponent<CraftingStation>() == null) p.GetComponent<Piece>().m_craftingStation = bench; Prefabs.Add(p); }
        Prefabs.AddRange(Items);
    }

    private static Material Mat(Shader shader, string name, float triplanar)
    {
        var m = new Material(shader) { name = name };
        var tex = new Texture2D(2, 2) { name = name + "_d" };
        m.SetTexture("_MainTex", tex); m.SetColor("_Color", Color.white); m.SetFloat("_BumpScale", 1f); m.SetFloat("_Cutoff", 0.5f);
        m.SetFloat("_ValueNoise", 0.5f); m.SetFloat("_ValueNoiseVertex", 0.2f); m.SetFloat("_TriplanarMap", triplanar);
        m.SetInt("_AddSnow", 1); m.SetFloat("_RippleDistance", 0.1f);
        m.EnableKeyword("_PARALLAXMAP"); m.EnableKeyword("_ADDSNOW_ON"); m.EnableKeyword("_VALUENOISEVERTEX_ON");
        return m;
    }

    private static Mesh Cube()
    {
        var m = new Mesh { name = "cube" };
        var v = new List<Vector3>();
        for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f));
        m.SetVertices(v);
        m.SetTriangles(new List<int> { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
        m.RecalculateBounds();
        return m;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        var c = new GameObject(name) { layer = parent.layer };
        c.transform.SetParent(parent.transform, false);
        c.transform.localPosition = local;
        return c;
    }

    // A visible box standing on the origin: a mesh child, a box collider child and snap points at
    // its corners.
    private static void Body(GameObject go, Material mat, Vector3 size)
    {
        var visual = Child(go, "new", new Vector3(0f, size.y * 0.5f, 0f));
        visual.transform.localScale = size;
        visual.AddComponent<MeshFilter>().sharedMesh = s_cube;
        visual.AddComponent<MeshRenderer>().sharedMaterial = mat;
        var col = Child(go, "collider", new Vector3(0f, size.y * 0.5f, 0f)).AddComponent<BoxCollider>();
        col.size = size;
        for (int i = 0; i < 4; i++)
            Child(go, "_snappoint", new Vector3((i & 1) == 0 ? -size.x / 2 : size.x / 2, (i & 2) == 0 ? 0f : size.y, 0f)).tag = "snappoint";
    }

    private static GameObject Piece(string name, string display, Material mat, Vector3 size, WearNTear.MaterialType type)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("piece") };
        go.transform.SetParent(s_holder, false);
        go.AddComponent<ZNetView>();
        var piece = go.AddComponent<Piece>();
        piece.m_name = display;
        // Every piece costs two of the first item (Wood), even the stone ones, unlike the game,
        // where stone pieces cost stone.
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = Items[0].GetComponent<ItemDrop>(), m_amount = 2 } };
        var wnt = go.AddComponent<WearNTear>();
        wnt.m_materialType = type;
        wnt.m_health = type == WearNTear.MaterialType.Stone ? 1500f : 400f;
        Body(go, mat, size);
        wnt.m_new = go.transform.Find("new").gameObject;
        return go;
    }

    private static void Fire(GameObject go, GameObject fuel, float height)
    {
        var fp = go.AddComponent<Fireplace>();
        fp.m_name = go.GetComponent<Piece>().m_name;
        fp.m_fuelItem = fuel.GetComponent<ItemDrop>();
        var fire = Child(go, "_enabled", new Vector3(0f, height, 0f));
        var flames = Child(fire, "flames", Vector3.zero);
        flames.AddComponent<MeshFilter>().sharedMesh = s_cube;
        flames.AddComponent<MeshRenderer>().sharedMaterial = s_wood;
        fp.m_enabledObject = fire;
        var smoke = Child(go, "SmokeSpawner", new Vector3(0f, height + 1f, 0f));
        fp.m_smokeSpawner = smoke.AddComponent<SmokeSpawner>();
        fp.m_smokeSpawner.m_testMask = LayerMask.GetMask("Default", "static_solid", "piece");
        var heat = Child(go, "FireArea", new Vector3(0f, height, 0f));
        heat.layer = LayerMask.NameToLayer("character_trigger");
        heat.AddComponent<EffectArea>();
        var trigger = heat.AddComponent<SphereCollider>(); trigger.isTrigger = true; trigger.radius = 3f;
    }

    private static GameObject Station(string name, string display, Vector3 size, bool needsFire)
    {
        var go = Piece(name, display, s_wood, size, WearNTear.MaterialType.Wood);
        var cs = go.AddComponent<CraftingStation>();
        cs.m_name = display;
        typeof(CraftingStation).GetField("m_craftRequireFire", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(cs, needsFire);
        return go;
    }

    private static GameObject Item(string name, string display, ItemDrop.ItemData.ItemType type, int stack)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("item") };
        go.transform.SetParent(s_holder, false);
        go.AddComponent<ZNetView>();
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = display;
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_shared.m_maxStackSize = stack;
        drop.m_itemData.m_dropPrefab = go;
        var col = go.AddComponent<BoxCollider>(); col.size = new Vector3(0.3f, 0.3f, 0.3f);
        Items.Add(go);
        return go;
    }

    // Gear: the model that is held in the hand sits under an "attach" child, with a collider, its
    // style (the variant) and a particle scaler (the quality).
    private static void Gear(string name, string display, ItemDrop.ItemData.ItemType type, int variants)
    {
        var go = Item(name, display, type, 1);
        go.GetComponent<ItemDrop>().m_itemData.m_shared.m_variants = variants;
        var attach = Child(go, "attach", Vector3.zero);
        var model = Child(attach, "model", new Vector3(0f, 0.3f, 0f));
        model.transform.localScale = new Vector3(0.1f, 0.6f, 0.05f);
        model.AddComponent<MeshFilter>().sharedMesh = s_cube;
        model.AddComponent<MeshRenderer>().sharedMaterial = s_wood;
        model.AddComponent<BoxCollider>();
        model.AddComponent<ItemStyle>();
        Child(attach, "glow", Vector3.zero).AddComponent<ParticleIntensityScaler>();
    }

    private static GameObject Raft()
    {
        var go = Piece("Raft", "$ship_raft", s_wood, new Vector3(3f, 0.5f, 5f), WearNTear.MaterialType.Wood);
        go.layer = LayerMask.NameToLayer("vehicle");
        var ship = go.AddComponent<Ship>();
        var fc = Child(go, "FloatCollider", new Vector3(0f, 0.2f, 0f)).AddComponent<BoxCollider>();
        fc.size = new Vector3(2.8f, 0.4f, 4.8f); fc.isTrigger = true;
        typeof(Ship).GetField("m_floatCollider", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ship, fc);
        go.AddComponent<ShipControlls>().m_attachPoint = Child(go, "sit_controls", new Vector3(0f, 0.6f, -2f)).transform;
        var mast = Child(go, "mast", new Vector3(0f, 2f, 0f));
        mast.transform.localScale = new Vector3(0.2f, 4f, 0.2f);
        mast.AddComponent<MeshFilter>().sharedMesh = s_cube; mast.AddComponent<MeshRenderer>().sharedMaterial = s_wood;
        var sail = Child(go, "sail", new Vector3(0f, 2.5f, 0.2f));
        sail.transform.localScale = new Vector3(2.5f, 2.5f, 0.05f);
        sail.AddComponent<MeshFilter>().sharedMesh = s_cube; sail.AddComponent<MeshRenderer>().sharedMaterial = s_straw;
        return go;
    }
}
