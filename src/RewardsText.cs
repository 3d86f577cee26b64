/*
 * Localizes a token, with optional arguments, through the game's Localization, or returns it
 * unchanged when no instance exists.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Rewards;

internal static class RewardsText
{
    internal static string L(string text, params string[] args)
    {
        return Localization.instance is null ? text : args.Length != 0 ? Localization.instance.Localize(text, args) : Localization.instance.Localize(text);
    }
}
