// Stand-in for the game's content and its main scene: the item and piece prefabs, the object
// database, the network scene, the camera, weather and mist, the interface, the local player with
// 20 Wood, and a workbench built in front of the player.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;

public static class World
{
    private static Transform _prefabs;

    /// <summary>Builds the default world; the database's and the scene's Awake run as they are made.</summary>
    public static void CreateDefault()
    {
        var main = new GameObject("_GameMain", typeof(ZNet), typeof(ZoneSystem), typeof(Game), typeof(MaterialMan), typeof(EventSystem), typeof(MessageHud), typeof(Hud), typeof(Menu), typeof(InventoryGui));
        new GameObject("HotkeyBar", typeof(RectTransform), typeof(HotkeyBar)).transform.SetParent(main.transform, false);
        _prefabs = new GameObject("_Prefabs").transform; _prefabs.gameObject.SetActive(false);

        var wood = ItemPrefab("Wood", ItemDrop.ItemData.ItemType.Material, 50, null, new Color(.55f, .38f, .22f));
        var hammer = ItemPrefab("Hammer", ItemDrop.ItemData.ItemType.Tool, 1, "swing_hammer", new Color(.5f, .5f, .52f));
        GameObject workbench = PiecePrefab("piece_workbench", WearNTear.MaterialType.Wood, 400f, new Vector3(2f, 1f, 1f), Slot("workbench_wood", new Color(.78f, .6f, .4f)));
        workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        var table = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        table.transform.SetParent(_prefabs, false); table.m_pieces.Add(workbench);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

        var pieces = new List<GameObject>
        {
            workbench,
            PiecePrefab("wood_wall", WearNTear.MaterialType.Wood, 200f, new Vector3(2f, 2f, .2f), Slot("woodwall", new Color(.8f, .62f, .42f))),
            PiecePrefab("wood_floor", WearNTear.MaterialType.Wood, 200f, new Vector3(2f, .2f, 2f), Slot("woodfloor", new Color(.74f, .56f, .38f))),
            PiecePrefab("stone_wall_2x1", WearNTear.MaterialType.Stone, 1000f, new Vector3(2f, 1f, 1f), Slot("stonewall", new Color(.6f, .6f, .58f))),
            PiecePrefab("blackmarble_wall", WearNTear.MaterialType.Marble, 1500f, new Vector3(2f, 2f, .5f), Slot("blackmarble", new Color(.2f, .2f, .22f))),
            PiecePrefab("piece_crystal_wall", WearNTear.MaterialType.Wood, 100f, new Vector3(1f, 1f, .1f), Slot("iron_frame", new Color(.3f, .3f, .32f)), Slot("crystal_glass", new Color(.85f, .92f, 1f, .4f), 3000, "Custom/Crystal")),
            PiecePrefab("darkwood_beam", WearNTear.MaterialType.Wood, 300f, new Vector3(2f, .3f, .3f), Slot("darkwood", new Color(.35f, .25f, .18f))),
            PiecePrefab("wood_roof", WearNTear.MaterialType.Wood, 150f, new Vector3(2f, .2f, 2f), Slot("thatch_roof", new Color(.82f, .72f, .45f))),
            PiecePrefab("iron_grate", WearNTear.MaterialType.Iron, 500f, new Vector3(1f, 1f, .1f), Slot("iron_grate_metal", new Color(.4f, .4f, .42f))),
            FirePit(),
            PiecePrefab("piece_chest_wood", WearNTear.MaterialType.Wood, 200f, new Vector3(1f, .8f, .6f), Slot("chest_wood", new Color(.7f, .5f, .3f))),
        };
        pieces.Last().AddComponent<Container>();

        var database = new GameObject("ObjectDB"); database.SetActive(false);
        var db = database.AddComponent<ObjectDB>(); db.m_items.AddRange(new[] { hammer, wood });
        database.SetActive(true);
        var netScene = new GameObject("_NetScene"); netScene.SetActive(false);
        netScene.AddComponent<ZNetScene>().m_prefabs.AddRange(pieces);
        netScene.SetActive(true);

        var view = new GameObject("Main Camera", typeof(Camera), typeof(GameCamera), typeof(CameraEffects)) { tag = "MainCamera" };
        var sky = new GameObject("SkyCamera", typeof(Camera)); sky.transform.SetParent(view.transform, false);
        sky.GetComponent<Camera>().depth = -1;
        view.GetComponent<GameCamera>().m_skyCamera = sky.GetComponent<Camera>();

        var mixer = new AudioMixer { name = "Master" };
        foreach (string group in new[] { "Master", "SFX", "GUI" }) mixer.Groups.Add(new AudioMixerGroup { name = group });
        var audio = new GameObject("AudioMan").AddComponent<AudioMan>();
        audio.m_masterMixer = mixer; audio.m_guiMixer = mixer.Groups[2];

        Mist<ParticleMist>("ParticleMist", new Vector3(6f, 1f, 6f)); Mist<MistEmitter>("MistEmitter", new Vector3(-6f, 1f, 4f)); Mist<DistantFogEmitter>("DistantFogEmitter", new Vector3(0f, 2f, 30f));
        var env = new GameObject("EnvMan").AddComponent<EnvMan>();
        env.m_environments.Add(new EnvSetup { m_name = "Misty", m_fogDensityDay = .05f, m_fogDensityNight = .08f, m_fogDensityMorning = .06f, m_fogDensityEvening = .06f });
        env.m_environments.Add(new EnvSetup { m_name = "Clear", m_fogDensityDay = .001f, m_fogDensityNight = .004f, m_fogDensityMorning = .002f, m_fogDensityEvening = .002f });
        env.m_currentEnvName = "Misty";

        Player player = SpawnPlayer(Vector3.zero);
        player.GetInventory().AddItem(NewItem(wood, 20));
        view.GetComponent<GameCamera>().Follow();
        Build("piece_workbench", new Vector3(0f, 0f, 3f));
    }

