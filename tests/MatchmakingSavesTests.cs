using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;
using static MatchmakingSavesPlugin;

// One class, so the tests run one at a time: the plug-in's state is static.
public class MatchmakingSavesTests : IDisposable
{
    /// <summary>
    /// Holds what was printed during loading; the load test reads it because the static constructor
    /// runs only once.
    /// </summary>
    private static readonly string LoadOutput;

    // The host's part, once per test run and before any test: BepInEx loads the plug-in, then the game's scene starts.
    static MatchmakingSavesTests()
    {
        LoadOutput = Run(() =>
        {
            var self = typeof(MatchmakingSavesPlugin).GetCustomAttribute<BepInPlugin>();
            Chainloader.PluginInfos[self.GUID] = new PluginInfo { Metadata = self };
            typeof(MatchmakingSavesPlugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(new MatchmakingSavesPlugin(), null);
            MenuManager.instance = new MenuManager();
            new StatsManager().Awake();
        });
    }

    public void Dispose()
    {
        PickerFlow = false;
        Chainloader.PluginInfos.Remove("AlwaysHostRandom");
    }

    private static string Run(Action action)
    {
        // The old writer is put back in finally, so an action that throws does not leave the
        // console redirected for later tests.
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    // Runs the action with the setting changed for it alone.
    private static string With(ConfigEntry<bool> setting, bool value, Action action)
    {
        // The settings are static and shared by every test, so the old value is put back even when
        // the action throws.
        bool before = setting.Value;
        setting.Value = value;
        try
        {
            return Run(action);
        }
        finally
        {
            setting.Value = before;
        }
    }

    private static void Matchmaking() => SemiFunc.MenuActionRandomMatchmaking(null, null);

    private static void AddAlwaysHostRandom()
    {
        Chainloader.PluginInfos["AlwaysHostRandom"] =
            new PluginInfo { Metadata = new BepInPlugin("AlwaysHostRandom", "AlwaysHostRandom", "1.0.0") };
    }

    [Fact]
    public void LoadingBindsTheSettingsAndAppliesThePatches()
    {
        Assert.Contains("MatchmakingSaves 1.0.1 loaded.", LoadOutput);
        Assert.True(Enabled.Value);
        Assert.True(RequireAlwaysHostRandom.Value);
        Assert.True(SaveMatchmakingGames.Value);
        Assert.False(TimingLogs.Value);
        // Counts every method Harmony has patched in the process, so no other patches may be
        // applied during the run.
        Assert.Equal(8, Harmony.GetAllPatchedMethods().Count());
    }

    [Fact]
    public void RandomMatchmakingOpensTheSaveListOnlyWhenItCanHost()
    {
        // AlwaysHostRandom is not loaded yet and RequireAlwaysHostRandom is on, so the vanilla
        // path runs; turning the requirement off opens the save list anyway.
        Assert.Contains("starting a new game", Run(Matchmaking));
        Assert.False(PickerFlow);
        Assert.Contains("page SaveFiles opened", With(RequireAlwaysHostRandom, false, Matchmaking));

        AddAlwaysHostRandom();
        string picker = Run(Matchmaking);
        Assert.Contains("page SaveFiles opened", picker);
        Assert.DoesNotContain("hosting", picker);
        Assert.True(PickerFlow);
        Assert.Contains("starting a new game", With(Enabled, false, Matchmaking));
        // With the picker on, a save name from the caller still goes straight to the vanilla load.
        Assert.Contains("loading save A", Run(() => SemiFunc.MenuActionRandomMatchmaking("A", null)));
    }

    [Fact]
    public void LoadInThePickerStartsMatchmakingOnceWithTheSelectedSave()
    {
        AddAlwaysHostRandom();
        var saves = new MenuPageSaves();
        Run(Matchmaking);
        // No save is selected, so Load in the picker prints nothing and the picker stays active.
        Assert.Empty(Run(saves.OnLoadGame));
        Assert.True(PickerFlow);

        saves.currentSaveFileName = "A";
        saves.currentSaveFileBackups = new List<string> { "A_backup" };
        string load = Run(saves.OnLoadGame);
        // Exactly one hosting line is allowed: a single Load must start matchmaking only once.
        Assert.Single(load.Split('\n'), line => line.StartsWith("Game: hosting"));
        Assert.Contains("loading save A (backups: A_backup)", load);
        // The previous Load ended the picker, so this Load falls back to the single-player button.
        Assert.Contains("in single player", Run(saves.OnLoadGame));
    }

    [Fact]
    public void NewGameInThePickerStartsMatchmakingWithANewSaveBelowTheLimit()
    {
        AddAlwaysHostRandom();
        var saves = new MenuPageSaves();
        // Fills the list up to maxSaveFiles, which is three here: save0, save1 and save2.
        saves.saveFiles.AddRange(Enumerable.Range(0, saves.maxSaveFiles).Select(i => "save" + i));
        Run(Matchmaking);
        string full = Run(saves.OnNewGame);
        Assert.Contains("Save File Limit Reached", full);
        Assert.DoesNotContain("hosting", full);

        // Two of three slots are now used, below the limit, so New Game hosts.
        saves.saveFiles.RemoveAt(0);
        string started = Run(saves.OnNewGame);
        Assert.Contains("hosting", started);
        Assert.Contains("starting a new game", started);
    }

    [Fact]
    public void BackAndTheMainMenuEndThePickerFlow()
    {
        AddAlwaysHostRandom();
        var saves = new MenuPageSaves { currentSaveFileName = "A" };
        // Each way out is tried after a fresh picker start, and each must turn Load back into the
        // plain single-player button.
        foreach (Action leave in new Action[] { saves.OnGoBack, new MenuPageMain().Start })
        {
            Run(Matchmaking);
            Run(leave);
            Assert.Contains("loading save A in single player", Run(saves.OnLoadGame));
        }
    }

    [Fact]
    public void StatsManagerSavesInMatchmakingLobbiesUnlessTurnedOff()
    {
        // Awake replaces the shared StatsManager.instance, so the one set up by the static
        // constructor is restored afterwards.
        StatsManager before = StatsManager.instance;
        try
        {
            var stats = new StatsManager { lobbyType = LobbyType.Matchmaking };
            stats.Awake();
            // The second Awake checks that Matchmaking is added to savedLobbyTypes only once.
            stats.Awake();
            Assert.Single(stats.savedLobbyTypes, LobbyType.Matchmaking);
            Assert.Contains("Game: saved.", Run(stats.SaveFileSave));

            var vanilla = new StatsManager { lobbyType = LobbyType.Matchmaking };
            // With SaveMatchmakingGames off, the list keeps its vanilla contents (only Private),
            // so SaveFileSave refuses to save.
            With(SaveMatchmakingGames, false, vanilla.Awake);
            Assert.DoesNotContain(LobbyType.Matchmaking, vanilla.savedLobbyTypes);
            Assert.Contains("not saving", Run(vanilla.SaveFileSave));
        }
        finally
        {
            StatsManager.instance = before;
        }
    }

    [Fact]
    public void TimingLogsTimeLoadingAndSavingOnlyWhenTurnedOn()
    {
        var stats = new StatsManager();
        Action loadAndSave = () =>
        {
            stats.LoadGame("A", null);
            stats.SaveFileSave();
        };
        // Timing logs are off by default, as the load test asserts, so the untimed run prints no
        // [timing] lines.
        Assert.DoesNotContain("[timing]", Run(loadAndSave));
        string timed = With(TimingLogs, true, loadAndSave);
        Assert.Contains("[timing] StatsManager.LoadGame took", timed);
        Assert.Contains("[timing] StatsManager.SaveFileSave took", timed);
    }
}
