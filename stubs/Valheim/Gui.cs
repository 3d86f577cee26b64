// Stand-in for Valheim's interface and input classes: InventoryGui, Hud, Menu, GameCamera, ZInput, EnvMan, AudioMan, ...
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "", m_text = "";

    public void Set(string topic, string text) { m_topic = topic; m_text = text; }
}

/// <summary>The inventory screen: m_inventoryRoot is shown while it is open.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public GameObject m_inventoryRoot;
    public TMP_Text m_containerName;
    public Button m_takeAllButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_inventoryRoot.SetActive(false);
    }

    public static bool IsVisible() => instance && instance.m_inventoryRoot.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() => m_inventoryRoot.SetActive(true);

    public void Hide() => m_inventoryRoot.SetActive(false);

    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Tab)) { if (IsVisible()) Hide(); else Show(); }
        if (IsVisible()) UpdateCrafting(Player.m_localPlayer, false);
    }

    /// <summary>
    /// The body is empty here, while the game refreshes its crafting panel in this call.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrafting(Player player, bool focusQuantity) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        // No recipe is checked, no resources are taken and no item is made, unlike the game; only
        // the message is shown.
        if (player && IsVisible()) player.Message(MessageHud.MessageType.Center, "$msg_crafted");
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    private static bool m_userHidden;

    private void Awake() => instance = this;
    public static bool IsUserHidden() => m_userHidden;
    public static void SetUserHidden(bool hidden) => m_userHidden = hidden;

    /// <summary>The game's HUD widgets are not modelled; plug-ins ride on this per-frame call.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>The pause menu: Escape opens and closes it.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape)) return;
        m_visible = !m_visible;
        System.Console.WriteLine(m_visible ? "[Menu] pause menu opened" : "[Menu] pause menu closed");
    }
}

public static class TextInput
{
    /// <summary>The stand-in has no text dialog of its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => false;
}

/// <summary>Turns with the mouse; the cursor is free while a game window is open.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;

    private void Update()
    {
        Vector2 delta = ZInput.GetMouseDelta();
        // Only yaw turns here, by the raw mouse x delta in degrees; the game's camera also pitches
        // and follows the player.
        transform.rotation = Quaternion.Euler(0f, delta.x, 0f) * transform.rotation;
        UpdateMouseCapture();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Menu.IsVisible();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        ZCursor.Visible = free;
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool Visible { get; set; }
    public static void Show() => Visible = true;
}

/// <summary>Keyboard, buttons and mouse, fed by the game exe; a press lasts one frame.</summary>
public static class ZInput
{
    private static readonly HashSet<string> s_held = new(), s_pressed = new(), s_down = new();
    private static Vector2 s_mouse, s_nextMouse;

    public static bool GetKey(KeyCode key, bool logWarning = true) => s_held.Contains(key.ToString()) || s_down.Contains(key.ToString());
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_down.Contains(key.ToString());
    public static bool GetButtonDown(string name) => s_down.Contains(name);
    public static Vector2 GetMouseDelta() => s_mouse;

    /// <summary>A KeyCode name or a button name (e.g. JoyButtonB), down during the next frame.</summary>
    public static void Press(string name) => s_pressed.Add(name);
    public static void SetHeld(KeyCode key, bool held) { if (held) s_held.Add(key.ToString()); else s_held.Remove(key.ToString()); }
    public static void MoveMouse(Vector2 delta) => s_nextMouse += delta;

    /// <summary>Called by the game exe before each frame.</summary>
    public static void NextFrame()
    {
        s_down.Clear();
        s_down.UnionWith(s_pressed);
        s_pressed.Clear();
        (s_mouse, s_nextMouse) = (s_nextMouse, Vector2.zero);
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayLengthSec = 1200f;

    private void Awake() => instance = this;

    /// <summary>0 and 1 are midnight, 0.5 noon; the world starts at dawn.</summary>
    public float GetDayFraction() => (Time.time / m_dayLengthSec + 0.25f) % 1f;
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (!m_masterMixer) m_masterMixer = new AudioMixer("MasterMixer", "Master", "Master/SFX", "Master/SFX/Underwater", "Master/Music");
    }
}

/// <summary>Console commands; a new ConsoleCommand registers itself.</summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new(StringComparer.OrdinalIgnoreCase);
    private static bool m_terminalInitialized;

    public class ConsoleCommand
    {
        public readonly string Command, Description;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            (Command, Description, m_action) = (command, description, action);
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public class ConsoleEventArgs
    {
        public readonly string FullLine;
        public readonly string[] Args;
        public readonly Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            (FullLine, Context) = (line, context);
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }
    }

    protected virtual void Awake() => InitTerminal();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Lists the commands", args =>
        {
            foreach (var c in commands.Values) args.Context.AddString(c.Command + " - " + c.Description);
        });
    }

    public void TryRunCommand(string line)
    {
        var args = new ConsoleEventArgs(line.Trim(), this);
        if (args.Args.Length == 0) return;
        if (commands.TryGetValue(args.Args[0], out var command)) command.RunAction(args);
        else AddString("Unknown command: " + args.Args[0]);
    }

    public virtual void AddString(string text) => System.Console.WriteLine(text);
}

public class Console : Terminal
{
    public static Console instance;

    protected override void Awake() { instance = this; base.Awake(); }
    public void Print(string text) => AddString(text);
}

public class Chat : Terminal
{
    public static Chat instance;

    protected override void Awake() { instance = this; base.Awake(); }
    public override void AddString(string text) => base.AddString("[Chat] " + text);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendText(string text)
    {
        // Nothing is sent to other players as in the game; the line is only printed locally after
        // the player name.
        if (Player.m_localPlayer) AddString(ZNet.m_playerName + ": " + text);
    }
}

/// <summary>English words; plug-ins add theirs. "$key" tokens are replaced, then $1, $2... by the words.</summary>
public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ??= new Localization();

    private readonly Dictionary<string, string> m_translations = new()
    {
        ["msg_added"] = "Added", ["inventory_full"] = "Inventory full", ["msg_youdied"] = "You died",
        ["msg_respawned"] = "You woke up", ["msg_ate"] = "You ate", ["msg_crafted"] = "Crafted",
        ["item_wood"] = "Wood", ["item_stone"] = "Stone", ["item_resin"] = "Resin", ["item_coins"] = "Coins",
        ["item_honey"] = "Honey", ["item_sword_bronze"] = "Bronze sword",
        ["enemy_eikthyr"] = "Eikthyr", ["enemy_gdking"] = "The Elder", ["enemy_bonemass"] = "Bonemass",
        ["enemy_dragon"] = "Moder", ["enemy_goblinking"] = "Yagluth", ["enemy_seekerqueen"] = "The Queen",
        ["enemy_fader"] = "Fader",
    };

    public void AddWord(string key, string value) => m_translations[key] = value;
    /// <summary>
    /// This stub always gives English, while the game returns the language the player chose.
    /// </summary>
    public string GetSelectedLanguage() => "English";

    public string Localize(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\$(\w+)",
        m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);

    public string Localize(string text, params string[] words)
    {
        text = Localize(text);
        for (int i = words.Length; i > 0; i--) text = text.Replace("$" + i, Localize(words[i - 1]));
        return text;
    }
}
