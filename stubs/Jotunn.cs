// Stand-in for Jotunn, the modding library the plug-in is written on: console commands, the
// prefab and item managers, item configs, the icon renderer (a blank sprite, since nothing is
// drawn here) and the zone manager, each handing on to the stand-in game.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Minor
    }

    /// <summary>Nothing checks it here: there is no network.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness versionStrictness)
        {
        }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args);
    }

    public class CustomItem
    {
        /// <summary>A copy of the base prefab under the new name, kept out of the world like a prefab.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = UnityEngine.Object.Instantiate(Managers.PrefabManager.Instance.GetPrefab(basePrefabName), Managers.PrefabManager.Container);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
            ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        /// <summary>The game's console runs the command by its name and lists its help.</summary>
        public void AddConsoleCommand(ConsoleCommand cmd) => Console.AddCommand(cmd.Name, cmd.Help, cmd.IsCheat, cmd.Run);
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Fired once, when the game's prefabs exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private static GameObject _container;

        /// <summary>Switched off, so the prefabs added here never wake.</summary>
        internal static Transform Container
        {
            get
            {
                if (!_container)
                {
                    _container = new GameObject("JotunnPrefabs");
                    _container.SetActive(false);
                }
                return _container.transform;
            }
        }

        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>The added items first, then the game's prefabs.</summary>
        public GameObject GetPrefab(string name)
        {
            CustomItem added = ItemManager.Instance.Items.FirstOrDefault(i => i.ItemPrefab.name == name);
            return added != null ? added.ItemPrefab : ZNetScene.instance.GetPrefab(name);
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        internal readonly List<CustomItem> Items = new List<CustomItem>();

        /// <summary>Puts the item into ObjectDB and the game's prefab list; false for a name already added.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (Items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                return false;
            }
            Items.Add(customItem);
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            ZNetScene.instance.m_prefabs.Add(customItem.ItemPrefab);
            return true;
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        /// <summary>Nothing is drawn here: the sprite is blank, named after what it was asked to render.</summary>
        public Sprite Render(RenderRequest renderRequest) => new Sprite { name = renderRequest.Target.name };

        public class RenderRequest
        {
            public RenderRequest(GameObject target)
            {
                Target = target;
            }

            public GameObject Target { get; }
            public Quaternion Rotation { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
        }
    }

    public class ZoneManager
    {
        public static ZoneManager Instance { get; } = new ZoneManager();

        public ZoneSystem.ZoneLocation GetZoneLocation(string name) =>
            ZoneSystem.instance.m_locations.FirstOrDefault(l => l != null && l.m_prefabName == name);
    }
}
