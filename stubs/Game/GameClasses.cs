// Stand-in for the game: the classes that the plug-in finds by name, with the members it reads,
// writes and calls, each doing the plain thing. The two methods the plug-in patches are not inlined,
// so that Harmony's postfixes run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

/// <summary>A game window: while one is open, the game's input is blocked and the cursor shown.</summary>
public class MenuWindow : MonoBehaviour
{
    public bool isOpen;
    public void Open() { isOpen = true; OnOpen(); }
    public void Close() => isOpen = false;
    protected virtual void OnOpen() { }
}

public class PauseMenu : MenuWindow { }

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public bool windowBlockingInput;
    public bool windowShowingCursor;
    public BoardingPass boardingPass;

    void Awake() => instance = this;

    void Update()
    {
        UpdateWindowStatus();
        // Play locks the cursor; an open window frees it.
        Cursor.lockState = windowShowingCursor ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = windowShowingCursor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWindowStatus()
    {
        bool open = FindObjectsOfType<MenuWindow>().Any(w => w.isOpen);
        windowBlockingInput = open;
        windowShowingCursor = open;
    }
}

public class BoardingPass : MenuWindow
{
    public AirportCheckInKiosk kiosk;
    public int ascentIndex;
    /// <summary>The ascent title the pass shows.</summary>
    public string shownAscent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnOpen()
    {
        ascentIndex = 0;
        UpdateAscent();
    }

    public void UpdateAscent() => shownAscent = AscentData.Instance?.TitleOf(ascentIndex) ?? "?";

    /// <summary>The player's take-off button: the kiosk that opened the pass starts the game.</summary>
    public void StartGame()
    {
        kiosk.StartGame(ascentIndex);
        Close();
    }
}

public class AirportCheckInKiosk : MonoBehaviour
{
    public void StartGame(int ascent)
    {
        Ascents.currentAscent = ascent;
        var loader = FindObjectOfType<LoadingScreenHandler>();
        loader.Load(LoadingScreenHandler.LoadingScreenType.Plane, loader.LoadSceneProcess(GameScenes.Level, true, true));
    }
}

public class AirportInviteFriendsKiosk : MonoBehaviour
{
    /// <summary>Who opened the platform's invite overlay (a sign-in service: not rebuilt, only recorded).</summary>
    public static string overlayOpenedBy;

    public void Interact(Character interactor)
    {
        if (PhotonNetwork.OfflineMode) throw new InvalidOperationException("no lobby to invite friends to in an offline game");
        overlayOpenedBy = interactor.name;
    }
}

public class GameOverHandler : MonoBehaviour
{
    public void LoadAirport()
    {
        var loader = FindObjectOfType<LoadingScreenHandler>();
        loader.Load(LoadingScreenHandler.LoadingScreenType.Basic, loader.LoadSceneProcess(GameScenes.Airport, true, true));
    }
}

public class LoadingScreenHandler : MonoBehaviour
{
    public enum LoadingScreenType { Basic, Plane }
    public static bool loading;

    public void Load(LoadingScreenType type, IEnumerator process)
    {
        loading = true;
        StartCoroutine(Run(process));
    }

    IEnumerator Run(IEnumerator process)
    {
        yield return process;
        loading = false;
    }

    /// <summary>A second of loading screen, the scene, then (if asked) the wait for the local character.</summary>
    public IEnumerator LoadSceneProcess(string sceneName, bool networked, bool yieldForCharacterSpawn, float extraYieldTimeOnEnd = 0f)
    {
        yield return new WaitForSecondsRealtime(1f);
        SceneManager.LoadScene(sceneName);
        yield return null;
        while (yieldForCharacterSpawn && Character.localCharacter == null) yield return null;
        if (extraYieldTimeOnEnd > 0f) yield return new WaitForSecondsRealtime(extraYieldTimeOnEnd);
    }
}

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public CharacterRefs refs = new CharacterRefs();

    void Awake() => localCharacter = this;

    public class CharacterRefs
    {
        public CharacterStats stats = new CharacterStats();
    }
}

public class CharacterStats
{
    public float heightInMeters;
}

public class MainCamera : MonoBehaviour { }

public class TitleScreen : MonoBehaviour
{
    public void Play()
    {
        var loader = FindObjectOfType<LoadingScreenHandler>();
        loader.Load(LoadingScreenHandler.LoadingScreenType.Basic, loader.LoadSceneProcess(GameScenes.Airport, false, true));
    }
}

public static class Ascents
{
    public static int currentAscent;
}

public static class RunSettings
{
    public static bool IsCustomRun { get; set; }
}

public class AscentInfo
{
    public string title;
    public string localizedTitle => title;
}

/// <summary>The ascents' titles: entry 0 is the custom run, then ascent -1, 0, 1...</summary>
public class AscentData : SingletonAsset<AscentData>
{
    public List<AscentInfo> ascents = new List<AscentInfo>();
    public string TitleOf(int ascent) => ascent + 2 >= 1 && ascent + 2 < ascents.Count ? ascents[ascent + 2].localizedTitle : null;
}

public static class GameScenes
{
    public const string Title = "Title", Airport = "Airport", Level = "Level";
}

namespace Zorro.Core
{
    public class SingletonAsset<T> : ScriptableObject where T : ScriptableObject
    {
        static T _instance;
        public static T Instance => _instance != null ? _instance : _instance = Resources.FindObjectsOfTypeAll(typeof(T)).FirstOrDefault() as T;
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool OfflineMode { get; set; }
        public static bool IsMasterClient { get; set; } = true;
    }
}
