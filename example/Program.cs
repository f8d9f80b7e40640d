// The start: does the host's part (BepInEx's chain loader, then the game's scene) through the
// stand-ins in stubs/, then reads the player's actions from standard input, one a line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

// Loaded plug-ins: MatchmakingSaves itself and each one named on the command line.
var self = typeof(MatchmakingSavesPlugin).GetCustomAttribute<BepInPlugin>();
// The plug-in is registered under its own GUID before Awake runs, as BepInEx would list it while
// loading.
Chainloader.PluginInfos[self.GUID] = new PluginInfo { Metadata = self };
foreach (string name in args)
{
    // Each command-line word becomes a loaded plug-in of that name, e.g. "AlwaysHostRandom", so
    // the plug-in's check for other plug-ins can be driven from here.
    Chainloader.PluginInfos[name] = new PluginInfo { Metadata = new BepInPlugin(name, name, "1.0.0") };
}
var plugin = new MatchmakingSavesPlugin();
// Awake is private and is run by reflection, the way the engine calls it. It runs before the scene
// objects below exist, so they are created under its patches.
typeof(MatchmakingSavesPlugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

// The game's scene.
MenuManager.instance = new MenuManager();
// Awake sets StatsManager.instance, which "matchmaking" and "save" dereference, so this must come
// before the loop.
new StatsManager().Awake();
var mainMenu = new MenuPageMain();
mainMenu.Start();
var saves = new MenuPageSaves();

string line;
while ((line = Console.ReadLine()) != null)
{
    // Empty entries are dropped, so a blank line gives a null first word and falls to "Unknown
    // action".
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (words.FirstOrDefault())
    {
        case "matchmaking":
            SemiFunc.MenuActionRandomMatchmaking(null, null);
            break;
        case "saves":
            // "saves A B" replaces the whole list with A and B; "saves" alone empties it.
            saves.saveFiles = words.Skip(1).ToList();
            break;
        case "select":
            // "select" with no name leaves the selection null; the backups are always reset to an
            // empty list.
            saves.currentSaveFileName = words.ElementAtOrDefault(1);
            saves.currentSaveFileBackups = new List<string>();
            break;
        case "load":
            saves.OnLoadGame();
            break;
        case "new":
            saves.OnNewGame();
            break;
        case "back":
            saves.OnGoBack();
            break;
        case "menu":
            mainMenu.Start();
            break;
        case "save":
            StatsManager.instance.SaveFileSave();
            break;
        default:
            Console.WriteLine("Unknown action: " + line);
            break;
    }
}
