// Stand-in for the game's own assembly (Valheim), in the global namespace as the game has it: the
// classes and members that the plug-in calls, doing just enough for its jobs to run. There is no
// network: a ZNetView is valid once woken in the world, and the local player is the only player.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    /// <summary>The locations placed in the world.</summary>
    internal readonly List<LocationInstance> m_locationInstances = new List<LocationInstance>();

    private void Awake()
    {
        instance = this;
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = m_locationInstances
            .Where(l => l.m_location.m_prefabName == name)
            .OrderBy(l => Vector3.Distance(l.m_position, point))
            .FirstOrDefault();
        return closest.m_location != null;
    }

    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName;
        public SoftReference<GameObject> m_prefab;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }
}

/// <summary>A prefab that is only there once loaded.</summary>
public class SoftReference<T> where T : UnityEngine.Object
{
    private readonly T _asset;
    private bool _loaded;

    public SoftReference(T asset)
    {
        _asset = asset;
    }

    public T Asset => _loaded ? _asset : null;

    public void Load()
    {
        _loaded = true;
    }
}

public class Location : MonoBehaviour
{
    private static readonly List<Location> m_allLocations = new List<Location>();

    public float m_exteriorRadius = 20f;

    private void Awake()
    {
        m_allLocations.Add(this);
    }

    /// <summary>The location whose exterior radius holds the point, measured flat.</summary>
    public static Location GetLocation(Vector3 point, bool checkDungeons = true) =>
        m_allLocations.FirstOrDefault(l => l && Vector3.Distance(Flat(l.transform.position), Flat(point)) <= l.m_exteriorRadius);

    private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    internal GameObject m_hovering;
    private Vector3? m_teleportTarget;
    private Quaternion m_teleportRotation;

    private void Awake()
    {
        m_localPlayer = this;
    }

    /// <summary>The player is moved once the console command has finished, as the game does over the next frames.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        m_teleportTarget = pos;
        m_teleportRotation = rot;
        return true;
    }

    internal void UpdateTeleport()
    {
        if (m_teleportTarget.HasValue)
        {
            transform.position = m_teleportTarget.Value;
            transform.rotation = m_teleportRotation;
            m_teleportTarget = null;
        }
    }

    public GameObject GetHoverObject() => m_hovering;

    public long GetPlayerID() => 1L;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodRegen;
            public float m_foodBurnTime;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class Trader : MonoBehaviour
{
    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<TraderUseItem> m_useItems = new List<TraderUseItem>();
    public List<ConditionalDialog> m_randomTalkConditionals = new List<ConditionalDialog>();
    public List<string> m_randomTalk = new List<string>();
    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomGoodbye = new List<string>();
    public List<string> m_randomStartTrade = new List<string>();
    public List<string> m_randomBuy = new List<string>();

    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
    }

    /// <summary>An item the trader takes from the player.</summary>
    [Serializable]
    public class TraderUseItem
    {
        public ItemDrop m_prefab;
    }

    /// <summary>Lines said only once a condition holds.</summary>
    [Serializable]
    public class ConditionalDialog
    {
        public List<string> m_textOptions = new List<string>();
    }
}

public class ZNetView : MonoBehaviour
{
    private bool m_valid;
    private bool m_owner;

    private void Awake()
    {
        m_valid = true;
    }

    public bool IsValid() => m_valid;

    public bool IsOwner() => m_owner;

    public void ClaimOwnership()
    {
        m_owner = true;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);

    /// <summary>Only the owner of a networked object may remove it.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.IsOwner())
        {
            UnityEngine.Object.Destroy(go);
        }
    }
}

public class ZSyncTransform : MonoBehaviour
{
}

public class ZSyncAnimation : MonoBehaviour
{
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    private long m_creator;

    public long GetCreator() => m_creator;

    public void SetCreator(long uid)
    {
        m_creator = uid;
    }
}
