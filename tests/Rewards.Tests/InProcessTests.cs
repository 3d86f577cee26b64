/*
 * Loads the Rewards plug-in inside the test process and drives it directly. The tests check
 * English texts for every $rw_ token in the source, connect an in-process ZNet client of an older
 * version to a separately run server, call the private grant handler twice by reflection, and hide
 * a hovered button in the middle of its animation. Frames advance only when a test calls
 * Engine.RunFrame. Statics such as ZNet.instance and Player.m_localPlayer are shared between
 * tests, so the tests destroy or shut down what they create.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static Rewards.Tests.GameProcess;

namespace Rewards.Tests;

/// <summary>The plug-in loaded into this process, as the chainloader loads it.</summary>
public class InProcessTests
{
    [Fact]
    public void EveryTokenHasAnEnglishText()
    {
        LocalizationManager.Localizer.Load();
        string sentence = Localization.instance.Localize("$rw_level_of", "2", "5");
        // Requires a word character first and then 2 and 5 in order, so a token left untranslated
        // (starting with $) fails.
        Assert.Matches(@"^\w.* 2 .* 5\b", sentence);
        string src = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(src, "src", "Rewards.csproj"))) src = Path.GetDirectoryName(src)!;
        string code = string.Concat(Directory.GetFiles(Path.Combine(src, "src"), "*.cs").Select(File.ReadAllText));
        // Takes distinct tokens from the top-level .cs files of src. The pinned count of 27 fails
        // when a token is added or removed.
        string[] tokens = Regex.Matches(code, @"\$rw_[a-z_]+").Select(m => m.Value).Distinct().ToArray();
        Assert.Equal(27, tokens.Length);
        // A token without English text comes back still containing $rw_.
        foreach (string token in tokens) Assert.DoesNotContain("$rw_", Localization.instance.Localize(token));
    }

    [Fact]
    public void ClientOfAnotherVersionIsRefused()
    {
        int port = FreePort();
        using GameProcess server = GameTests.Server(Folder(), port);
        Paths.GameRootPath = Folder();
        Chainloader.Start();
        // Lower than the 1.0.0 that the server requires.
        RewardsPlugin.ConfigSync.CurrentVersion = "0.9.0";
        (ZNet.m_isServer, ZNet.m_port, ZNet.m_hostName, ZNet.m_playerName) = (false, port, "76561198000000002", "Old");
        GameObject net = new("ZNet");
        net.AddComponent<ZNet>();
        // Up to 200 frames, 20 ms apart. Each frame runs ZNet.Update, which connects and handles
        // received frames. The loop stops early once the server prints "disconnected".
        for (int i = 0; i < 200 && !server.Saw("disconnected"); i++) { Engine.RunFrame(); Thread.Sleep(20); }
        server.Expect("Disconnecting 76561198000000002: client has Rewards 0.9.0, this server requires 1.0.0 or newer");
        server.Expect("Player .* disconnected");
        // No server line, connected or disconnected, may name the refused client.
        Assert.DoesNotContain("Player Old", server.Output);
        // Closes the socket, and the lost flag stops the client from connecting again.
        ZNet.instance.Shutdown();
    }

    [Fact]
    public void GrantSentAgainAfterDeliveryIsNotDeliveredTwice()
    {
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        Player player = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        MethodInfo grant = typeof(RewardsClient).GetMethod("RPC_Grant", BindingFlags.NonPublic | BindingFlags.Static)!;
        ZPackage pkg = new();
        // One grant of 5 Wood is serialised once. Each call gets a fresh copy of the bytes,
        // because reading a package moves its position.
        RewardsRpc.WriteItems(pkg, new List<GrantItem> { new() { Prefab = "Wood", Amount = 5 } });
        RewardsClient.Tick();
        Thread.Sleep(3100);
        // Grant id 7 is sent twice with a null rpc. The total of 5 rather than 10 shows that the
        // second call delivered nothing.
        for (int i = 0; i < 2; i++) grant.Invoke(null, new object[] { null!, 7L, new ZPackage(pkg.GetArray()) });
        Assert.Equal(5, player.GetInventory().GetAllItems().Sum(i => i.m_stack));
        UnityEngine.Object.Destroy(player.gameObject);
    }

    [Fact]
    public void ButtonHiddenMidSweepComesBackWithoutTheStreak()
    {
        Hud hud = new GameObject("Hud").AddComponent<Hud>();
        Engine.RunFrame();
        RewardsButton button = RewardsButton.Create(new GameObject("Panel").transform, "Claim", 200, 48, () => { });
        // Reads the private _sweep image by reflection.
        var sweep = (UnityEngine.UI.Image)typeof(RewardsButton).GetField("_sweep", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(button)!;
        // Hovering, 100 ms, a frame and a Tick make the sweep visible (alpha above 0).
        button.OnPointerEnter(new PointerEventData());
        Thread.Sleep(100);
        Engine.RunFrame();
        RewardsButton.Tick();
        Assert.True(sweep.color.a > 0);
        // Turning the button off and on must clear the alpha at once, with no frame in between.
        button.gameObject.SetActive(false);
        button.gameObject.SetActive(true);
        Assert.Equal(0f, sweep.color.a);
        UnityEngine.Object.Destroy(hud.gameObject);
    }
}
