// Stand-in for Valheim's executable: a dedicated server or a client on loopback, driven by typed commands on stdin.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Program
{
    private static bool s_server;
    private static float s_turn;
    private static ShipControlls s_helm;

    public static int Main(string[] args)
    {
        if (args.Length == 0 || args[0] is not ("server" or "client"))
        {
            System.Console.Error.WriteLine("usage: Game server|client --dir <folder> --port <n> --speed <x> [--name <player> --id <platform id>]");
            return 2;
        }
        string Opt(string key, string fallback)
        {
            int i = Array.IndexOf(args, "--" + key);
            return i > 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }
        s_server = ZNet.m_isServer = args[0] == "server";
        Paths.GameRootPath = Opt("dir", ".");
        ZNet.m_gameDir = Paths.GameRootPath;
        ZNet.m_port = int.Parse(Opt("port", "2456"));
        ZNet.m_playerName = Opt("name", s_server ? "Server" : "Player");
        ZNet.m_hostName = Opt("id", "76561198000000000");
        Engine.Speed = double.Parse(Opt("speed", "1"), CultureInfo.InvariantCulture);
        if (s_server)
        {
            // Application.isBatchMode and SystemInfo.graphicsDeviceType are read-only in Unity,
            // which sets them from how the player was launched; these stubs let the server mode
            // set them.
            Application.isBatchMode = true;
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
        }
        Chainloader.Start();
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        if (s_server) new GameObject("Console").AddComponent<Console>();
        else BuildClient();
        new GameObject("ZNet").AddComponent<ZNet>();
        Loop();
        return 0;
    }

    private static GameObject Ui(string name, GameObject parent)
    {
        GameObject go = new(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static void BuildClient()
    {
        GameObject gui = new("GUI", typeof(RectTransform));
        gui.AddComponent<Canvas>();
        Ui("Hud", gui).AddComponent<Hud>();
        Ui("Menu", gui).AddComponent<Menu>();
        // The inventory's serialized fields are set before it wakes, as in a loaded scene.
        GameObject screen = Ui("Inventory_screen", gui);
        screen.SetActive(false);
        GameObject root = Ui("root", screen);
        TMP_Text title = Ui("ContainerName", root).AddComponent<TextMeshProUGUI>();
        (title.text, title.font) = ("Chest", new TMP_FontAsset { name = "Norse" });
        GameObject takeAll = Ui("TakeAll", root);
        Button button = takeAll.AddComponent<Button>();
        TMP_Text label = Ui("Text", takeAll).AddComponent<TextMeshProUGUI>();
        (label.text, label.font) = ("Take all", new TMP_FontAsset { name = "AveriaSerifLibre" });
        GameObject tooltip = new("InventoryTooltip");
        tooltip.SetActive(false);
        takeAll.AddComponent<UITooltip>().m_tooltipPrefab = tooltip;
        InventoryGui inventory = screen.AddComponent<InventoryGui>();
        (inventory.m_inventoryRoot, inventory.m_containerName, inventory.m_takeAllButton) = (root, title, button);
        screen.SetActive(true);
        Ui("Console", gui).AddComponent<Console>();
        Ui("Chat", gui).AddComponent<Chat>();
        new GameObject("Main Camera").AddComponent<GameCamera>();
        new GameObject("AudioMan").AddComponent<AudioMan>();
        new GameObject("EnvMan").AddComponent<EnvMan>();
        // The world around the spawn point: a ship, things to hit and things to use.
        GameObject karve = new("Karve");
        s_helm = karve.AddComponent<ShipControlls>();
        s_helm.m_ship = karve.AddComponent<Ship>();
        new GameObject("Beech").AddComponent<TreeBase>();
        new GameObject("BeechLog").AddComponent<TreeLog>();
        new GameObject("Rock").AddComponent<MineRock>();
        new GameObject("CopperDeposit").AddComponent<MineRock5>();
        new GameObject("Pot").AddComponent<Destructible>();
        new GameObject("Wall").AddComponent<WearNTear>();
        new GameObject("Greyling").AddComponent<Character>();
        new GameObject("Chest");
        new GameObject("Portal");
    }

    private static void Loop()
    {
        ConcurrentQueue<string> lines = new();
        new Thread(() =>
        {
            for (string line; (line = System.Console.In.ReadLine()) != null;) lines.Enqueue(line);
            lines.Enqueue("quit");
        }) { IsBackground = true }.Start();
        Stopwatch clock = Stopwatch.StartNew();
        double waitUntil = 0;
        bool spawned = false;
        for (long frame = 1; ; frame++)
        {
            // One command per frame, so each sees the frames its predecessor caused.
            if (clock.Elapsed.TotalSeconds >= waitUntil && lines.TryDequeue(out string line) && line.Trim().Length > 0)
            {
                System.Console.WriteLine("> " + line.Trim());
                string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (a[0] == "quit") break;
                if (a[0] == "wait") waitUntil = clock.Elapsed.TotalSeconds + Num(a, 1);
                else
                    try { Command(a, line.Trim()[a[0].Length..].Trim()); }
                    catch (Exception e) { Say($"{a[0]}: {e.Message}"); }
            }
            float step = Mathf.Clamp(s_turn, -15f, 15f);
            s_turn -= step;
            ZInput.MoveMouse(new Vector2(step, 0f));
            ZInput.NextFrame();
            Engine.RunFrame();
            // The local player spawns once, when the connection is ready.
            if (!s_server && !spawned && ZNet.instance.GetPeers() is [ZNetPeer server] && server.IsReady())
            {
                spawned = true;
                Player.Spawn(ZNet.instance.m_characterID, Vector3.zero);
                Say($"[Player] {ZNet.m_playerName} spawned");
            }
            // The loop paces frames itself, at 30 a second; in Unity the player loop runs the
            // frames.
            int sleep = (int)(frame * 1000 / 30 - clock.ElapsedMilliseconds);
            if (sleep > 0) Thread.Sleep(sleep);
        }
        ZNet.instance.Shutdown();
        // Quitting destroys the scene, so OnDestroy runs everywhere.
        foreach (Transform t in Object.FindObjectsOfType<Transform>(true)) if (t.parent == null) Object.Destroy(t.gameObject);
        Engine.RunFrame();
    }

    private static void Say(string text) => System.Console.WriteLine(text);
    private static float Num(string[] a, int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
    private static string Strip(string text) => Regex.Replace(text, "<[^>]*>", "").Replace('\n', ' ').Trim();

    private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

    private static GameObject Find(string name) => Object.FindObjectsOfType<Transform>()
        .FirstOrDefault(t => t.name.Equals(name, StringComparison.OrdinalIgnoreCase))?.gameObject;

    private static void Command(string[] a, string rest)
    {
        Player p = Player.m_localPlayer;
        switch (a[0])
        {
            case "console": Console.instance.TryRunCommand(rest); return;
            case "screen":
                foreach (TMP_Text t in Object.FindObjectsOfType<TMP_Text>())
                    if (t.isActiveAndEnabled && Strip(t.text).Length > 0) Say($"[screen] {PathOf(t.transform)}: {Strip(t.text)}");
                foreach (Button b in Object.FindObjectsOfType<Button>())
                    if (b.isActiveAndEnabled) Say($"[screen] {PathOf(b.transform)} [button{(b.interactable ? "" : ", disabled")}]");
                return;
            case "click":
                GameObject target = Find(rest) ?? Object.FindObjectsOfType<TMP_Text>()
                    .FirstOrDefault(t => t.isActiveAndEnabled && Strip(t.text).Equals(rest, StringComparison.OrdinalIgnoreCase))?.gameObject;
                // A label without a handler of its own is clicked where it stands: on a sibling that takes the click.
                bool clicked = target != null && (PointerInput.Click(target) || target.transform.parent != null
                    && target.transform.parent.Cast<Transform>().Any(s => s != target.transform && PointerInput.Click(s.gameObject)));
                Say(target == null ? $"click: nothing named {rest}" : $"click {PathOf(target.transform)}: {(clicked ? "done" : "no response")}");
                return;
            case "drag":
                GameObject dragged = Find(a[1]);
                ZInput.SetHeld(KeyCode.LeftControl, a.Length > 4 && a[4].Equals("ctrl", StringComparison.OrdinalIgnoreCase));
                Say($"drag {a[1]}: {(dragged != null && PointerInput.Drag(dragged, new Vector2(Num(a, 2), Num(a, 3))) ? "done" : "no response")}");
                ZInput.SetHeld(KeyCode.LeftControl, false);
                return;
            case "key": ZInput.Press(Enum.TryParse(a[1], true, out KeyCode key) ? key.ToString() : a[1]); return;
            case "hud":
                Hud.SetUserHidden(!Hud.IsUserHidden());
                Say(Hud.IsUserHidden() ? "HUD hidden" : "HUD shown");
                return;
            case "setkey":
                BiomeLockAPI.API.AddProgressionKey(a[1]);
                Say("Key set: " + a[1]);
                return;
        }
        if (s_server) { Say("Unknown command: " + a[0]); return; }
        if (!p) { Say(a[0] + ": no player (not connected yet)"); return; }
        Inventory inventory = p.GetInventory();
        switch (a[0])
        {
            case "walk": p.m_walk += Num(a, 1); break;
            case "turn": s_turn += Num(a, 1); break;
            case "die": p.Damage(new HitData { m_damage = p.m_health }); break;
            case "respawn": p.Respawn(); break;
            case "hit":
                IDestructible hit = Find(rest)?.GetComponent<IDestructible>();
                hit?.Damage(new HitData { m_attacker = p.GetZDOID() });
                Say(hit == null ? $"hit: nothing to hit named {rest}" : $"hit {rest}");
                break;
            case "interact": Say($"interact {rest}: {(p.Interact(Find(rest), false, false) ? "done" : "failed")}"); break;
            case "pickup":
            case "give":
                ItemDrop prefab = ObjectDB.instance.GetItemPrefab(a[1])?.GetComponent<ItemDrop>();
                if (prefab == null) { Say($"{a[0]}: unknown item {a[1]}"); break; }
                if (a[0] == "pickup") { Say($"pickup {a[1]}: {(p.Pickup(ItemDrop.DropItem(prefab.m_itemData, 1, p.transform.position).gameObject) ? "done" : "failed")}"); break; }
                ItemDrop.ItemData data = prefab.m_itemData.Clone();
                (data.m_stack, data.m_worldLevel) = ((int)Num(a, 2), Game.m_worldLevel);
                if (inventory.AddItem(data)) p.Message(MessageHud.MessageType.TopLeft, "$msg_added " + data.m_shared.m_name, (int)Num(a, 2));
                else p.Message(MessageHud.MessageType.Center, "$inventory_full");
                break;
            case "items":
                Say("[items] " + string.Join(", ", inventory.GetAllItems().GroupBy(i => i.m_dropPrefab.name)
                    .Select(g => $"{g.Key} {g.Sum(i => i.m_stack)}")) + $" ({inventory.GetEmptySlots()} empty slots)");
                break;
            case "do":
                bool ok = a[1] switch
                {
                    "jump" => Do(() => p.Jump()) && !p.IsDead(),
                    "attack" => p.StartAttack(null, false),
                    "block" => p.BlockAttack(new HitData(), null),
                    "build" => p.PlacePiece("WoodWall"),
                    "eat" => inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_food > 0) is { } food && p.EatFood(food),
                    "inventory" => Do(InventoryGui.instance.Show),
                    "craft" => Do(InventoryGui.instance.Show) && Do(() => InventoryGui.instance.DoCrafting(p)),
                    "chat" => Do(() => Chat.instance.SendText("hello")),
                    "sail" or "steer" => Helm(p, a[1] == "sail" ? Vector3.forward : new Vector3(1f, 0f, 0f)),
                    _ => false,
                };
                Say($"do {a[1]}: {(ok ? "done" : "failed")}");
                break;
            default: Say("Unknown command: " + a[0]); break;
        }
    }

    private static bool Do(Action action) { action(); return true; }

    // The player takes the helm and works the sail (z) or the rudder (x).
    private static bool Helm(Player p, Vector3 moveDir)
    {
        (p.m_standingOnShip, p.m_attached) = (s_helm.m_ship, true);
        s_helm.ApplyControlls(moveDir);
        return true;
    }
}
