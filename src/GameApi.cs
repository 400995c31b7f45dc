/*
 * Lets the plugin read the game's state and drive its menus through reflection, without
 * compile-time references to the game's types. Init resolves game types by name and caches them in
 * static fields, so it has to run before ApplyPatches or any property or action here. ApplyPatches
 * adds two Harmony postfixes: one keeps the game's input blocked while Plugin.MenuOpen is set, the
 * other puts back the ascent Plugin wants restored when the boarding pass opens. Scene and world
 * properties query the game on demand. Each action catches its own exceptions, logs them and
 * reports success as a bool.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Collections;
using System.Reflection;

namespace PeakQuickBoard;

/// <summary>Reflection bridge to the game's assemblies.</summary>
internal static class GameApi
{
    /// <summary>
    /// Compared with the active scene name by InAirport, and passed as the scene name to
    /// LoadSceneProcess when the Airport is loaded directly.
    /// </summary>
    public const string AirportScene = "Airport";

    /// <summary>
    /// Filled by Init. Any of these stays null when its name is not found, so the methods that use
    /// them check for null first or handle a missing result.
    /// </summary>
    static Type _kioskType, _inviteKioskType, _guiManagerType, _boardingPassType, _gameOverType, _loadingType;
    static Type _characterType, _ascentsType, _ascentDataType, _runSettingsType, _photonType;
    static Type _mainCameraType;
    /// <summary>
    /// Cached main camera component. _nextCameraSearch limits FindObjectOfType to at most one
    /// search per second of unscaled time while no camera is cached.
    /// </summary>
    static Component _mainCamera;
    static float _nextCameraSearch;

    // cached ascent label, refreshed only when the inputs change
    static string _labelKey, _label;
    /// <summary>
    /// Closed generic SingletonAsset&lt;AscentData&gt; type, built once on the first AscentLabel
    /// call when the ascent data type was found.
    /// </summary>
    static Type _ascentDataSingleton;

    public static void Init()
    {
        _kioskType = Find("AirportCheckInKiosk");
        _inviteKioskType = Find("AirportInviteFriendsKiosk");
        _guiManagerType = Find("GUIManager");
        _boardingPassType = Find("BoardingPass");
        _gameOverType = Find("GameOverHandler");
        _loadingType = Find("LoadingScreenHandler");
        _characterType = Find("Character");
        _ascentsType = Find("Ascents");
        _ascentDataType = Find("AscentData");
        _runSettingsType = Find("RunSettings");
        _photonType = Find("Photon.Pun.PhotonNetwork");
    }

    /// <summary>
    /// Logs a missing type and returns null instead of throwing, so one missing type does not stop
    /// the rest of Init.
    /// </summary>
    static Type Find(string name)
    {
        Type t = Reflect.Type(name);
        if (t == null) Plugin.Log.LogWarning($"Type not found: {name}");
        return t;
    }

    /// <summary>Harmony postfixes on the game's GUI manager and boarding pass.</summary>
    public static void ApplyPatches(Harmony harmony)
    {
        TryPatch(harmony, _guiManagerType, "UpdateWindowStatus", nameof(GuiManagerPostfix));
        TryPatch(harmony, _boardingPassType, "OnOpen", nameof(BoardingPassOpenPostfix));
    }

    /// <summary>
    /// Failures are logged rather than thrown, so a missing or failing target skips only that one
    /// patch. The postfix is looked up by name on GameApi, which is why callers pass nameof.
    /// </summary>
    static void TryPatch(Harmony harmony, Type type, string method, string postfix)
    {
        try
        {
            MethodInfo original = Reflect.Method(type, method);
            if (original == null)
            {
                Plugin.Log.LogWarning($"Patch skipped: {type?.Name}.{method} not found.");
                return;
            }
            harmony.Patch(
                original: original,
                postfix: new HarmonyMethod(typeof(GameApi), postfix));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not patch {method}: {e.Message}");
        }
    }

    // While the menu is open, keeps the game's input blocked and its cursor shown after each UpdateWindowStatus.
    static void GuiManagerPostfix(object __instance)
    {
        // With the menu closed, the game's own window status is left as it was computed.
        if (!Plugin.MenuOpen) return;
        SetMember(__instance, "windowBlockingInput", true);
        SetMember(__instance, "windowShowingCursor", true);
    }

    // after the stock BoardingPass.OnOpen, puts back the ascent to restore and refreshes the pass
    static void BoardingPassOpenPostfix(object __instance)
    {
        try
        {
            // A null result means there is no ascent to restore, so the stock pass is left alone.
            int? ascent = Plugin.AscentToRestore();
            if (ascent == null) return;
            // Skips when the field is missing or not an int, and also when it already holds the
            // wanted ascent.
            if (!(GetMember(__instance, "ascentIndex") is int i) || i == ascent.Value) return; // already right
            SetMember(__instance, "ascentIndex", ascent.Value);
            // Refreshes the pass so what it shows matches the new index. If the method is missing,
            // the null-conditional makes this a no-op.
            Reflect.Method(__instance.GetType(), "UpdateAscent", Type.EmptyTypes)?.Invoke(__instance, null);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not restore ascent: {e.Message}");
        }
    }

    // ---- scene / world state ----

    public static string ActiveScene => SceneManager.GetActiveScene().name;
    public static bool InAirport => ActiveScene == AirportScene;
    public static bool InTitle => ActiveScene == "Title";

    /// <summary>In an actual run: past the airport and the loading screen, with a character in the world.</summary>
    public static bool InRun => !InAirport && !InTitle && !IsLoading && LocalCharacterReady;

    public static bool IsLoading
    {
        get
        {
            // A missing type or field, or a value that is not a bool, counts as not loading.
            FieldInfo f = _loadingType?.GetField("loading", BindingFlags.Public | BindingFlags.Static);
            return f?.GetValue(null) is true;
        }
    }

    /// <summary>In single-player there is no master client, so treat the local player as host instead of hiding everything.</summary>
    public static bool IsHost
    {
        get
        {
            // Without the Photon type there is no way to ask, so the local player is treated as
            // host.
            if (_photonType == null) return true;
            if (GetStatic(_photonType, "OfflineMode") is true) return true;
            return GetStatic(_photonType, "IsMasterClient") is true;
        }
    }

    static object LocalCharacter => GetStatic(_characterType, "localCharacter");

    /// <summary>
    /// The Unity != operator also reports destroyed objects as null, so a character that has been
    /// torn down counts as not ready.
    /// </summary>
    public static bool LocalCharacterReady => LocalCharacter is UnityEngine.Object o && o != null;

    public static bool GameWindowOpen
    {
        get
        {
            object gui = GetStatic(_guiManagerType, "instance");
            return gui != null && GetMember(gui, "windowBlockingInput") is true;
        }
    }

    public static bool InCutscene
    {
        get
        {
            // Searches only while nothing is cached. Once the cached camera is destroyed it
            // compares equal to null, so the search runs again on the next one-second tick.
            if (_mainCamera == null && Time.unscaledTime >= _nextCameraSearch)
            {
                _nextCameraSearch = Time.unscaledTime + 1f;
                _mainCameraType ??= Reflect.Type("MainCamera");
                if (_mainCameraType != null) _mainCamera = UnityEngine.Object.FindObjectOfType(_mainCameraType) as Component;
            }
            // A cutscene is inferred when the main camera's object is inactive. If no camera has
            // been found, the result is false.
            return _mainCamera != null && !_mainCamera.gameObject.activeInHierarchy;
        }
    }

    /// <summary>
    /// Falls back to 0 when the type or field is missing or is not an int.
    /// </summary>
    public static int CurrentAscent => GetStatic(_ascentsType, "currentAscent") is int i ? i : 0;

    public static bool IsCustomRun => GetStatic(_runSettingsType, "IsCustomRun") is true;

    /// <summary>Height of the local character in meters, as reported by its stats.</summary>
    public static float? AltitudeMeters
    {
        get
        {
            try
            {
                object c = LocalCharacter;
                // A missing or destroyed character gives null. Any reflection exception is
                // swallowed below and also ends in null.
                if (!(c is UnityEngine.Object o) || o == null) return null;
                object refs = GetMember(c, "refs");
                object stats = refs == null ? null : GetMember(refs, "stats");
                if (stats != null && GetMember(stats, "heightInMeters") is float meters) return meters;
            }
            catch { }
            return null;
        }
    }

    /// <summary>Name of the ascent, taken from the game's own ascent data so it follows the language.</summary>
    public static string AscentLabel()
    {
        int ascent = CurrentAscent;
        bool custom = IsCustomRun;
        // The cache key joins the ascent, the custom flag and the language string, for example
        // "3|False|en", so a change to any of them rebuilds the label.
        string key = ascent + "|" + custom + "|" + Plugin.T("en", "fr");
        if (key == _labelKey) return _label;
        string label = null;
        try
        {
            _ascentDataSingleton ??= (_ascentDataType == null)
                ? null
                : Reflect.Type("Zorro.Core.SingletonAsset`1")?.MakeGenericType(_ascentDataType);
            var asset = Reflect.GetStatic(_ascentDataSingleton, "Instance");
            if (Reflect.Get(asset, "ascents") is IList list)
            {
                // Custom runs read entry 0. Otherwise the index is offset by two, so ascent 0
                // reads entry 2 and ascent 3 reads entry 5. An index out of range leaves label
                // null.
                int i = custom ? 0 : ascent + 2;
                if (i >= 0 && i < list.Count && Reflect.Get(list[i], "localizedTitle") is string title && !string.IsNullOrEmpty(title)) label = title;
            }
        }
        catch { }
        // Fallback when the game data gave no title: custom runs get "Custom run" or its French
        // text, ascent 0 or below gets "Normal", and ascent 4 gets "Ascent 4". The fallback is
        // cached too, so reflection is not retried until the key changes.
        label ??= custom ? Plugin.T("Custom run", "Partie personnalisée") : ascent <= 0 ? "Normal" : $"Ascent {ascent}";
        _labelKey = key;
        _label = label;
        return label;
    }

    public static UnityEngine.Object FindKiosk() => _kioskType == null ? null : UnityEngine.Object.FindObjectOfType(_kioskType);

    // ---- actions ----

    /// <summary>Opens the game's own boarding pass (same as walking up to the kiosk).</summary>
    public static bool OpenBoardingPass()
    {
        try
        {
            UnityEngine.Object kiosk = FindKiosk();
            object gui = GetStatic(_guiManagerType, "instance");
            object pass = gui == null ? null : GetMember(gui, "boardingPass");
            if (kiosk == null || pass == null)
            {
                Plugin.Log.LogError("Check-in kiosk or boarding pass not found.");
                return false;
            }
            MethodInfo open = Reflect.Method(pass.GetType(), "Open", Type.EmptyTypes);
            if (open == null) { Plugin.Log.LogError("MenuWindow.Open not found."); return false; }
            // The kiosk is assigned both before and after Open, so the field holds this kiosk
            // whatever Open does to it.
            SetMember(pass, "kiosk", kiosk);
            open.Invoke(pass, null);
            SetMember(pass, "kiosk", kiosk);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"OpenBoardingPass : {e}");
            return false;
        }
    }

    public static bool InviteFriends()
    {
        try
        {
            UnityEngine.Object kiosk = _inviteKioskType == null ? null : UnityEngine.Object.FindObjectOfType(_inviteKioskType);
            if (kiosk == null) return false;
            MethodInfo interact = Reflect.Method(_inviteKioskType, "Interact");
            if (interact == null) return false;
            ParameterInfo[] ps = interact.GetParameters();
            // A one-parameter Interact gets the local character. Any other signature gets default
            // values from BuildArgs.
            object[] args = ps.Length == 1 ? new[] { LocalCharacter } : BuildArgs(ps);
            interact.Invoke(kiosk, args);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"InviteFriends : {e}");
            return false;
        }
    }

    public static bool StartGame(int ascent)
    {
        try
        {
            UnityEngine.Object kiosk = FindKiosk();
            // Looks for the overload that takes a single int, the ascent to start.
            MethodInfo start = kiosk == null ? null : Reflect.Method(_kioskType, "StartGame", new[] { typeof(int) });
            if (start == null) return false;
            start.Invoke(kiosk, new object[] { ascent });
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"StartGame : {e}");
            return false;
        }
    }

    /// <summary>Runs the game's own end-game handler to load the Airport. Falls back to a direct load if that handler is unavailable.</summary>
    public static bool ReturnToAirport()
    {
        try
        {
            // If the handler or its LoadAirport method is missing, or invoking it throws, control
            // falls through to LoadAirportDirect.
            UnityEngine.Object handler = _gameOverType == null ? null : UnityEngine.Object.FindObjectOfType(_gameOverType);
            MethodInfo load = handler == null ? null : Reflect.Method(_gameOverType, "LoadAirport", Type.EmptyTypes);
            if (load != null)
            {
                load.Invoke(handler, null);
                return true;
            }
            Plugin.Log.LogWarning("GameOverHandler not found, loading the Airport directly.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"GameOverHandler.LoadAirport failed: {e.Message}");
        }
        return LoadAirportDirect();
    }

    static bool LoadAirportDirect()
    {
        try
        {
            UnityEngine.Object loader = _loadingType == null ? null : UnityEngine.Object.FindObjectOfType(_loadingType);
            if (loader == null) return false;
            MethodInfo process = Reflect.Method(_loadingType, "LoadSceneProcess");
            MethodInfo load = Reflect.Method(_loadingType, "Load");
            if (process == null || load == null) return false;
            // LoadSceneProcess gets the Airport scene name and true, true as its first three
            // arguments, with defaults for the rest. Its result is taken as an IEnumerator and
            // handed to Load below.
            var seq = (IEnumerator)process.Invoke(loader, BuildArgs(process.GetParameters(), AirportScene, true, true));
            ParameterInfo[] ps = load.GetParameters();
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type t = ps[i].ParameterType;
                // Enum parameters are set to their "Basic" member. If the enum has no such member,
                // Enum.Parse throws, which is caught below and returns false.
                if (t.IsEnum) args[i] = Enum.Parse(t, "Basic");
                else if (typeof(IEnumerator).IsAssignableFrom(t)) args[i] = seq;
                else args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
            }
            load.Invoke(loader, args);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Could not load the Airport: {e}");
            return false;
        }
    }

    /// <summary>Builds arguments for a method: the given values first, then default values for the rest.</summary>
    static object[] BuildArgs(ParameterInfo[] ps, params object[] given)
    {
        var args = new object[ps.Length];
        for (int i = 0; i < ps.Length; i++)
        {
            // Given values fill parameters from the front. Value types without a default get their
            // zero value. For example, (int a, string b, bool c = true) with given {5} yields {5,
            // null, true}.
            if (i < given.Length) args[i] = given[i];
            else if (ps[i].HasDefaultValue) args[i] = ps[i].DefaultValue;
            else args[i] = ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
        }
        return args;
    }

    /// <summary>
    /// Thin wrappers so that every member access goes through the Reflect helpers.
    /// </summary>
    static object GetStatic(Type t, string name) => Reflect.GetStatic(t, name);
    static object GetMember(object o, string name) => Reflect.Get(o, name);
    static void SetMember(object o, string name, object value) => Reflect.Set(o, name, value);
}
