// Stand-in for R.E.P.O.'s own classes, the game that hosts the plug-in: the members the plug-in
// patches and reflects on, each saying on the console what the game would do.
using System.Collections.Generic;
using UnityEngine;

public enum MenuPageIndex
{
    SaveFiles
}

public enum LobbyType
{
    Private,
    Matchmaking
}

public static class SemiFunc
{
    // Vanilla: hosts a random matchmaking lobby, from the given save or a new game.
    public static void MenuActionRandomMatchmaking(string saveFileName, List<string> saveFileBackups)
    {
        Debug.Log("Game: hosting a random matchmaking lobby.");
        StatsManager.instance.lobbyType = LobbyType.Matchmaking;
        if (saveFileName != null)
        {
            StatsManager.instance.LoadGame(saveFileName, saveFileBackups);
        }
        else
        {
            Debug.Log("Game: starting a new game.");
        }
    }

    public static void MainMenuSetMultiplayer() => Debug.Log("Game: main menu set to multiplayer.");
}

public class MenuManager
{
    public static MenuManager instance;

    public void PageCloseAll() => Debug.Log("Menu: all pages closed.");

    public void PageOpen(MenuPageIndex menuPageIndex, bool addedPageOnTop) => Debug.Log("Menu: page " + menuPageIndex + " opened.");

    public void PageCloseAllAddedOnTop() => Debug.Log("Menu: pages on top closed.");

    public void PagePopUp(string header, Color headerColor, string content, string buttonText, bool richText)
    {
        Debug.Log("Menu: pop-up \"" + header + "\": " + content + " [" + buttonText + "]");
    }
}

public class MenuPageMain
{
    public void Start() => Debug.Log("Menu: main menu.");
}

public class MenuPageSaves
{
    public string currentSaveFileName;
    public List<string> currentSaveFileBackups;
    public int maxSaveFiles = 3;
    public List<string> saveFiles = new List<string>();

    // Vanilla buttons: a single-player start.
    public void OnLoadGame() => Debug.Log("Game: loading save " + currentSaveFileName + " in single player.");

    public void OnNewGame() => Debug.Log("Game: starting a new single-player game.");

    public void OnGoBack() => Debug.Log("Menu: back from the save list.");
}

public class StatsManager
{
    public static StatsManager instance;

    public List<LobbyType> savedLobbyTypes = new List<LobbyType> { LobbyType.Private };
    // The type of the lobby being played now.
    public LobbyType lobbyType;

    public void Awake() => instance = this;

    public void LoadGame(string fileName, List<string> backupList)
    {
        string backups = backupList?.Count > 0 ? string.Join(", ", backupList) : "none";
        Debug.Log("Game: loading save " + fileName + " (backups: " + backups + ").");
    }

    public void SaveFileSave()
    {
        if (savedLobbyTypes.Contains(lobbyType))
        {
            Debug.Log("Game: saved.");
        }
        else
        {
            Debug.Log("Game: not saving in a " + lobbyType + " lobby.");
        }
    }
}
