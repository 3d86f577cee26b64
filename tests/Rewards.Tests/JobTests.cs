/*
 * Runs the game executable as separate server and client processes on a free loopback port, types
 * commands into them and matches their printed lines. GameTests holds shared config text and
 * helpers: Server waits for the listening line, Client waits for the spawn, Active queues bursts
 * of movement and actions, and OpenMinutes reads the active minutes from the open window. Commands
 * are only queued in stdin, so the tests wait on output rather than on sends. Each test builds its
 * own temporary folders, and processes started one after another on the same folder see the files
 * that earlier ones left.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using static Rewards.Tests.GameProcess;

namespace Rewards.Tests;

/// <summary>The jobs as a user runs them: the game executable as server and client on loopback.</summary>
public abstract class GameTests
{
    /// <summary>
    /// Turns the presence check off so that no modal interrupts the timing.
    /// </summary>
    internal const string NoPresence = "[03 - Presence]\nPresenceEnabled = false\n";
    internal const string OneLevel = "[1]\nMinutes = 60\nItems = Wood:1\n";
    // Two of these a second, so that every minute report (a real second at speed 60) holds a whole one.
    internal const string ActiveBurst = "walk 10|turn 100|do jump|do attack|wait 0.4";

    internal static GameProcess Server(string dir, int port, int speed = 60)
    {
        GameProcess server = new("server", dir, port, speed);
        server.Expect("Server listening");
        return server;
    }

    internal static GameProcess Client(int port, string dir = null, int speed = 60)
    {
        GameProcess client = new("client", dir ?? Folder(), port, speed);
        client.Expect(@"\[Player\] Bob spawned");
        client.Send("wait 0.5"); // the access button shows from the next interface frame on
        return client;
    }

    internal static void Active(GameProcess client, int seconds)
    {
        // For example, Active(client, 4) sends 8 bursts, each ending in a 0.4 s wait.
        for (int i = 0; i < seconds * 2; i++) client.Send(ActiveBurst.Split('|'));
    }

    /// <summary>Opens the window, reads the active minutes from its header and leaves it open.</summary>
    internal static int OpenMinutes(GameProcess client)
    {
        client.Send("click RW_AccessButton", "screen");
        // Expect moves the cursor past the header line, so later Expects start after it.
        return int.Parse(client.Expect(@"Main/Time: Active time: (\d+)min").Groups[1].Value);
    }
}

public class ServerJobTests : GameTests
{
    [Fact]
    public void StartWritesEveryConfigEntryAndClampsEditedValues()
    {
        // IdleMinutes 7 is within range and kept, while ServerStillMinutes 999 must come back as
        // 60.
        string dir = Folder((Config, "[02 - Activity]\nIdleMinutes = 7\nServerStillMinutes = 999\n"));
        using (GameProcess server = Server(dir, FreePort()))
        {
            server.Expect(@"\[Levels\] Loaded 0 levels");
            Assert.Contains("[Info : Rewards] Rewards 1.0.0 loaded.", server.Output);
        }
        // Read after the using block has quit the server.
        string cfg = File.ReadAllText(Path.Combine(dir, Config));
        // "ButtonPosition = " checks only that the key is written, whatever its value.
        foreach (string entry in new[] { "LockConfiguration = true", "IdleMinutes = 7", "ActivityMinCriteria = 2", "ServerStillMinutes = 60", "PresenceEnabled = true", "PresenceMinMinutes = 20", "PresenceMaxMinutes = 40", "PresenceResponseMinutes = 10", "RestartAfterLastLevel = true", "ButtonPosition = " })
            Assert.Contains(entry, cfg);
        Assert.Contains("# Acceptable value range: From 1 to 4", cfg);
        // Splitting gives one piece more than the number of occurrences, so 8 entries are marked
        // synced.
        Assert.Equal(8, cfg.Split("[Synced with server]").Length - 1);
        Assert.Contains("Changed in game with Ctrl + drag. [Local]", cfg);
    }

    [Fact]
    public void LevelFilesMergeWarnReloadAndReachTheClient()
    {
        int port = FreePort();
        // a.cfg defines levels 1 and 2. sub/b.cfg repeats level 2, which is dropped in favour of
        // a.cfg, and adds level 3 with an unknown item, so 2 levels load.
        string dir = Folder((Config, NoPresence),
            ("BepInEx/config/Rewards/Levels/a.cfg", "[1]\nMinutes = 0\nItems = Wood:1\n[2]\nMinutes = 10\nItems = Stone:2\n"),
            ("BepInEx/config/Rewards/Levels/sub/b.cfg", "[2]\nMinutes = 99\nItems = Resin:1\n[3]\nMinutes = 20\nItems = Nope:1\n"));
        using GameProcess server = Server(dir, port);
        // The dot between sub and b matches either path separator. Expect scans forward, so this
        // warning must come before the duplicate one.
        server.Expect(@"\[Levels\] sub.b\.cfg: Level 3 uses unknown item 'Nope'");
        server.Expect(@"sub.b\.cfg: level 2 already defined in a\.cfg");
        server.Expect(@"Loaded 2 levels");
        using GameProcess client = Client(port);
        client.Send("click RW_AccessButton", "screen");
        client.Expect("Main/Level: Level 0 of 2 claimed");

        // Adding level 4 to a watched file must reload the server within 10 s and reach the
        // connected client without a rejoin.
        File.AppendAllText(Path.Combine(dir, "BepInEx/config/Rewards/Levels/a.cfg"), "[4]\nMinutes = 30\nItems = Honey:3\n");
        server.Expect(@"Loaded 3 levels", 10);
        client.Send("wait 1", "screen");
        client.Expect("Main/Level: Level 0 of 3 claimed");
        server.Send("console rewards_reload");
        server.Expect("Reward levels reloaded.");
    }

    [Fact]
    public void AdminCommandsNeedTheAdminList()
    {
        int port = FreePort();
        using GameProcess server = Server(Folder((Levels, OneLevel), (Config, NoPresence)), port);
        using GameProcess client = Client(port);
        // The folder has no adminlist.txt, so the client's command is refused.
        client.Send("console rewards_add Bob 30");
        client.Expect("You are not allowed to use rewards commands.");
        // The three commands are a valid add, an unknown player and a missing amount, which is
        // answered with a usage line.
        server.Send("console rewards_add Bob 30", "console rewards_add Nobody 30", "console rewards_add Bob");
        server.Expect("Done: the player's progress was updated.");
        server.Expect("No online player with that name.");
        server.Expect("Usage: rewards_reload");
        // The 30 minutes added on the server show in the client's header.
        Assert.Equal(30, OpenMinutes(client));
    }

    [Fact]
    public void MinutesAreSavedAtShutdownAndOnLeave()
    {
        // At speed 20 a minute takes 3 s and the 5-minute save 15 s, so only shutdown or leave saves here.
        int port = FreePort();
        string dir = Folder((Levels, OneLevel), (Config, NoPresence));
        int first, second;
        using (GameProcess server = Server(dir, port, 20))
        using (GameProcess client = Client(port, null, 20))
        {
            // Four active seconds at speed 20 cover at least one reported minute.
            Active(client, 4);
            client.Send("wait 3.5"); // the last active minute has been reported
            first = OpenMinutes(client);
            Assert.True(first > 0, client.Output);
            // The server quits while the client is still joined, so only the shutdown save can
            // keep first.
            server.Quit();
        }
        using (GameProcess server = Server(dir, port, 20))
        {
            using (GameProcess client = Client(port, null, 20))
            {
                Assert.Equal(first, OpenMinutes(client));
                // Escape closes the window so that input reaches the player.
                client.Send("key Escape");
                Active(client, 4);
                client.Send("wait 3.5");
                second = OpenMinutes(client);
                Assert.True(second > first, client.Output);
            }
            // Leaving must be logged before the kill. The kill saves nothing, so second can only
            // come from the save on leave.
            server.Expect("Player Bob disconnected");
            server.Kill();
        }
        using GameProcess restarted = Server(dir, port);
        using GameProcess rejoined = Client(port);
        Assert.Equal(second, OpenMinutes(rejoined));
    }
}

public class ClientJobTests : GameTests
{
    [Fact]
    public void JoinSendsLevelsAndOnlyActiveMovingMinutesCount()
    {
        int port = FreePort();
        using GameProcess server = Server(Folder((Levels, "[1]\nMinutes = 50\nItems = Wood:10\n[2]\nMinutes = 90\nItems = Stone:1\n"),
            (Config, NoPresence + "[02 - Activity]\nServerStillMinutes = 1\n")), port);
        using GameProcess client = Client(port);
        client.Send("wait 3");
        // Three seconds at speed 60 are three minutes without input.
        Assert.Equal(0, OpenMinutes(client)); // no input at all: idle minutes
        client.Expect("Main/Level: Level 0 of 2 claimed");
        client.Send("key Escape");
        Active(client, 4);
        int active = OpenMinutes(client);
        // Four seconds of bursts are about four minutes. The range allows for the timing of minute
        // reports.
        Assert.InRange(active, 2, 5);
        client.Send("key Escape");
        // Turning, jumping and attacking on one spot stops counting after ServerStillMinutes.
        for (int i = 0; i < 3; i++) client.Send("turn 100", "do jump", "do attack", "wait 1");
        int still = OpenMinutes(client);
        client.Send("key Escape");
        for (int i = 0; i < 4; i++) client.Send("turn 100", "do jump", "do attack", "wait 1");
        // Four more seconds on the same spot must add nothing.
        Assert.Equal(still, OpenMinutes(client));
    }

    [Fact]
    public void ClaimDeliversItemsOnceAndNeedsInventorySpace()
    {
        int port = FreePort();
        using GameProcess server = Server(Folder((Levels, "[1]\nMinutes = 0\nItems = Wood:100, Stone:50\n[2]\nMinutes = 0\nItems = SwordBronze:1\n"), (Config, NoPresence)), port);
        using (GameProcess client = Client(port))
        {
            client.Send("click RW_AccessButton", "click CLAIM LEVEL 1", "wait 1", "items");
            client.Expect(@"\[Message\] Added Wood x100");
            // 29 empty slots, against 32 in the empty inventory of the rejoined client.
            client.Expect(@"\[items\] Wood 100, Stone 50 \(29 empty slots\)");
            client.Send("key Escape");
            // 29 swords fill every free slot, so level 2's sword cannot fit.
            for (int i = 0; i < 29; i++) client.Send("give SwordBronze 1");
            client.Send("click RW_AccessButton", "screen");
            client.Expect(@"Main/Button/Label: NOT ENOUGH INVENTORY SPACE");
        }
        using GameProcess rejoined = Client(port);
        rejoined.Send("wait 4", "items");
        // The rejoined client is a fresh process with an empty inventory. The optional space
        // allows for an empty item list, and no "Added" shows that nothing was delivered again.
        rejoined.Expect(@"\[items\]  ?\(32 empty slots\)");
        Assert.DoesNotContain("Added", rejoined.Output);
    }

    [Fact]
    public void BossKeyHoldsTheLevelUntilPresent()
    {
        int port = FreePort();
        using GameProcess server = Server(Folder((Levels, "[1]\nMinutes = 0\nItems = Wood:5\nRequiredKey = defeated_eikthyr\n"), (Config, NoPresence)), port);
        using GameProcess client = Client(port);
        client.Send("click RW_AccessButton", "screen");
        client.Expect("Detail/Info: Requires Eikthyr defeated");
        client.Expect("Main/Button/Label: DEFEAT THE REQUIRED BOSS FIRST");
        client.Send("key Escape", "setkey defeated_eikthyr", "click RW_AccessButton", "click CLAIM LEVEL 1", "wait 1", "items");
        // The trailing space keeps a larger count such as "Wood 50" from matching.
        client.Expect(@"\[items\] Wood 5 ");
    }
}

public class InterfaceJobTests : GameTests
{
    /// <summary>
    /// At speed 60 a check comes every real second and must be answered within three.
    /// </summary>
    const string Presence = "[03 - Presence]\nPresenceMinMinutes = 1\nPresenceMaxMinutes = 1\nPresenceResponseMinutes = 3\n";

    [Fact]
    public void PresenceCheckIsAnsweredOrPausesTime()
    {
        int port = FreePort();
        using GameProcess server = Server(Folder((Levels, OneLevel), (Config, Presence)), port);
        using GameProcess client = Client(port);
        client.Send("wait 2");
        // After 2 s a check is due and shows as "!" on the badge.
        Assert.Contains("RW_AccessButton/Badge/Count: !", client.Screen());
        client.Send("click RW_AccessButton");
        string modal = client.Screen();
        Assert.Contains("RW_Presence/Box/Title: Are you still there?", modal);
        // Under three minutes are left, shown as mm:ss.
        Assert.Matches(@"RW_Presence/Box/Timer: 0[0-3]:\d\d", modal);
        client.Send("click I'm here");
        // The click's report names the presence button it hit.
        client.Expect(@"click .*RW_Presence/Box/Button/Label: done");
        Assert.DoesNotContain("RW_Presence", client.Screen());
        client.Send("key Escape");
        Active(client, 2);
        Assert.True(OpenMinutes(client) > 0, client.Output); // answered: time goes on
        // The next check comes a minute later; left unanswered past its 3 minutes, time stops.
        client.Send("wait 3");
        string paused = client.Screen();
        Assert.Contains("Main/Next: Time is paused until you answer the presence check", paused);
        Assert.Contains("RW_Presence/Box/Timer: Time paused", paused);
        client.Send("key Escape");
        Active(client, 2);
        // Two seconds of activity while paused leave the minutes as they were on the paused
        // screen.
        Assert.Equal(Regex.Match(paused, @"Active time: (\d+)min").Groups[1].Value, OpenMinutes(client).ToString());
    }

    [Fact]
    public void PresenceCheckIsOffWhenDisabled()
    {
        int port = FreePort();
        using GameProcess server = Server(Folder((Levels, OneLevel), (Config, Presence + "PresenceEnabled = false\n")), port);
        using GameProcess client = Client(port);
        // The timings are the same as in the test above, but no badge appears after three seconds.
        client.Send("wait 3");
        string screen = client.Screen();
        Assert.Contains("RW_AccessButton [button]", screen);
        Assert.DoesNotContain("Badge/Count", screen);
    }

    [Fact]
    public void WindowOpensPagesSelectsAndCloses()
    {
        int port = FreePort();
        string levels = "";
        // Levels 1 to 8 need 10 to 80 minutes.
        for (int i = 1; i <= 8; i++) levels += $"[{i}]\nMinutes = {i * 10}\nItems = Wood:{i}\n";
        using GameProcess server = Server(Folder((Levels, levels), (Config, NoPresence)), port);
        using GameProcess client = Client(port);
        client.Send("click RW_AccessButton");
        string first = client.Screen();
        Assert.Contains("Main/Time: Active time: 0min", first);
        Assert.Contains("Main/Level: Level 0 of 8 claimed", first);
        Assert.Contains("Main/Next: Next reward in 10min", first);
        // The first page shows markers up to level 6 only.
        Assert.Contains("Marker/Number: Level 6", first);
        Assert.DoesNotContain("Level 7", first);
        Assert.Contains("Detail/Title: Level 1  ·  10min", first);
        Assert.Contains("Main/Button/Label: NOT ENOUGH ACTIVE TIME YET", first);

        client.Send("click >", "click >");
        string paged = client.Screen();
        Assert.Contains("Marker/Number: Level 8", paged);
        Assert.DoesNotContain("Marker/Number: Level 2\n", paged);
        // Level 8 stays selected after paging back, and its 80 minutes show as 1h 20min.
        client.Send("click Level 8", "click <");
        string selected = client.Screen();
        Assert.Contains("Detail/Title: Level 8  ·  1h 20min", selected);
        Assert.Contains("Marker/Number: Level 2", selected);

        client.Send("click Close", "wait 0.5");
        Assert.DoesNotContain("RW_Window", client.Screen());
        // Escape with the window open closes only the window. The pause menu opens on the next
        // Escape.
        client.Send("click RW_AccessButton", "key Escape", "wait 0.5");
        Assert.DoesNotContain("RW_Window", client.Screen());
        Assert.DoesNotContain("pause menu opened", client.Output);
        client.Send("key Escape");
        client.Expect(@"\[Menu\] pause menu opened");
    }

    [Fact]
    public void AccessButtonCountsReadyLevelsMovesWithCtrlAndHidesWithTheHud()
    {
        int port = FreePort();
        // The client's folder is kept so that its config can be read.
        string dir = Folder();
        using GameProcess server = Server(Folder((Levels, "[1]\nMinutes = 0\nItems = Wood:1\n[2]\nMinutes = 0\nItems = Stone:1\n"), (Config, NoPresence)), port);
        using GameProcess client = Client(port, dir);
        // Two levels of 0 minutes give a badge of 2.
        Assert.Contains("RW_AccessButton/Badge/Count: 2", client.Screen());
        // A Ctrl drag moves the button and saves its position in the client's config.
        client.Send("drag RW_AccessButton 100 50 ctrl");
        client.Expect("drag RW_AccessButton: done");
        Assert.Contains("ButtonPosition = {\"x\":120.0,\"y\":122.0}", File.ReadAllText(Path.Combine(dir, Config)));
        // A drag without Ctrl must leave the saved position unchanged.
        client.Send("drag RW_AccessButton 300 0");
        client.Expect("drag RW_AccessButton: done");
        Assert.Contains("ButtonPosition = {\"x\":120.0,\"y\":122.0}", File.ReadAllText(Path.Combine(dir, Config)));
        // Hiding the HUD hides the button too.
        client.Send("hud");
        Assert.DoesNotContain("RW_AccessButton", client.Screen());
    }
}

public class SyncJobTests : GameTests
{
    [Fact]
    public void LockedSettingsFollowTheServerAndOwnValuesReturn()
    {
        // The scenario runs twice, locked and then unlocked, each time with a new port and new
        // folders.
        foreach (bool locked in new[] { true, false })
        {
            int port = FreePort();
            string dir = Folder((Config, "[02 - Activity]\nActivityMinCriteria = 1\n"));
            using GameProcess server = Server(Folder((Levels, OneLevel),
                (Config, NoPresence + $"[01 - General]\nLockConfiguration = {(locked ? "true" : "false")}\n[02 - Activity]\nActivityMinCriteria = 4\n")), port);
            using GameProcess client = Client(port, dir);
            // When locked, the client takes the server's 4. When unlocked, it keeps its own 1.
            Assert.Matches(locked ? "config from server \\(locked\\): took .*ActivityMinCriteria=4" : "config from server \\(unlocked\\)", client.Output);
            // Moving, turning, jumping and attacking meet three criteria: enough for 1, not for 4.
            Active(client, 3);
            int minutes = OpenMinutes(client);
            // Three criteria met fall short of 4, so no minute counts when locked.
            Assert.True(locked ? minutes == 0 : minutes > 0, client.Output);
            client.Quit();
            // The client's file keeps its own 1 even after it has used the server's value.
            Assert.Contains("ActivityMinCriteria = 1", File.ReadAllText(Path.Combine(dir, Config)));
        }
    }
}