    /// <summary>Makes the local player, standing at the point and facing +Z.</summary>
    public static Player SpawnPlayer(Vector3 position)
    {
        var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        go.SetActive(false);
        go.transform.position = position;
        new GameObject("EyePos").transform.SetParent(go.transform, false);
        go.transform.Find("EyePos").localPosition = new Vector3(0f, 1.6f, 0f);
        var visual = new GameObject("Visual"); visual.transform.SetParent(go.transform, false);
        var body = new GameObject("Body"); body.transform.SetParent(visual.transform, false);
        body.AddComponent<SkinnedMeshRenderer>().sharedMaterial = Material("body", new Color(.9f, .75f, .65f), 2000, "Custom/Creature");
        new GameObject("RightHand").transform.SetParent(visual.transform, false);
        go.AddComponent<ZNetView>(); go.AddComponent<ZSyncAnimation>();
        Player player = go.AddComponent<Player>();
        player.m_eye = go.transform.Find("EyePos"); player.m_visual = visual;
        go.AddComponent<PlayerController>();
        Player.m_localPlayer = player;
        go.SetActive(true);
        return player;
    }

    /// <summary>Places a piece from the scene's prefabs as the local player builds it, or as it streams in with its saved ZDO.</summary>
    public static GameObject Build(string prefab, Vector3 position, ZDO saved = null)
    {
        ZNetScene scene = ZNetScene.instance;
        if (!scene.GetPrefab(prefab)) throw new ArgumentException("no piece prefab '" + prefab + "'");
        return scene.CreateObject(saved ?? new ZDO(prefab.GetStableHashCode(), ZNet.LocalPeer), position, Quaternion.identity);
    }

    public static ItemDrop.ItemData NewItem(GameObject prefab, int stack)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_stack = stack;
        return item;
    }

    private static GameObject ItemPrefab(string name, ItemDrop.ItemData.ItemType type, int maxStack, string attack, Color color)
    {
        var go = new GameObject(name); go.transform.SetParent(_prefabs, false);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        var icon = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = name + "Icon" };
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = name, m_itemType = type, m_maxStackSize = maxStack, m_attack = new Attack { m_attackAnimation = attack },
            m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, 32, 32), new Vector2(.5f, .5f), 100f) },
        };
        drop.m_itemData.m_dropPrefab = go;
        var attach = new GameObject("attach"); attach.transform.SetParent(go.transform, false);
        attach.AddComponent<MeshRenderer>().sharedMaterial = Material(name.ToLowerInvariant() + "_mat", color, 2000, "Custom/Item");
        return go;
    }

    private static (string Name, Color Color, int Queue, string Shader) Slot(string name, Color color, int queue = 2000, string shader = "Custom/Piece") => (name, color, queue, shader);

    private static Material Material(string name, Color color, int queue, string shader)
    {
        var material = new Material(Shader.Find(shader)) { name = name, renderQueue = queue };
        material.SetColor("_Color", color); material.SetTexture("_MainTex", Texture2D.whiteTexture);
        return material;
    }

    private static GameObject PiecePrefab(string name, WearNTear.MaterialType type, float health, Vector3 size, params (string Name, Color Color, int Queue, string Shader)[] slots)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("piece") };
        go.transform.SetParent(_prefabs, false);
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().m_name = "$piece_" + name.Replace("piece_", "");
        WearNTear wear = go.AddComponent<WearNTear>(); wear.m_materialType = type; wear.m_health = health;
        BoxCollider box = go.AddComponent<BoxCollider>(); box.size = size; box.center = new Vector3(0f, size.y / 2f, 0f);
        var model = new GameObject("model"); model.transform.SetParent(go.transform, false);
        model.AddComponent<MeshRenderer>().sharedMaterials = slots.Select(s => Material(s.Name, s.Color, s.Queue, s.Shader)).ToArray();
        return go;
    }

    private static GameObject FirePit()
    {
        GameObject pit = PiecePrefab("fire_pit", WearNTear.MaterialType.Stone, 300f, new Vector3(1.6f, .4f, 1.6f), Slot("firepit_stone", new Color(.5f, .5f, .48f)));
        var fuel = new GameObject("logs"); fuel.transform.SetParent(pit.transform, false);
        fuel.AddComponent<MeshRenderer>().sharedMaterial = Material("fire_logs_charred", new Color(.25f, .18f, .12f), 2000, "Custom/Piece");
        var flame = new GameObject("flame"); flame.transform.SetParent(pit.transform, false);
        flame.AddComponent<ParticleSystem>();
        flame.AddComponent<ParticleSystemRenderer>().sharedMaterial = Material("flame", new Color(1f, .6f, .2f), 3000, "Particles/Flame");
        return pit;
    }

    private static void Mist<T>(string name, Vector3 position) where T : Component
    {
        var go = new GameObject(name); go.transform.position = position;
        var particles = new GameObject("Particles"); particles.transform.SetParent(go.transform, false);
        particles.AddComponent<ParticleSystem>();
        particles.AddComponent<ParticleSystemRenderer>().sharedMaterial = Material("mist", new Color(.9f, .9f, .95f, .3f), 3000, "Particles/Mist");
        go.AddComponent<T>();
    }
}
