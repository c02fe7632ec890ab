// Stand-in for the game's console: prints to standard output and runs typed lines. Beside the
// commands that plug-ins add it has a few of the game's own (help, devcommands, spawn, pos, goto)
// and, standing in for the player's hands and eyes, build, look and use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// Derives straight from MonoBehaviour here, while the game's Console derives from Terminal, which
/// holds the command table.
/// </summary>
public class Console : MonoBehaviour
{
    public static Console instance;

    private static readonly SortedDictionary<string, (string help, bool cheat, Action<string[]> run)> Commands =
        new SortedDictionary<string, (string help, bool cheat, Action<string[]> run)>();

    private static readonly System.Random Random = new System.Random();

    /// <summary>Cheat commands run only once `devcommands` has turned this on.</summary>
    private bool m_cheat;

    static Console()
    {
        AddCommand("help", "List the commands", false, args =>
        {
            foreach (var c in Commands) { instance.Print($"{c.Key} - {c.Value.help}"); }
        });
        AddCommand("devcommands", "Toggle cheats", false, args =>
        {
            instance.m_cheat = !instance.m_cheat;
            instance.Print($"Dev commands: {instance.m_cheat}");
        });
        AddCommand("spawn", "<prefab> [amount] Spawn something in front of you", true, args => Spawn(args));
        AddCommand("pos", "Print your position", false, args => instance.Print($"Player position (X,Y,Z): {Player.m_localPlayer.transform.position:F2}"));
        AddCommand("goto", "<x> <z> Teleport there", true, args =>
        {
            Vector3 p = Player.m_localPlayer.transform.position;
            Player.m_localPlayer.TeleportTo(new Vector3(Number(args, 0), p.y, Number(args, 1)), Player.m_localPlayer.transform.rotation, true);
        });
        AddCommand("build", "<piece> Build a piece in front of you", false, args => Build(args));
        AddCommand("look", "<name> Turn to the nearest object of that name and hover it", false, args => Look(args));
        AddCommand("use", "Use what you hover", false, args => Use());
    }

    private void Awake()
    {
        instance = this;
    }

    internal static void AddCommand(string name, string help, bool cheat, Action<string[]> run) =>
        Commands[name.ToLowerInvariant()] = (help, cheat, run);

    public void Print(string text) => System.Console.WriteLine(text);

    /// <summary>Runs one typed line; the player moves when a teleport it asked for is done.</summary>
    public void TryRunCommand(string text)
    {
        string[] words = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return;
        }

        if (!Commands.TryGetValue(words[0].ToLowerInvariant(), out var command)) { Print($"Unknown command '{words[0]}', try `help`."); }
        else if (command.cheat && !m_cheat) { Print($"'{words[0]}' is a cheat: type `devcommands` first."); }
        else
        {
            try { command.run(words.Skip(1).ToArray()); }
            catch (Exception e) { Print($"'{words[0]}' failed: {e}"); }
        }

        if (Player.m_localPlayer) { Player.m_localPlayer.UpdateTeleport(); }
    }

    private static float Number(string[] args, int i) => float.Parse(args[i], CultureInfo.InvariantCulture);

    private static Vector3 InFront(float meters)
    {
        Transform t = Player.m_localPlayer.transform;
        return t.position + t.forward * meters;
    }

    private static void Spawn(string[] args)
    {
        GameObject prefab = args.Length > 0 ? ZNetScene.instance.GetPrefab(args[0]) : null;
        if (!prefab) { instance.Print($"No prefab '{args.FirstOrDefault()}'."); return; }

        int amount = args.Length > 1 ? (int)Number(args, 1) : 1;
        for (int i = 0; i < amount; i++) { UnityEngine.Object.Instantiate(prefab, InFront(2f) + Vector3.up, Quaternion.identity); }
        instance.Print($"Spawning {amount} x {prefab.name}");
    }

    private static void Build(string[] args)
    {
        GameObject prefab = args.Length > 0 ? ZNetScene.instance.GetPrefab(args[0]) : null;
        if (!prefab || !prefab.GetComponent<Piece>()) { instance.Print($"No piece '{args.FirstOrDefault()}'."); return; }

        GameObject piece = UnityEngine.Object.Instantiate(prefab, InFront(3f), Player.m_localPlayer.transform.rotation);
        piece.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID());
        instance.Print($"Built {prefab.name} at {piece.transform.position:F2}");
    }

    private static void Look(string[] args)
    {
        string name = string.Join(" ", args);
        Transform me = Player.m_localPlayer.transform;
        GameObject target = UnityEngine.Object.Live
            .Where(go => go.activeInHierarchy && go.name.Replace("(Clone)", "").Equals(name, StringComparison.OrdinalIgnoreCase))
            .OrderBy(go => Vector3.Distance(go.transform.position, me.position))
            .FirstOrDefault();
        if (!target) { instance.Print($"Nothing called '{name}' here."); return; }

        Vector3 to = target.transform.position - me.position;
        me.rotation = Quaternion.Euler(0f, (float)(Math.Atan2(to.x, to.z) * 180.0 / Math.PI), 0f);
        Player.m_localPlayer.m_hovering = target;
        instance.Print($"You look at {target.name}, {to.magnitude:F1}m away.");

        var shared = target.GetComponent<ItemDrop>()?.m_itemData.m_shared;
        if (shared != null)
        {
            instance.Print($"  {shared.m_name}: {shared.m_description}");
            instance.Print($"  health {shared.m_food}, stamina {shared.m_foodStamina}, eitr {shared.m_foodEitr}, regen {shared.m_foodRegen}, duration {shared.m_foodBurnTime}s");
            instance.Print($"  weight {shared.m_weight}, stack {shared.m_maxStackSize}, icon {shared.m_icons.FirstOrDefault()?.name}");
        }
        Trader trader = target.GetComponentInChildren<Trader>();
        if (trader) { instance.Print($"  Trader: {trader.m_name}"); }
        Piece piece = target.GetComponent<Piece>();
        if (piece) { instance.Print($"  Piece: {piece.m_name}, scale {target.transform.lossyScale:F2}"); }
    }

    private static void Use()
    {
        GameObject hovered = Player.m_localPlayer.GetHoverObject();
        Trader trader = hovered ? hovered.GetComponentInChildren<Trader>() : null;
        if (!trader) { instance.Print("Nothing to use."); return; }

        List<string> lines = trader.m_randomStartTrade;
        instance.Print($"{trader.m_name}: {(lines.Count > 0 ? lines[Random.Next(lines.Count)] : "")}");
        foreach (Trader.TradeItem item in trader.m_items)
        {
            instance.Print($"  {item.m_prefab.m_itemData.m_shared.m_name} x{item.m_stack}: {item.m_price} coins");
        }
    }
}
