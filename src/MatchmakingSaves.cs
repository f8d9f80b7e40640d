/*
 * Reroutes the game's random-matchmaking menu action through the save-file page and lets a
 * matchmaking game hosted by this player write its save, using Harmony patches applied from a
 * BepInEx plugin. The matchmaking prefix sets PickerFlow and opens the saves page instead of
 * starting. While PickerFlow is set, the page's Load and New game buttons clear it and call
 * StartMatchmaking. StartMatchmaking sets Bypass so that its own re-entry into the original
 * matchmaking method passes straight through. Going back from the page, or the main menu starting,
 * also clears PickerFlow. A StatsManager.Awake postfix adds Matchmaking to the lobby types that
 * save, and two opt-in patches time loading and saving.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

// Lets you pick a save file when starting random matchmaking (no save = new game).
[BepInPlugin("com.matchmakingsaves.repo", "MatchmakingSaves", "1.0.1")]
public class MatchmakingSavesPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Assigned first thing in Awake, before PatchAll, so no patch can run while this is still
    /// null.
    /// </summary>
    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> SaveMatchmakingGames;
    internal static ConfigEntry<bool> RequireAlwaysHostRandom;
    internal static ConfigEntry<bool> TimingLogs;

    // True while we are routing the "New game" button through the save picker.
    internal static bool PickerFlow;
    // True while OnLoadGame re-enters MenuActionRandomMatchmaking on our behalf.
    internal static bool Bypass;

    private void Awake()
    {
        Log = Logger;
        // Each patch reads these entries through .Value when it runs, so a changed setting takes
        // effect on the next click or call.
        Enabled = Config.Bind(
            "General",
            "Enabled",
            true,
            "Show the save picker when starting random matchmaking. Turn off for fully vanilla matchmaking.");
        TimingLogs = Config.Bind(
            "Debug",
            "TimingLogs",
            false,
            "Log how long loading/saving a save file takes ([timing] lines in LogOutput.log).");
        RequireAlwaysHostRandom = Config.Bind(
            "General",
            "RequireAlwaysHostRandom",
            true,
            "Only show the save picker when the AlwaysHostRandom mod is loaded (a save can only be used when you host). Disable AlwaysHostRandom in the mod manager to play normal matchmaking.");
        SaveMatchmakingGames = Config.Bind(
            "Saving",
            "SaveMatchmakingGames",
            true,
            "Write the save file while you host a random matchmaking game.");

        // Patching comes after every Bind, because the patch methods dereference these static
        // entries.
        new Harmony("com.matchmakingsaves.repo").PatchAll(Assembly.GetExecutingAssembly());
        Log.LogInfo("MatchmakingSaves 1.0.1 loaded.");
    }

    /// <summary>
    /// Matches "AlwaysHostRandom" as a case-insensitive substring of either the plugin name or the
    /// GUID. A null name or GUID is treated as empty. Any exception while enumerating is logged and
    /// reported as not loaded, which sends the matchmaking prefix down the vanilla path.
    /// </summary>
    internal static bool AlwaysHostRandomLoaded()
    {
        try
        {
            foreach (BepInEx.PluginInfo plugin in Chainloader.PluginInfos.Values)
            {
                string name = plugin.Metadata.Name ?? "";
                string guid = plugin.Metadata.GUID ?? "";
                if (name.IndexOf("AlwaysHostRandom", StringComparison.OrdinalIgnoreCase) >= 0
                    || guid.IndexOf("AlwaysHostRandom", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
        }
        catch (Exception e)
        {
            Log.LogWarning("Could not check for AlwaysHostRandom: " + e.Message);
        }
        return false;
    }

    /// <summary>
    /// The private savedLobbyTypes list is read and changed in place by reflection, so the
    /// StatsManager instance itself sees the added entry.
    /// </summary>
    internal static void EnableSavingForMatchmaking(StatsManager statsManager)
    {
        try
        {
            if (!SaveMatchmakingGames.Value)
            {
                return;
            }

            FieldInfo field = AccessTools.Field(typeof(StatsManager), "savedLobbyTypes");
            // Null or any value that is not an IList lands here.
            if (!(field.GetValue(statsManager) is IList list))
            {
                Log.LogWarning("savedLobbyTypes not found - saving in matchmaking will not work.");
                return;
            }

            // Expects a generic list whose element type is an enum with a member named
            // Matchmaking. A non-generic list fails on the index and a missing member fails in
            // Enum.Parse; both are caught below.
            Type enumType = list.GetType().GetGenericArguments()[0];
            object matchmaking = Enum.Parse(enumType, "Matchmaking");
            // The Contains check keeps a repeated Awake from adding the entry twice.
            if (!list.Contains(matchmaking))
            {
                list.Add(matchmaking);
            }
            Log.LogInfo("Saving enabled for Matchmaking lobbies.");
        }
        catch (Exception e)
        {
            Log.LogError("Failed to patch savedLobbyTypes: " + e);
        }
    }
}

// Opens the save picker instead of starting right away; continuing passes the selected save
// (or null for a new one) into the original method.
[HarmonyPatch(typeof(SemiFunc), "MenuActionRandomMatchmaking")]
internal static class SemiFunc_MenuActionRandomMatchmaking_Patch
{
    /// <summary>
    /// Returning true runs the original method and returning false skips it. Only a plain menu
    /// click reaches the picker: the feature must be on, Bypass must be off, no save name may be
    /// given, and the AlwaysHostRandom requirement must hold.
    /// </summary>
    private static bool Prefix(string saveFileName, List<string> saveFileBackups)
    {
        if (!MatchmakingSavesPlugin.Enabled.Value)
        {
            return true;
        }
        if (MatchmakingSavesPlugin.Bypass)
        {
            return true;
        }

        // Already called with a save selected - let the original implementation run.
        if (saveFileName != null)
        {
            return true;
        }

        if (MatchmakingSavesPlugin.RequireAlwaysHostRandom.Value
            && !MatchmakingSavesPlugin.AlwaysHostRandomLoaded())
        {
            MatchmakingSavesPlugin.Log.LogInfo("AlwaysHostRandom not loaded: vanilla matchmaking.");
            return true;
        }

        MatchmakingSavesPlugin.Log.LogInfo("Random matchmaking intercepted: opening save picker.");
        // Set before the page opens so that the Load and New game prefixes on that page act on the
        // next press.
        MatchmakingSavesPlugin.PickerFlow = true;
        SemiFunc.MainMenuSetMultiplayer();
        MenuManager.instance.PageCloseAll();
        MenuManager.instance.PageOpen(MenuPageIndex.SaveFiles, false);
        return false;
    }
}

// OnLoadGame is what the "Load" button in the save list invokes.
// In picker flow it starts matchmaking with the chosen save; otherwise vanilla behaviour.
[HarmonyPatch(typeof(MenuPageSaves), "OnLoadGame")]
internal static class MenuPageSaves_OnLoadGame_Patch
{
    /// <summary>
    /// Resolved once when the class is initialised and reused for every press.
    /// </summary>
    private static readonly FieldInfo NameField =
        AccessTools.Field(typeof(MenuPageSaves), "currentSaveFileName");
    private static readonly FieldInfo BackupsField =
        AccessTools.Field(typeof(MenuPageSaves), "currentSaveFileBackups");

    private static bool Prefix(MenuPageSaves __instance)
    {
        if (!MatchmakingSavesPlugin.PickerFlow)
        {
            return true;
        }

        string name = NameField.GetValue(__instance) as string;
        if (string.IsNullOrEmpty(name))
        {
            // PickerFlow stays set, so a later Load or New game press is still redirected.
            return false; // nothing selected; stay on the picker
        }

        var backups = BackupsField.GetValue(__instance) as List<string>;
        // Cleared before starting, so the saves page behaves as usual from then on, even if the
        // start throws.
        MatchmakingSavesPlugin.PickerFlow = false;
        StartMatchmaking(name, backups);
        return false;
    }

    internal static void StartMatchmaking(string name, List<string> backups)
    {
        // With a null name, as from New game, the matchmaking prefix would otherwise open the
        // picker again. The finally block resets Bypass even on an exception, so later menu clicks
        // still reach the picker.
        MatchmakingSavesPlugin.Bypass = true;
        try
        {
            SemiFunc.MenuActionRandomMatchmaking(name, backups);
            MatchmakingSavesPlugin.Log.LogInfo(name != null
                ? "Random matchmaking started with save: " + name
                : "Random matchmaking started with a new save.");
        }
        finally
        {
            MatchmakingSavesPlugin.Bypass = false;
        }
    }
}

// "New game" on the picker means a brand new save.
[HarmonyPatch(typeof(MenuPageSaves), "OnNewGame")]
internal static class MenuPageSaves_OnNewGame_Patch
{
    private static readonly FieldInfo MaxSaveFilesField =
        AccessTools.Field(typeof(MenuPageSaves), "maxSaveFiles");
    private static readonly FieldInfo SaveFilesField =
        AccessTools.Field(typeof(MenuPageSaves), "saveFiles");

    private static bool Prefix(MenuPageSaves __instance)
    {
        if (!MatchmakingSavesPlugin.PickerFlow)
        {
            return true;
        }

        // Save-limit check before starting with a new save.
        try
        {
            // The unboxing cast throws if the field is missing or is not an int. The catch below
            // then logs this and skips the limit check.
            int maxSaveFiles = (int)MaxSaveFilesField.GetValue(__instance);
            var saveFiles = SaveFilesField.GetValue(__instance) as ICollection;
            // A limit of zero or less is treated as no limit. For example, with a limit of 5 and 5
            // existing saves, the popup shows and PickerFlow stays set.
            if (maxSaveFiles > 0 && saveFiles != null && saveFiles.Count >= maxSaveFiles)
            {
                MenuManager.instance.PageCloseAllAddedOnTop();
                MenuManager.instance.PagePopUp(
                    "Save File Limit Reached",
                    Color.red,
                    "You can only have " + maxSaveFiles + " save files at a time. " +
                    "Please delete some save files to make room for new ones.",
                    "OK",
                    true);
                return false;
            }
        }
        catch (Exception e)
        {
            MatchmakingSavesPlugin.Log.LogWarning("Save limit check failed, continuing: " + e.Message);
        }

        MatchmakingSavesPlugin.PickerFlow = false;
        // Null name and backups make the original method start with a new save.
        MenuPageSaves_OnLoadGame_Patch.StartMatchmaking(null, null);
        return false;
    }
}

// Leaving the picker without starting must clear the flag.
[HarmonyPatch(typeof(MenuPageSaves), "OnGoBack")]
internal static class MenuPageSaves_OnGoBack_Patch
{
    /// <summary>
    /// Runs before the original, so the flag is cleared whatever the back action then does.
    /// </summary>
    private static void Prefix() => MatchmakingSavesPlugin.PickerFlow = false;
}

[HarmonyPatch(typeof(MenuPageMain), "Start")]
internal static class MenuPageMain_Start_Patch
{
    /// <summary>
    /// Arriving at the main menu clears any picker state left by a path that skipped the page's
    /// buttons.
    /// </summary>
    private static void Postfix() => MatchmakingSavesPlugin.PickerFlow = false;
}

// Adds Matchmaking to the lobby types allowed to save the game state.
[HarmonyPatch(typeof(StatsManager), "Awake")]
internal static class StatsManager_Awake_Patch
{
    private static void Postfix(StatsManager __instance)
    {
        MatchmakingSavesPlugin.EnableSavingForMatchmaking(__instance);
    }
}

// OPT-IN ONLY (TimingLogs, default off).
[HarmonyPatch(typeof(StatsManager), "LoadGame")]
internal static class StatsManager_LoadGame_Timing
{
    /// <summary>
    /// Harmony passes __state from Prefix to Postfix. The stopwatch always starts and only the
    /// logging depends on TimingLogs.
    /// </summary>
    private static void Prefix(out Stopwatch __state) => __state = Stopwatch.StartNew();

    private static void Postfix(Stopwatch __state)
    {
        if (MatchmakingSavesPlugin.TimingLogs.Value && __state != null)
        {
            MatchmakingSavesPlugin.Log.LogInfo(
                "[timing] StatsManager.LoadGame took " + __state.ElapsedMilliseconds + " ms");
        }
    }
}

[HarmonyPatch(typeof(StatsManager), "SaveFileSave")]
internal static class StatsManager_SaveFileSave_Timing
{
    /// <summary>
    /// Same timing pattern as LoadGame, applied to writing the save.
    /// </summary>
    private static void Prefix(out Stopwatch __state) => __state = Stopwatch.StartNew();

    private static void Postfix(Stopwatch __state)
    {
        if (MatchmakingSavesPlugin.TimingLogs.Value && __state != null)
        {
            MatchmakingSavesPlugin.Log.LogInfo(
                "[timing] StatsManager.SaveFileSave took " + __state.ElapsedMilliseconds + " ms");
        }
    }
}
