// Stand-in for the game's start and a tiny world: the prefabs (a few items, two build pieces,
// Haldor, the location prefabs), the location list as the game has it (disabled, repeated and null
// entries among the real ones), the placed locations with the player at the start temple, and the
// console.
using UnityEngine;

public static class TinyWorld
{
    /// <summary>Loads the prefabs, fires Jotunn's prefab event, then wakes the world.</summary>
    public static void Load()
    {
        // Prefabs sit under a switched-off root, as the game keeps them, so they never wake.
        Transform prefabs = new GameObject("_Prefabs").transform;
        prefabs.gameObject.SetActive(false);

        GameObject game = new GameObject("_Game");
        ZNetScene scene = game.AddComponent<ZNetScene>();
        ObjectDB db = game.AddComponent<ObjectDB>();
        foreach (GameObject item in new[]
        {
            Item(prefabs, "CookedMeat", "Cooked meat", 30f, 10f),
            Item(prefabs, "Bread", "Bread", 23f, 70f),
            Item(prefabs, "Onion", "Onion", 13f, 15f),
            Item(prefabs, "Honey", "Honey", 8f, 35f),
            Item(prefabs, "Coins", "Coins", 0f, 0f),
            Item(prefabs, "Wood", "Wood", 0f, 0f)
        })
        {
            db.m_items.Add(item);
            scene.m_prefabs.Add(item);
        }
        scene.m_prefabs.Add(Piece(prefabs, "woodwall", "Wood wall"));
        scene.m_prefabs.Add(Piece(prefabs, "piece_table", "Workbench"));

        GameObject haldor = Prefab(prefabs, "Haldor");
        Trader trader = haldor.AddComponent<Trader>();
        trader.m_name = "Haldor";
        trader.m_items.Add(new Trader.TradeItem { m_prefab = db.m_items[3].GetComponent<ItemDrop>(), m_stack = 5, m_price = 100 });
        trader.m_useItems.Add(new Trader.TraderUseItem { m_prefab = db.m_items[4].GetComponent<ItemDrop>() });
        trader.m_randomTalkConditionals.Add(new Trader.ConditionalDialog { m_textOptions = { "You found the eggs!" } });
        trader.m_randomStartTrade.Add("Take a look.");
        trader.m_randomGreets.Add("Welcome, traveller.");
        haldor.AddComponent<ZNetView>();
        haldor.AddComponent<ZSyncTransform>();
        haldor.AddComponent<ZSyncAnimation>();
        Model(haldor, "Haldor_body");
        scene.m_prefabs.Add(haldor);

        ZoneSystem zones = game.AddComponent<ZoneSystem>();
        var temple = Zone(prefabs, "StartTemple", true);
        var vendor = Zone(prefabs, "Vendor_BlackForest", true);
        var harbour = Zone(prefabs, "Mistlands_Harbour1", true);
        zones.m_locations.AddRange(new[] { temple, vendor, harbour, null, Zone(prefabs, "Hildir_camp", false), harbour });
        Object.Instantiate(haldor, prefabs.Find("Vendor_BlackForest")).transform.localPosition = new Vector3(0f, 0f, 4f);

        Jotunn.Managers.PrefabManager.VanillaPrefabsAvailable();

        // Each location goes at a fixed position and turn, where the game spreads its locations
        // over a generated world. The two harbours face 30 and 200 degrees, so pieces kept against
        // a harbour land in different world places in each one. The harbour entry is listed twice
        // in m_locations but is placed here only twice in all, once per call.
        Place(zones, temple, new Vector3(0f, 30f, 0f), 0f);
        Place(zones, vendor, new Vector3(420f, 35f, -260f), 70f);
        Place(zones, harbour, new Vector3(1500f, 2f, 900f), 30f);
        Place(zones, harbour, new Vector3(-1800f, 2f, 2400f), 200f);

        new GameObject("Player").AddComponent<Player>().transform.position = new Vector3(0f, 30f, 5f);
        new GameObject("_Console").AddComponent<Console>();
    }

    private static GameObject Prefab(Transform prefabs, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(prefabs, false);
        return go;
    }

    private static GameObject Item(Transform prefabs, string id, string name, float food, float weight)
    {
        GameObject go = Prefab(prefabs, id);
        ItemDrop.ItemData.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = name;
        shared.m_food = food;
        shared.m_weight = weight;
        shared.m_maxStackSize = 20;
        shared.m_icons = new[] { new Sprite { name = id + "_icon" } };
        go.AddComponent<ZNetView>();
        Model(go, id + "_mesh");
        Model(go, id + "_LOD1");
        return go;
    }

    private static GameObject Piece(Transform prefabs, string id, string name)
    {
        GameObject go = Prefab(prefabs, id);
        go.AddComponent<Piece>().m_name = name;
        go.AddComponent<ZNetView>();
        Model(go, id + "_mesh");
        return go;
    }

    private static void Model(GameObject go, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(go.transform, false);
        child.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        child.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material { name = name } };
    }

    private static ZoneSystem.ZoneLocation Zone(Transform prefabs, string name, bool enabled)
    {
        GameObject go = Prefab(prefabs, name);
        go.AddComponent<Location>().m_exteriorRadius = name == "StartTemple" ? 30f : 25f;
        return new ZoneSystem.ZoneLocation { m_enable = enabled, m_prefabName = name, m_prefab = new SoftReference<GameObject>(go) };
    }

    private static void Place(ZoneSystem zones, ZoneSystem.ZoneLocation zone, Vector3 position, float rotY)
    {
        zone.m_prefab.Load();
        Object.Instantiate(zone.m_prefab.Asset, position, Quaternion.Euler(0f, rotY, 0f));
        zones.m_locationInstances.Add(new ZoneSystem.LocationInstance { m_location = zone, m_position = position });
    }
}
