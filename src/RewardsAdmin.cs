/*
 * Registers the rewards_reload, rewards_add and rewards_reset console commands and routes each
 * typed line either to direct execution on a server or, from a client, to the server over the
 * Admin RPC. On the server, the sender's host name must be in the admin list before Execute parses
 * the line. Results are localization tokens: the server returns them through the Message RPC, and
 * the local path localizes them before printing. Player changes apply only to an online session
 * and are saved and pushed to that player at once.
 */
using System;
using HarmonyLib;

namespace Rewards;

internal static class RewardsAdmin
{
    internal static void RPC_Admin(ZRpc rpc, string line)
    {
        // The sender's socket host name is checked against ZNet's admin list; a missing ZNet or a
        // non-admin gets the denied token and nothing runs.
        string result = ZNet.instance != null && ZNet.instance.ListContainsId(ZNet.instance.m_adminList, rpc.GetSocket().GetHostName()) ? Execute(line) : "$rw_cmd_denied";
        rpc.Invoke(RewardsRpc.Message, result);
    }

    internal static string Execute(string line)
    {
        // Empty entries are dropped, so repeated spaces create no empty parts; a blank line gives
        // zero parts and the usage token.
        string[] parts = line.Trim().Split([' '], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return "$rw_cmd_usage";
        }
        // Only the command word is matched case-insensitively; the player name keeps its case for
        // the comparison in FindOnline.
        switch (parts[0].ToLowerInvariant())
        {
            case "rewards_reload":
                RewardsConfig.Tick(force: true);
                return "$rw_cmd_reloaded";
            case "rewards_add":
                // The last word is the minute count and every word between it and the command
                // forms the name, so names may contain spaces: "rewards_add Old Bob -30" gives
                // name "Old Bob" and -30. The sum is clamped at 0, so 10 + (-30) leaves 0.
                return parts.Length < 3 || !int.TryParse(parts[parts.Length - 1], out int minutes) ? "$rw_cmd_usage" : Apply(string.Join(" ", parts, 1, parts.Length - 2), record => record.ActiveMinutes = Math.Max(0, record.ActiveMinutes + minutes));
            case "rewards_reset":
                // The reset values match a new PlayerRecord's defaults: 0 minutes, level 0
                // claimed, cycle 1.
                return parts.Length < 2 ? "$rw_cmd_usage" : Apply(string.Join(" ", parts, 1, parts.Length - 1), record => { record.ActiveMinutes = 0; record.ClaimedLevel = 0; record.Cycle = 1; });
        }
        return "$rw_cmd_usage";
    }

    /// <summary>
    /// Changes the first matching online session, saves at once and sends the new state, so nothing
    /// waits for the periodic save.
    /// </summary>
    private static string Apply(string name, Action<PlayerRecord> change)
    {
        RewardsSession? session = RewardsServer.FindOnline(name);
        if (session is null)
        {
            return "$rw_cmd_notfound";
        }
        change(session.Record);
        session.Dirty = true;
        RewardsDatabase.Save(session.Record);
        RewardsServer.SendState(session);
        return "$rw_cmd_done";
    }

    /// <summary>
    /// With no ZNet nothing happens. A server, including a listen host, executes and prints the
    /// localized result; a client forwards the full line, and the answer comes back through
    /// Message.
    /// </summary>
    internal static void Run(Terminal.ConsoleEventArgs args)
    {
        if (ZNet.instance == null)
        {
            return;
        }
        if (ZNet.instance.IsServer())
        {
            args.Context.AddString(RewardsText.L(Execute(args.FullLine)));
            return;
        }
        RewardsRpc.ToServer(RewardsRpc.Admin, args.FullLine);
    }
}

[HarmonyPatch(typeof(Terminal), "InitTerminal")]
internal static class Terminal_InitTerminal_Commands
{
    /// <summary>
    /// Runs on every terminal init; the commands are constructed for their registration side effect
    /// and the instances are not stored.
    /// </summary>
    private static void Postfix()
    {
        new Terminal.ConsoleCommand("rewards_reload", "Reloads the Levels folder (admin)", RewardsAdmin.Run);
        new Terminal.ConsoleCommand("rewards_add", "<player> <minutes> adds active minutes (admin)", RewardsAdmin.Run);
        new Terminal.ConsoleCommand("rewards_reset", "<player> resets progress (admin)", RewardsAdmin.Run);
    }
}
