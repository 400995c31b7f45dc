/*
 * A BepInEx plugin that binds its settings to the config file, applies patches through GameApi,
 * and listens for scene loads. Each frame, Update first tracks whether a run has started, then
 * draws or hides the UiKit menu, then either captures a key being rebound or dispatches hotkeys.
 * LateUpdate handles the cursor, a deferred scan of the game's fonts, HUD suppression and a
 * throttled HUD text refresh. OnGUI draws the HUD, the IMGUI fallback menu and toast messages.
 * Restarting takes two key presses and a return to the airport; a coroutine then waits for the
 * airport and either takes off again or opens the boarding pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakQuickBoard
{
    /// <summary>
    /// The same Guid is also the Harmony instance id created in Awake.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "fr.peakquickboard";
        public const string Name = "PEAK Quick Board";
        /// <summary>
        /// Version appears in the startup log line and in the titles of both menus.
        /// </summary>
        public const string Version = "1.8.0";

        // Valeur sentinelle : pas de difficulté mémorisée
        private const int NoAscent = -99;

        /// <summary>
        /// Assigned in Awake and null until then; other code logs through it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Set in Awake. The static helpers T, MenuOpen and AscentToRestore fall back to English,
        /// false or null while it is unset.
        /// </summary>
        private static Plugin _instance;

        // Config
        private ConfigEntry<Language> _language;

        // Touches
        private ConfigEntry<KeyCode> _boardKey;
        /// <summary>
        /// Key entries may hold KeyCode.None after the X button clears them; only the menu key
        /// cannot be cleared from either menu.
        /// </summary>
        private ConfigEntry<KeyCode> _inviteKey;
        private ConfigEntry<KeyCode> _restartKey;
        private ConfigEntry<KeyCode> _menuKey;
        private ConfigEntry<KeyCode> _hideKey;

        // Fonctionnalités activables
        private ConfigEntry<bool> _featBoard;
        /// <summary>
        /// Each feature flag gates both the key handling in Update and whether its key row appears
        /// in the menus.
        /// </summary>
        private ConfigEntry<bool> _featInvite;
        private ConfigEntry<bool> _featRestart;
        private ConfigEntry<bool> _featAutoHide;
        private ConfigEntry<bool> _featHideKey;
        /// <summary>
        /// Persisted hide state, but it only takes effect while _featHideKey is on (see HiddenAll),
        /// so turning that feature off shows everything again without clearing it.
        /// </summary>
        private ConfigEntry<bool> _hiddenAll;

        // Masquage automatique : menus du jeu et cinématiques
        private bool _hudSuppressed;

        // Options
        private ConfigEntry<bool> _autoStartAfterRestart;
        /// <summary>
        /// Read by AscentToRestore; when false, no remembered ascent is offered even if _lastAscent
        /// holds one.
        /// </summary>
        private ConfigEntry<bool> _rememberAscent;
        /// <summary>
        /// Seconds allowed between the two restart presses; both menus snap the slider to 0.5 steps
        /// within 1 to 10.
        /// </summary>
        private ConfigEntry<float> _confirmWindow;
        /// <summary>
        /// Written by UpdateRunTracking when a non-custom run starts; NoAscent means nothing has
        /// been recorded yet.
        /// </summary>
        private ConfigEntry<int> _lastAscent;

        // HUD
        private ConfigEntry<bool> _showAltitude;
        private ConfigEntry<bool> _showAscent;
        private ConfigEntry<bool> _showTimer;
        /// <summary>
        /// Handed to the Hud constructor, so it has to be bound before _hud is created.
        /// </summary>
        private ConfigEntry<string> _hudLayout;   // position de chaque élément
        /// <summary>
        /// Compared by name in NextFont; an empty string selects the automatic font.
        /// </summary>
        private ConfigEntry<string> _hudFont;     // police du HUD (vide = automatique)

        // HUD
        private Hud _hud;
        /// <summary>
        /// Unscaled time until which a second restart press confirms; -1 means disarmed, because
        /// any real time is later.
        /// </summary>
        private float _restartArmedUntil = -1f;
        /// <summary>
        /// Reused on every refresh: index 0 altitude, 1 ascent, 2 timer, with null for an element
        /// that is off or hidden.
        /// </summary>
        private readonly string[] _hudTexts = new string[Hud.Count];

        // État
        private bool _restartPending;
        /// <summary>
        /// Captured before leaving the run, because after the reload the current ascent can no
        /// longer be read from the run.
        /// </summary>
        private int _restartAscent;
        /// <summary>
        /// Set on any non-menu scene load; cleared once the run is detected or when a menu scene
        /// loads.
        /// </summary>
        private bool _runArmed;      // true dès qu'une scène hors menu est chargée
        private bool _runActive;     // true une fois la partie commencée
        private float _runStart;     // début du chrono de la partie
        /// <summary>
        /// Setting this to 0 makes the next LateUpdate rebuild the HUD texts immediately instead of
        /// waiting out the 0.2 s throttle.
        /// </summary>
        private float _hudNextRefresh;      // limite la fréquence de refresh du HUD
        /// <summary>
        /// Starts at 2, so the first scan runs two seconds of unscaled time after startup even
        /// before any scene load reschedules it.
        /// </summary>
        private float _fontScanAt = 2f;     // instant du scan des polices (-1 = fait)
        private bool _fontScanForce;        // forcé par l'ouverture du menu
        private int _fontScanTries;         // nombre d'essais sur la scène courante
        private string _message;
        private float _messageUntil;
        /// <summary>
        /// Frame number in which key input was already used by rebinding; Update ignores hotkeys
        /// during that single frame.
        /// </summary>
        private int _ignoreInputFrame = -1;

        // Menu
        private bool _menuOpen;
        /// <summary>
        /// Entry waiting for a new key. While it is non-null, Update captures keys instead of
        /// running any hotkey, including the menu key.
        /// </summary>
        private ConfigEntry<KeyCode> _rebinding;
        /// <summary>
        /// Rect of the IMGUI fallback window; GUI.Window returns its dragged position back into it.
        /// </summary>
        private Rect _window;
        /// <summary>
        /// Cursor state saved when the menu opens and restored when it closes, since LateUpdate
        /// overrides it while the menu is open.
        /// </summary>
        private CursorLockMode _prevLock;
        private bool _prevVisible;

        /// <summary>
        /// Every KeyCode value, computed once and scanned each frame while a rebind is waiting.
        /// </summary>
        private static readonly KeyCode[] AllKeys = (KeyCode[])Enum.GetValues(typeof(KeyCode));

        /// <summary>
        /// Read from outside the class; false before Awake.
        /// </summary>
        internal static bool MenuOpen => _instance != null && _instance._menuOpen;

        /// <summary>
        /// Returns the French text only when the plugin exists and the language is Francais; any
        /// earlier call gets English.
        /// </summary>
        internal static string T(string en, string fr) =>
            (_instance != null && _instance._language.Value == Language.Francais) ? fr : en;

        /// <summary>
        /// _instance and Log are set first so that T and logging work during setup. The config
        /// entries are bound next, because Hud reads _hudLayout and GameApi may rely on them.
        /// GameApi.Init runs before patches are applied.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            Log = Logger;

            _language = Config.Bind("General", "Language", Language.English, "Mod interface language / Langue de l'interface du mod (English, Francais).");
            _boardKey = Config.Bind("Keys", "OpenBoardingPass", KeyCode.F6, "Airport: open the boarding pass from anywhere.");
            _inviteKey = Config.Bind("Keys", "InviteFriends", KeyCode.F10, "Airport: open the Steam friend invite from anywhere.");
            _restartKey = Config.Bind("Keys", "RestartRun", KeyCode.F8, "In a run: restart the run (press twice to confirm). Host only.");
            _menuKey = Config.Bind("Keys", "ModMenu", KeyCode.F9, "Open / close the mod menu.");
            _hideKey = Config.Bind("Keys", "HideAll", KeyCode.F11, "Hide / show everything the mod displays.");

            _featBoard = Config.Bind("Features", "BoardingPassAnywhere", true, "Open the boarding pass from anywhere in the Airport.");
            _featInvite = Config.Bind("Features", "InviteAnywhere", true, "Invite friends from anywhere in the Airport.");
            _featRestart = Config.Bind("Features", "RestartRun", true, "Restart the run with a key (host).");
            _featAutoHide = Config.Bind("Features", "HideDuringGameMenus", true, "Hide the HUD while a game menu is open (pause, boarding pass, end screen...) and during cutscenes.");
            _featHideKey = Config.Bind("Features", "HideAllKey", true, "A key hides / shows everything the mod displays.");
            _hiddenAll = Config.Bind("General", "HiddenAll", false, "Everything the mod displays is hidden (set with the hide key).");

            _autoStartAfterRestart = Config.Bind("Restart", "AutoStart", false,
                "true = after a restart, the plane takes off right away with the same ascent.\nfalse = after a restart, the boarding pass opens.");
            _confirmWindow = Config.Bind("Restart", "ConfirmDelay", 3f, "Time (seconds) to press the restart key a second time.");
            _rememberAscent = Config.Bind("BoardingPass", "RememberAscent", true, "The boarding pass opens on the last ascent played.");
            _lastAscent = Config.Bind("BoardingPass", "LastAscent", NoAscent, "Filled in automatically by the mod (-99 = none).");
            _showAltitude = Config.Bind("HUD", "Altitude", true, "Show altitude during a run.");
            _showAscent = Config.Bind("HUD", "Ascent", true, "Show the ascent during a run.");
            _showTimer = Config.Bind("HUD", "Timer", true, "Show the time since the run started.");
            _hudLayout = Config.Bind("HUD", "Layout", "", "Position of the HUD elements (set by dragging them while the F9 menu is open).");
            _hudFont = Config.Bind("HUD", "Font", "", "Font of the HUD, among the game's fonts (empty = automatic). Chosen in the F9 menu.");

            // Needs _hudLayout to be already bound.
            _hud = new Hud(_hudLayout);

            GameApi.Init();
            GameApi.ApplyPatches(new Harmony(Guid));
            // Paired with the unsubscribe in OnDestroy, so a destroyed plugin no longer gets scene
            // callbacks.
            SceneManager.sceneLoaded += OnSceneLoaded;
            Log.LogInfo(Name + " " + Version + " loaded.");
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        /// <summary>
        /// Null when the plugin is missing, the feature is off, or the stored value is the
        /// sentinel. For example, a stored 2 returns 2 and a stored -99 returns null.
        /// </summary>
        internal static int? AscentToRestore()
        {
            if (_instance == null || !_instance._rememberAscent.Value) return null;
            int a = _instance._lastAscent.Value;
            return a == NoAscent ? (int?)null : a;
        }

        /// <summary>
        /// The order matters. Run tracking and menu drawing happen even while rebinding. A pending
        /// rebind swallows all hotkeys, and an open menu only lets the menu key and Escape through.
        /// </summary>
        private void Update()
        {
            UpdateRunTracking();

            // When UiKit is not ready, its UI is hidden and OnGUI draws the IMGUI window instead.
            if (_menuOpen && _ui.Ready)
                DrawMenu();
            else
                _ui.Hide();

            // Returning here keeps the key just pressed from also triggering its hotkey in the
            // same Update.
            if (_rebinding != null)
            {
                CaptureRebind();
                return;
            }

            // Touche déjà consommée ce frame par la reliure
            if (Time.frameCount == _ignoreInputFrame) return;

            // The menu key is checked before the open-menu branch, so the same key both opens and
            // closes the menu.
            if (Input.GetKeyDown(_menuKey.Value))
            {
                SetMenuOpen(!_menuOpen);
                return;
            }

            // While the menu is open, Escape closes it and every other hotkey is ignored.
            if (_menuOpen)
            {
                if (Input.GetKeyDown(KeyCode.Escape)) SetMenuOpen(false);
                return;
            }

            // The checks are independent: if two enabled features share a key, one press fires
            // both, which is what FindConflict warns about.
            if (_featBoard.Value && Input.GetKeyDown(_boardKey.Value)) OnBoardKey();
            if (_featInvite.Value && Input.GetKeyDown(_inviteKey.Value)) OnInviteKey();
            if (_featRestart.Value && Input.GetKeyDown(_restartKey.Value)) OnRestartKey();
            // Toggling writes the persisted entry and forces a refresh, so the HUD appears or
            // disappears on the next LateUpdate.
            if (_featHideKey.Value && Input.GetKeyDown(_hideKey.Value))
            {
                _hiddenAll.Value = !_hiddenAll.Value;
                _hudNextRefresh = 0f;
            }
        }

        private void LateUpdate()
        {
            // The free cursor is set again every frame rather than once, so any change made
            // earlier in the frame is overridden while the menu stays open.
            if (_menuOpen)
            {
                // Curseur libre tant que le menu est ouvert
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }

            // Scan des polices du jeu, différé
            if (_fontScanAt >= 0f && Time.unscaledTime >= _fontScanAt)
            {
                // The force flag is only set when the menu opens and is consumed by a single scan.
                _hud.RefreshFonts(_fontScanForce);
                _fontScanForce = false;
                _fontScanTries++;
                // Pas encore de police une scène après le chargement : on insiste.
                _fontScanAt = _hud.Fonts.Count == 0 && _fontScanTries < 5 ? Time.unscaledTime + 3f : -1f;
            }
            // Called every frame with the configured name, so changes from NextFont or ResetAll
            // take effect without extra plumbing.
            _hud.ApplyFont(_hudFont.Value);

            bool suppressed = HudSuppressed();
            // Only a change of state resets the throttle, so texts come back at once when
            // suppression ends instead of up to 0.2 s later.
            if (suppressed != _hudSuppressed)
            {
                _hudSuppressed = suppressed;
                _hudNextRefresh = 0f;     // réaffichage immédiat à la sortie du masquage
            }
            RefreshHud();
            _hud.LateUpdate();
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Only the airport and the scene named "Title" count as menus; any other scene arms
            // run detection. The timer stops because _runActive is cleared on every load.
            bool inMenu = scene.name == GameApi.AirportScene || scene.name == "Title";
            _runArmed = !inMenu;
            _runActive = false;
            _hudNextRefresh = 0f;
            // Les polices du jeu peuvent ne pas être encore chargées juste après la scène
            _fontScanAt = Time.unscaledTime + 2f;
            _fontScanTries = 0;

            // Only the airport load that follows a restart request starts the coroutine; other
            // loads leave _restartPending as it is.
            if (_restartPending && scene.name == GameApi.AirportScene)
                StartCoroutine(AfterAirportLoaded());
        }

        // ------------------------------------------------------------------
        // Suivi de la partie en cours (chrono)
        // ------------------------------------------------------------------
        private void UpdateRunTracking()
        {
            // Runs only once per armed scene: on the first frame GameApi.InRun is true, the timer
            // starts and both flags flip so it is not retriggered.
            if (!_runArmed || _runActive || !GameApi.InRun) return;

            _runArmed = false;
            _runActive = true;
            _runStart = Time.unscaledTime;

            // Custom runs start the timer but do not overwrite the remembered ascent.
            if (!GameApi.IsCustomRun)
                _lastAscent.Value = GameApi.CurrentAscent;
        }

        // ------------------------------------------------------------------
        // Actions sur touches
        // ------------------------------------------------------------------
        private void OnBoardKey()
        {
            // Outside the airport the key only shows a message. During loading it is silently
            // ignored.
            if (!GameApi.InAirport)
            {
                ShowMessage(T("Only available at the Airport.", "Disponible uniquement à l'aéroport."));
                return;
            }
            if (GameApi.IsLoading) return;

            // A false return from GameApi leads only to a generic message pointing to the log.
            if (!GameApi.OpenBoardingPass())
                ShowMessage(T("Could not open the boarding pass (see log).", "Impossible d'ouvrir la carte d'embarquement (voir le log)."));
        }

        private void OnInviteKey()
        {
            if (!GameApi.InAirport)
            {
                ShowMessage(T("Only available at the Airport (otherwise: Pause menu).", "Disponible uniquement à l'aéroport (sinon : menu Pause)."));
                return;
            }
            if (GameApi.IsLoading) return;

            // Same pattern as the boarding key; a false return is reported as a possible offline
            // game.
            if (!GameApi.InviteFriends())
                ShowMessage(T("Cannot invite (offline game?).", "Invitation impossible (partie hors ligne ?)."));
        }

        private void OnRestartKey()
        {
            // Both menu scenes are rejected with a message. Loading or an already pending restart
            // are ignored without one.
            if (GameApi.InAirport || GameApi.InTitle)
            {
                ShowMessage(T("You are not in a run.", "Tu n'es pas en partie."));
                return;
            }
            if (GameApi.IsLoading || _restartPending) return;

            if (!GameApi.IsHost)
            {
                ShowMessage(T("Only the host can restart the run.", "Seul l'hôte peut relancer la partie."));
                return;
            }

            // Two-press confirmation. With a 3 s delay, a press at t=10 arms until 13. A second
            // press at 12 goes on to restart, while a press at 14 only arms again until 17. The
            // prompt lasts as long as the window.
            if (Time.unscaledTime > _restartArmedUntil)
            {
                _restartArmedUntil = Time.unscaledTime + _confirmWindow.Value;
                string key = KeyName(_restartKey.Value);
                ShowMessage(T("Press " + key + " again to restart the run.", "Appuie encore sur " + key + " pour relancer la partie."), _confirmWindow.Value);
                return;
            }

            // Disarmed so the next restart needs two presses again.
            _restartArmedUntil = -1f;
            // The ascent is stored and _restartPending set before leaving, so OnSceneLoaded can
            // recognise the airport load that follows.
            _restartAscent = GameApi.CurrentAscent;
            _restartPending = true;
            ShowMessage(T("Restarting the run...", "Relance de la partie..."));
            Log.LogInfo("Restart requested (ascent " + _restartAscent + ").");

            if (!GameApi.ReturnToAirport())
            {
                // Clearing the flag on failure lets the restart key work again; otherwise it would
                // stay blocked.
                _restartPending = false;
                ShowMessage(T("Could not return to the Airport (see log).", "Échec du retour à l'aéroport (voir le log)."));
            }
        }

        /// <summary>
        /// Waits up to 60 s of real time for loading to end, a kiosk to be found and the local
        /// character to be ready. It continues after the timeout anyway, then waits one more real
        /// second.
        /// </summary>
        private IEnumerator AfterAirportLoaded()
        {
            float timeout = Time.unscaledTime + 60f;
            while (Time.unscaledTime < timeout &&
                   (GameApi.IsLoading || GameApi.FindKiosk() == null || !GameApi.LocalCharacterReady))
                yield return null;

            // Laisse le temps à l'aéroport de s'installer
            yield return new WaitForSecondsRealtime(1f);

            // Cleared before the airport check, so an aborted restart still unblocks the restart
            // key.
            _restartPending = false;
            if (!GameApi.InAirport) yield break;

            if (_autoStartAfterRestart.Value && !GameApi.IsLoading)
            {
                Log.LogInfo("Auto start (ascent " + _restartAscent + ").");
                // A successful auto start ends here. If StartGame fails or auto start is off, the
                // boarding pass opens instead.
                if (GameApi.StartGame(_restartAscent)) yield break;
            }
            GameApi.OpenBoardingPass();
        }

        // ------------------------------------------------------------------
        // HUD
        // ------------------------------------------------------------------
        private void RefreshHud()
        {
            // Throttled to one rebuild every 0.2 s of unscaled time, about five per second, unless
            // something sets _hudNextRefresh to 0.
            if (Time.unscaledTime < _hudNextRefresh) return;
            _hudNextRefresh = Time.unscaledTime + 0.2f;

            // Counts as a run only after run tracking fired, outside the airport and not while
            // loading.
            bool inRun = _runActive && !GameApi.InAirport && !GameApi.IsLoading;
            // Le HUD reste visible menu ouvert : on voit le résultat des réglages en direct
            bool show = (inRun && !_hudSuppressed) || _menuOpen;
            string s0 = null, s1 = null, s2 = null;
            // Elements are filled only when shown and enabled. While the menu is open outside a
            // run, they show preview values.
            if (show && _showAltitude.Value)
            {
                // 1234 is only a preview outside a run; in a run with no altitude yet, none is made up.
                float? alt = inRun ? GameApi.AltitudeMeters : 1234f;
                // A missing altitude shows as "--"; otherwise it is rounded to whole metres, so
                // 1234.6 gives "1235".
                string a = alt.HasValue ? Mathf.RoundToInt(alt.Value).ToString() : "--";
                s0 = T("Altitude: " + a + " m", "Altitude : " + a + " m");
            }
            if (show && _showAscent.Value)
            {
                string ascent = GameApi.AscentLabel();
                s1 = T("Ascent: " + ascent, "Difficulté : " + ascent);
            }
            if (show && _showTimer.Value)
            {
                // Outside a run the timer previews 0, which FormatTime shows as "00:00".
                string time = FormatTime(inRun ? Time.unscaledTime - _runStart : 0f);
                s2 = T("Time: " + time, "Temps : " + time);
            }
            _hudTexts[0] = s0;
            _hudTexts[1] = s1;
            _hudTexts[2] = s2;
            _hud.SetTexts(_hudTexts);
        }

        /// <summary>
        /// Negative input is clamped to zero. An hour prefix appears only from one hour up: 125 s
        /// gives "02:05" and 3725 s gives "1:02:05".
        /// </summary>
        private static string FormatTime(float seconds)
        {
            var t = TimeSpan.FromSeconds(Math.Max(0f, seconds));
            return t.TotalHours >= 1
                ? (int)t.TotalHours + ":" + t.ToString(@"mm\:ss")
                : t.ToString(@"mm\:ss");
        }

        private void SetMenuOpen(bool open)
        {
            // Repeating the current state does nothing, so the cursor is not saved twice or
            // restored without a matching save.
            if (open == _menuOpen) return;
            _menuOpen = open;
            // Opening or closing cancels any pending rebind and menu drag, and forces a HUD
            // refresh so the preview or real texts switch at once.
            _rebinding = null;
            _draggingMenu = false;
            _hudNextRefresh = 0f;
            if (open)
            {
                // Redétecter les polices du jeu au passage : les menus peuvent charger les leurs après coup
                _fontScanAt = Time.unscaledTime;
                _fontScanForce = true;
                _fontScanTries = 0;
            }

            if (open)
            {
                // The cursor is saved before LateUpdate starts overriding it, so closing restores
                // the game's own state.
                _prevLock = Cursor.lockState;
                _prevVisible = Cursor.visible;
                // The 500 by 700 fallback window is centred again each time the menu opens.
                _window = new Rect((Screen.width - 500) / 2f, (Screen.height - 700) / 2f, 500f, 700f);
            }
            else
            {
                Cursor.lockState = _prevLock;
                Cursor.visible = _prevVisible;
            }
        }

        private void CaptureRebind()
        {
            // Escape cancels instead of binding, so it can never become a key. Marking the frame
            // stops the same press from also closing the menu in Update.
            if (Input.GetKeyDown(KeyCode.Escape)) { _rebinding = null; _ignoreInputFrame = Time.frameCount; return; }

            // Keys are checked in enum order, so if several go down in the same frame, the first
            // one in that order wins.
            foreach (KeyCode k in AllKeys)
            {
                if (k == KeyCode.None) continue;
                // Clics gauche et droit réservés à l'interface, boutons de manette ignorés
                if (k == KeyCode.Mouse0 || k == KeyCode.Mouse1) continue;
                // Every KeyCode from JoystickButton0 upward is skipped, which covers all
                // controller buttons.
                if (k >= KeyCode.JoystickButton0) continue;
                if (Input.GetKeyDown(k))
                {
                    // Writing Value saves the new key to the config entry right away.
                    _rebinding.Value = k;
                    Log.LogInfo("Key '" + _rebinding.Definition.Key + "' -> " + k);
                    _rebinding = null;
                    // Sinon le même appui peut être consommé deux fois :
                    // par la reliure puis par Update.
                    _ignoreInputFrame = Time.frameCount;
                    return;
                }
            }
        }

        // ------------------------------------------------------------------
        // UI immédiate (IMGUI)
        // Styles de texte partagés par l'UI immédiate, qui les réutilise
        private GUIStyle _warnStyle, _hintStyle;
        private GUIStyle _msgStyle, _titleStyle, _sectionStyle, _labelStyle, _keyStyle;

        /// <summary>
        /// The styles are built only once, on the first OnGUI call, because GUI.skin can only be
        /// read inside OnGUI.
        /// </summary>
        private void EnsureStyles()
        {
            if (_msgStyle != null) return;
            _msgStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _sectionStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold };
            _sectionStyle.normal.textColor = new Color(1f, 0.82f, 0.4f);
            _labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleLeft };
            _keyStyle = new GUIStyle(GUI.skin.button) { fontSize = 14, fontStyle = FontStyle.Bold };
            _warnStyle = new GUIStyle(GUI.skin.label) { fontSize = 13 };
            _warnStyle.normal.textColor = new Color(1f, 0.55f, 0.45f);
            _hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true };
            _hintStyle.normal.textColor = new Color(0.8f, 0.85f, 0.9f);
        }

        private void OnGUI()
        {
            EnsureStyles();
            // HUD elements can be interacted with only while the menu is open and no key is being
            // rebound. MenuArea gives the rect currently covered by whichever menu is drawn.
            _hud.OnGUI(_menuOpen && _rebinding == null, MenuArea);

            // Repli sur l'UI immédiate quand l'UI d'application n'est pas prête
            if (_menuOpen && !_ui.Ready)
                _window = GUI.Window(85658237, _window, DrawWindow, "");

            // A message disappears once its end time passes. It is suppressed by the hide key
            // unless the menu is open.
            if (_message != null && Time.unscaledTime <= _messageUntil)
            {
                // Le masquage volontaire vaut aussi pour les messages, sauf menu ouvert
                if (!HiddenAll || _menuOpen)
                {
                    // The text is drawn twice: black offset by two pixels as a shadow, then white
                    // on top. The style colour is mutated each time because one style is shared.
                    var r = new Rect(0, Screen.height * 0.15f, Screen.width, 40);
                    _msgStyle.normal.textColor = Color.black;
                    GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), _message, _msgStyle);
                    _msgStyle.normal.textColor = Color.white;
                    GUI.Label(r, _message, _msgStyle);
                }
            }
        }

        /// <summary>
        /// Fallback layout of the same settings as DrawMenu, drawn with GUILayout. Only the Hud is
        /// shared between the two menus.
        /// </summary>
        private void DrawWindow(int id)
        {
            GUILayout.Label("PEAK Quick Board  v" + Version, _titleStyle);
            GUILayout.Space(6);

            // Langue, en tête
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Language", "Langue"), _labelStyle, GUILayout.Width(300));
            if (GUILayout.Button(_language.Value == Language.English ? "English" : "Français", _keyStyle, GUILayout.Height(26)))
            {
                _language.Value = _language.Value == Language.English ? Language.Francais : Language.English;
                _hudNextRefresh = 0f;
            }
            GUILayout.EndHorizontal();

            Section(T("Features", "Fonctions"));
            Toggle(_featBoard, T("Boarding pass from anywhere", "Embarquement depuis n'importe où"));
            Toggle(_featInvite, T("Invite friends from anywhere", "Inviter des amis depuis n'importe où"));
            Toggle(_featRestart, T("Restart the run (host)", "Relancer la partie (hôte)"));
            Toggle(_featAutoHide, T("Hide the HUD during game menus and cutscenes", "Cacher l'affichage pendant les menus du jeu et les cinématiques"));
            Toggle(_featHideKey, T("Key to hide everything the mod displays", "Touche pour cacher tout l'affichage du mod"));

            Section(T("Keys", "Touches"));
            if (_featBoard.Value) KeyRow(T("Open boarding pass (Airport)", "Ouvrir l'embarquement (aéroport)"), _boardKey, canUnbind: true);
            if (_featInvite.Value) KeyRow(T("Invite friends (Airport)", "Inviter des amis (aéroport)"), _inviteKey, canUnbind: true);
            if (_featRestart.Value) KeyRow(T("Restart run (press twice, host)", "Relancer la partie (2 appuis, hôte)"), _restartKey, canUnbind: true);
            if (_featHideKey.Value) KeyRow(T("Hide / show the mod's display", "Cacher / afficher le mod"), _hideKey, canUnbind: true);
            KeyRow(T("Open this menu", "Ouvrir ce menu"), _menuKey, canUnbind: false);

            Section(T("Restart & boarding", "Relance et embarquement"));
            Toggle(_autoStartAfterRestart, T("After a restart, take off right away", "Après une relance, redécoller directement"));
            Toggle(_rememberAscent, T("Remember the last ascent played", "Retenir la dernière difficulté jouée"));
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Confirm delay: " + _confirmWindow.Value.ToString("0.0") + " s", "Délai de confirmation : " + _confirmWindow.Value.ToString("0.0") + " s"), _labelStyle, GUILayout.Width(230));
            // The slider is snapped to half seconds. For example, 2.74 becomes 5.48, which rounds
            // to 5 and then halves to 2.5.
            float ct = Mathf.Round(GUILayout.HorizontalSlider(_confirmWindow.Value, 1f, 10f) * 2f) / 2f;
            // The entry is written only when the snapped value actually changes, not on every GUI
            // pass.
            if (!Mathf.Approximately(ct, _confirmWindow.Value)) _confirmWindow.Value = ct;
            GUILayout.EndHorizontal();

            Section(T("In-run HUD", "Affichage en partie"));
            Toggle(_showAltitude, T("Altitude", "Altitude"));
            Toggle(_showAscent, T("Ascent", "Difficulté"));
            Toggle(_showTimer, T("Run timer", "Chrono de la partie"));
            GUILayout.Label(T("Drag the elements on screen to move them. Near another element, the edges or the center, they snap. Elements snapped together move together; Shift + drag pulls one out.",
                              "Fais glisser les éléments à l'écran pour les déplacer. Près d'un autre élément, des bords ou du centre, ils s'aimantent. Les éléments collés bougent ensemble ; Shift + glisser en décolle un."), _hintStyle);
            if (GUILayout.Button(T("Reset layout", "Réinitialiser la disposition"), GUILayout.Height(26))) _hud.ResetLayout();
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Font", "Police"), _labelStyle, GUILayout.Width(120));
            if (GUILayout.Button(FontLabel(), _keyStyle, GUILayout.Height(26))) NextFont();
            GUILayout.EndHorizontal();

            GUILayout.FlexibleSpace();
            GUILayout.Label(_rebinding != null ? T("Press a key... (Esc to cancel)", "Appuie sur une touche... (Échap pour annuler)") : T("Click a key to change it.", "Clique sur une touche pour la changer."), _labelStyle);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(T("Reset", "Réinitialiser"), GUILayout.Height(30)))
            {
                ResetAll();
            }
            if (GUILayout.Button(T("Close", "Fermer"), GUILayout.Height(30))) SetMenuOpen(false);
            GUILayout.EndHorizontal();

            // Only the top 30 pixels of the window act as a drag handle.
            GUI.DragWindow(new Rect(0, 0, 10000, 30));
        }

        private void Section(string title)
        {
            GUILayout.Space(10);
            GUILayout.Label(title, _sectionStyle);
        }

        private void Toggle(ConfigEntry<bool> entry, string label)
        {
            // The entry is written only on a real change, since this runs on every GUI event.
            bool v = GUILayout.Toggle(entry.Value, "  " + label);
            if (v != entry.Value) entry.Value = v;
        }

        /// <summary>Une ligne touche, avec avertissement si la touche est déjà prise (ce mod ou un autre).</summary>
        private void KeyRow(string label, ConfigEntry<KeyCode> entry, bool canUnbind = true)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _labelStyle, GUILayout.Width(270));
            if (GUILayout.Button(_rebinding == entry ? "..." : KeyName(entry.Value), _keyStyle, GUILayout.Height(26)))
                _rebinding = entry;
            // The X button is disabled for the menu key and for a key that is already None;
            // GUI.enabled is restored just after.
            GUI.enabled = canUnbind && entry.Value != KeyCode.None;
            if (GUILayout.Button("X", _keyStyle, GUILayout.Width(32), GUILayout.Height(26)))
            {
                // Clearing the key that is being rebound also cancels the rebind.
                entry.Value = KeyCode.None;
                if (_rebinding == entry) _rebinding = null;
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            string conflict = FindConflict(entry);
            if (conflict != null)
                GUILayout.Label(T("   (!) Also used by: " + conflict, "   (!) Déjà utilisée par : " + conflict), _warnStyle);
        }

        /// <summary>
        /// Returns null for a None key or one whose feature is off. Own keys are checked before
        /// other mods' keys. For example, restart and hide both on F8 with both features on reports
        /// "another key of this mod".
        /// </summary>
        private string FindConflict(ConfigEntry<KeyCode> entry)
        {
            if (entry.Value == KeyCode.None || !KeyInUse(entry)) return null;

            foreach (var other in new[] { _boardKey, _inviteKey, _restartKey, _hideKey, _menuKey })
            {
                if (other == entry) continue;
                // A clash with an own key that is disabled is not reported.
                if (KeyInUse(other) && other.Value == entry.Value) return T("another key of this mod", "une autre touche de ce mod");
            }

            foreach (var pair in ForeignKeys())
                if (pair.Value.Value == entry.Value) return pair.Key;

            return null;
        }

        /// <summary>
        /// Maps each key entry to its feature flag. The menu key, and any entry not listed here,
        /// always counts as in use.
        /// </summary>
        private bool KeyInUse(ConfigEntry<KeyCode> key)
        {
            if (key == _boardKey) return _featBoard.Value;
            if (key == _inviteKey) return _featInvite.Value;
            if (key == _restartKey) return _featRestart.Value;
            if (key == _hideKey) return _featHideKey.Value;
            return true;    // la touche du menu et celles non gérées
        }

        /// <summary>Vrai si l'affichage du mod est masqué volontairement (touche dédiée).</summary>
        private bool HiddenAll => _featHideKey.Value && _hiddenAll.Value;

        /// <summary>Le HUD est masqué quand un menu du jeu est ouvert ou pendant une cinématique.</summary>
        private bool HudSuppressed()
        {
            // The open menu overrides everything so settings can be previewed. Next comes the
            // manual hide, then the auto-hide for game windows and cutscenes.
            if (_menuOpen) return false;    // on veut voir le résultat des réglages
            if (HiddenAll) return true;     // masqué à la demande
            return _featAutoHide.Value && (GameApi.GameWindowOpen || GameApi.InCutscene);
        }

        // Touches des autres mods (lues depuis leur propre config si ils sont installés)
        private const string QuickResumeGuid = "DalsaFen.PEAKQuickResume";
        /// <summary>
        /// Filled on first use and then kept, including when it is empty, so other plugins are
        /// looked up only once.
        /// </summary>
        private List<KeyValuePair<string, ConfigEntry<KeyCode>>> _foreignKeys;

        private List<KeyValuePair<string, ConfigEntry<KeyCode>>> ForeignKeys()
        {
            if (_foreignKeys != null) return _foreignKeys;
            _foreignKeys = new List<KeyValuePair<string, ConfigEntry<KeyCode>>>();

            try
            {
                // The other plugin is found by its GUID in the BepInEx chainloader, and only when
                // it has a live instance.
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(QuickResumeGuid, out var info) && info.Instance != null)
                {
                    foreach (var def in info.Instance.Config.Keys)
                    {
                        // Only KeyCode entries are kept; other types fail the cast and are
                        // skipped.
                        var entry = info.Instance.Config[def] as ConfigEntry<KeyCode>;
                        if (entry != null) _foreignKeys.Add(new KeyValuePair<string, ConfigEntry<KeyCode>>("PEAK Quick Resume (" + def.Key + ")", entry));
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("Could not read other mods' keys: " + e.Message); }

            // Any exception is logged and the entries gathered so far are returned and cached.
            return _foreignKeys;
        }

        /// <summary>
        /// Only the listed entries go back to their defaults. Language and the remembered ascent
        /// are left alone. The layout string is reset through Hud.ResetLayout instead of directly.
        /// </summary>
        private void ResetAll()
        {
            _rebinding = null;
            foreach (ConfigEntryBase entry in new ConfigEntryBase[]
            {
                _featBoard, _featInvite, _featRestart, _featAutoHide, _featHideKey, _hiddenAll,
                _boardKey, _inviteKey, _restartKey, _hideKey, _menuKey,
                _autoStartAfterRestart, _rememberAscent, _confirmWindow,
                _showAltitude, _showAscent, _showTimer, _hudFont
            })
                entry.BoxedValue = entry.DefaultValue;
            _hud.ResetLayout();
        }

        /// <summary>Police affichée sur le bouton.</summary>
        private string FontLabel()
        {
            // If no game font was found, the button explains that. An empty setting shows the name
            // Hud picked automatically.
            if (_hud.Fonts.Count == 0)
                return T("Default (no game font found)", "Par défaut (aucune police du jeu trouvée)");
            return string.IsNullOrEmpty(_hudFont.Value) ? "Auto (" + _hud.AutoFontName + ")" : _hudFont.Value;
        }

        /// <summary>Police suivante dans la liste (vide = Auto, puis la première, etc.).</summary>
        private void NextFont()
        {
            // Cycles through Auto, then each font, then back to Auto. With fonts [A, B]: ""
            // becomes A, A becomes B, and B becomes "". A saved name that is no longer listed
            // leaves current at -1 and jumps to A.
            var fonts = _hud.Fonts;
            if (fonts.Count == 0) return;
            int current = -1;
            for (int i = 0; i < fonts.Count; i++)
                if (fonts[i] != null && fonts[i].name == _hudFont.Value) current = i;
            _hudFont.Value = current + 1 >= fonts.Count ? "" : fonts[current + 1].name;
        }

        /// <summary>
        /// Only a few keys get translated names; all others use the enum name.
        /// </summary>
        private static string KeyName(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.None: return T("None", "Aucune");
                case KeyCode.Mouse2: return T("Middle click", "Clic molette");
                case KeyCode.Mouse3: return T("Mouse 4", "Souris 4");
                case KeyCode.Mouse4: return T("Mouse 5", "Souris 5");
                case KeyCode.Space: return T("Space", "Espace");
                case KeyCode.Return: return T("Enter", "Entrée");
                default: return k.ToString();
            }
        }

        /// <summary>
        /// A new message replaces the current one and restarts its timer.
        /// </summary>
        private void ShowMessage(string text, float seconds = 2.5f)
        {
            _message = text;
            _messageUntil = Time.unscaledTime + seconds;
        }

        // ------------------------------------------------------------------
        // Zones de l'UI de l'application
        // ------------------------------------------------------------------
        private readonly UiKit _ui = new UiKit();

        /// <summary>
        /// Zone occupée par le menu ouvert (UI d'application ou UI immédiate).
        /// </summary>
        private Rect MenuArea => _ui.Ready ? _menuRect : _window;

        // ------------------------------------------------------------------
        // Menu (UI d'application)
        // ------------------------------------------------------------------
        private int _tab;
        /// <summary>
        /// Null until the banner is dragged, in which case the menu is centred.
        /// </summary>
        private Vector2? _menuPos;
        private bool _draggingMenu;
        private Vector2 _menuGrab;
        /// <summary>
        /// Rect from the last DrawMenu, used by MenuArea while UiKit is ready.
        /// </summary>
        private Rect _menuRect;

        /// <summary>
        /// Immediate-mode drawing between ui.Begin and ui.End. Both early returns after the close
        /// buttons call End first so the pair stays balanced.
        /// </summary>
        private void DrawMenu()
        {
            var ui = _ui;
            // Every size below is multiplied by this scale and mostly rounded to whole pixels.
            float s = ui.S;
            ui.SetFont(_hud.CurrentFont);

            float width = Mathf.Round(640f * s);
            // The height is capped to leave 10 px of margin above and below on small screens.
            float height = Mathf.Min(Mathf.Round(760f * s), Screen.height - 20f);
            float pad = Mathf.Round(26f * s);

            Vector2 pos = _menuPos ?? new Vector2((Screen.width - width) / 2f, (Screen.height - height) / 2f);
            // The position is clamped so the window stays on screen. Max(0) keeps the upper bound
            // valid when the window is wider or taller than the screen.
            pos.x = Mathf.Clamp(pos.x, 0, Mathf.Max(0, Screen.width - width));
            pos.y = Mathf.Clamp(pos.y, 0, Mathf.Max(0, Screen.height - height));
            Rect win = new Rect(pos.x, pos.y, width, height);
            _menuRect = win;

            ui.Begin();
            ui.Box(new Rect(0, 0, Screen.width, Screen.height), UiKit.Dim, false, true);

            // Ombre légère : le menu flotte au-dessus du jeu
            ui.Box(new Rect(win.x + 6f * s, win.y + 9f * s, width, height), new Color(0, 0, 0, 0.28f), false, false);
            ui.Box(win, UiKit.Paper, false, false);

            // Bandeau de titre
            float bannerH = Mathf.Round(66f * s);
            Rect banner = new Rect(win.x, win.y, width, bannerH);
            ui.Box(banner, UiKit.Wood, false, false);
            ui.Box(new Rect(banner.x, banner.center.y, width, banner.height / 2f), UiKit.Wood, false, true);
            ui.Box(new Rect(banner.x, banner.yMax - 3f * s, width, 3f * s), UiKit.WoodDark, false, true);
            ui.Box(win, UiKit.WoodDark, true, false);
            ui.Text(new Rect(banner.x + pad, banner.y, width - 2f * pad, banner.height), Name, 30f * s, UiKit.Cream, "Left", false);

            Rect close = new Rect(banner.xMax - pad - 38f * s, banner.y + (banner.height - 38f * s) / 2f, 38f * s, 38f * s);
            Vector2 vSize = ui.Measure("v" + Version, 17f * s, 0f);
            ui.Text(new Rect(close.x - vSize.x - 14f * s, banner.y, vSize.x + 2f, banner.height), "v" + Version, 17f * s, new Color(1f, 0.93f, 0.8f, 0.75f), "Right", false);
            if (ui.Button(close, "X", 20f * s, false, true)) { SetMenuOpen(false); ui.End(); return; }

            // Clicking the banner starts a drag and records the grab offset. The position then
            // follows the mouse while the button is held, and the drag ends on release.
            if (ui.Clicked(banner)) { _draggingMenu = true; _menuGrab = ui.Mouse - pos; }
            if (_draggingMenu)
            {
                if (ui.Held) _menuPos = ui.Mouse - _menuGrab;
                else _draggingMenu = false;
            }

            // Onglets
            string[] tabs = new[] { T("Features", "Fonctions"), T("Keys", "Touches"), T("Options", "Options"), T("Display", "Affichage") };
            float tabGap = 8f * s;
            // Four equal tabs fill the content width. With s=1: (640 - 52 - 24) / 4 = 141 px each.
            float tabW = (width - 2f * pad - (tabs.Length - 1) * tabGap) / tabs.Length;
            float tabH = Mathf.Round(42f * s);
            float ty = banner.yMax + 18f * s;
            // Switching tab also cancels any pending rebind.
            for (int i = 0; i < tabs.Length; i++)
                if (ui.Button(new Rect(win.x + pad + i * (tabW + tabGap), ty, tabW, tabH), tabs[i], 20f * s, _tab == i, true))
                { _tab = i; _rebinding = null; }
            ty += tabH + 22f * s;

            Rect content = new Rect(win.x + pad, ty, width - 2f * pad, 0);
            switch (_tab)
            {
                case 0: DrawFeaturesTab(content); break;
                case 1: DrawKeysTab(content); break;
                case 2: DrawOptionsTab(content); break;
                // Tab 3, and any other value, falls through to the Display tab.
                default: DrawDisplayTab(content); break;
            }

            // Ligne de pied
            float footH = Mathf.Round(44f * s);
            float footBtn = Mathf.Round(200f * s);
            // The footer is anchored to the bottom of the window, whatever the tab content height.
            float footY = win.yMax - pad - footH;
            ui.Box(new Rect(win.x + pad, footY - 16f * s, width - 2f * pad, 2f * s), UiKit.PaperDark, false, true);
            if (ui.Button(new Rect(win.x + pad, footY, footBtn, footH), T("Reset all", "Tout réinitialiser"), 19f * s, false, true))
                ResetAll();
            if (ui.Button(new Rect(win.xMax - pad - footBtn, footY, footBtn, footH), T("Close", "Fermer"), 19f * s, false, true)) { SetMenuOpen(false); ui.End(); return; }

            ui.End();
        }

        /// <summary>
        /// Row height and text size are derived from the UiKit scale on each read.
        /// </summary>
        private float RowH { get { return Mathf.Round(44f * _ui.S); } }
        private float TextSize { get { return 20f * _ui.S; } }

        /// <summary>
        /// Each row helper returns the next y, so rows stack from the top of the content rect.
        /// </summary>
        private void DrawFeaturesTab(Rect c)
        {
            float s = _ui.S;
            float y = c.y;
            _ui.Text(new Rect(c.x, y, c.width, 28f * s), T("Untick a feature to turn it off completely.", "Décoche une fonction pour la désactiver complètement."), 17f * s, UiKit.InkSoft, "Left", false);
            y += 36f * s;

            y = ToggleRow(c, y, _featBoard, T("Boarding pass from anywhere (" + KeyName(_boardKey.Value) + ")", "Embarquement depuis n'importe où (" + KeyName(_boardKey.Value) + ")"));
            y = ToggleRow(c, y, _featInvite, T("Invite friends from anywhere (" + KeyName(_inviteKey.Value) + ")", "Inviter des amis depuis n'importe où (" + KeyName(_inviteKey.Value) + ")"));
            y = ToggleRow(c, y, _rememberAscent, T("Remember the last ascent played", "Retenir la dernière difficulté jouée"));
            y = ToggleRow(c, y, _featRestart, T("Restart the run (" + KeyName(_restartKey.Value) + ", host)", "Relancer la partie (" + KeyName(_restartKey.Value) + ", hôte)"));

            // Éléments du HUD
            y += 10 * s;
            y = ToggleRow(c, y, _showAltitude, T("Altitude", "Altitude"));
            y = ToggleRow(c, y, _showAscent, T("Ascent", "Difficulté"));
            y = ToggleRow(c, y, _showTimer, T("Run timer", "Chrono de la partie"));

            y += 10 * s;
            y = ToggleRow(c, y, _featAutoHide, T("Hide the HUD during game menus and cutscenes", "Cacher l'affichage pendant les menus et cinématiques"));
            // This is the last row, so its returned y is not used.
            ToggleRow(c, y, _featHideKey, T("Key to hide everything (" + KeyName(_hideKey.Value) + ")", "Touche pour tout cacher (" + KeyName(_hideKey.Value) + ")"));
        }

        /// <summary>
        /// Only rows for enabled features are listed; the menu key row always appears and cannot be
        /// cleared.
        /// </summary>
        private void DrawKeysTab(Rect c)
        {
            float s = _ui.S;
            float y = c.y;
            if (_featBoard.Value) y = KeyRow(c, y, T("Open boarding pass (Airport)", "Ouvrir l'embarquement (aéroport)"), _boardKey, true);
            if (_featInvite.Value) y = KeyRow(c, y, T("Invite friends (Airport)", "Inviter des amis (aéroport)"), _inviteKey, true);
            if (_featRestart.Value) y = KeyRow(c, y, T("Restart run (press twice, host)", "Relancer la partie (2 appuis, hôte)"), _restartKey, true);
            if (_featHideKey.Value) y = KeyRow(c, y, T("Hide / show the mod's display", "Cacher / afficher le mod"), _hideKey, true);
            y = KeyRow(c, y, T("Open this menu", "Ouvrir ce menu"), _menuKey, false);

            y += 12 * s;
            string hint = _rebinding != null
                ? T("Press a key... (Esc to cancel)", "Appuie sur une touche... (Échap pour annuler)")
                : T("Click a key to change it, X to remove it.", "Clique sur une touche pour la changer, X pour la retirer.");
            _ui.Text(new Rect(c.x, y, c.width, 30 * s), hint, 18f * s, _rebinding != null ? UiKit.Accent : UiKit.InkSoft, "Left", false);
        }

        /// <summary>Une ligne touche : libellé, bouton de reliure, X. Avis si la touche est déjà prise.</summary>
        private float KeyRow(Rect c, float y, string label, ConfigEntry<KeyCode> entry, bool canUnbind)
        {
            // The row is laid out from the right: X button, then key button, then the label
            // filling what is left.
            float s = _ui.S;
            float h = RowH;
            float xBtn = Mathf.Round(44f * s);
            float wKey = Mathf.Round(190f * s);
            float gap = 8f * s;
            Rect bx = new Rect(c.xMax - xBtn, y, xBtn, h);
            Rect bk = new Rect(bx.x - gap - wKey, y, wKey, h);
            _ui.Text(new Rect(c.x, y, bk.x - c.x - gap, h), label, TextSize, UiKit.Ink, "Left", false);
            bool pressing = _rebinding == entry;
            // Clicking the key button that is waiting cancels the rebind; otherwise it starts one
            // for this entry.
            if (_ui.Button(bk, pressing ? "..." : KeyName(entry.Value), TextSize, pressing, true))
                _rebinding = pressing ? null : entry;
            // The last argument takes the same condition the IMGUI path uses for GUI.enabled.
            if (_ui.Button(bx, "X", TextSize, false, canUnbind && entry.Value != KeyCode.None))
            {
                entry.Value = KeyCode.None;
                if (_rebinding == entry) _rebinding = null;
            }
            y += h + gap;

            // A conflict line adds 22*s of extra height under the row.
            string conflict = FindConflict(entry);
            if (conflict != null)
            {
                _ui.Text(new Rect(c.x + 8f * s, y - 4f * s, c.width, 24f * s), T("(!) Also used by: " + conflict, "(!) Déjà utilisée par : " + conflict), 16f * s, UiKit.Warn, "Left", false);
                y += 22f * s;
            }
            return y;
        }

        /// <summary>
        /// The language row is always shown. The restart section appears only while the restart
        /// feature is on.
        /// </summary>
        private void DrawOptionsTab(Rect c)
        {
            float s = _ui.S;
            float y = c.y;
            float row = RowH;

            y = SectionTitle(c, y, T("Language", "Langue"));
            _ui.Text(new Rect(c.x, y, c.width / 2f, row), T("Mod language", "Langue du mod"), TextSize, UiKit.Ink, "Left", false);
            if (_ui.Button(new Rect(c.xMax - 190f * s, y, 190f * s, row), _language.Value == Language.English ? "English" : "Français", TextSize, false, true))
            {
                _language.Value = _language.Value == Language.English ? Language.Francais : Language.English;
                _hudNextRefresh = 0f;
            }
            y += row + 18f * s;

            if (!_featRestart.Value) return;

            y = SectionTitle(c, y, T("Restart", "Relance"));
            y = ToggleRow(c, y, _autoStartAfterRestart, T("After a restart, take off right away", "Après une relance, redécoller directement"));
            _ui.Text(new Rect(c.x, y, c.width - 250f * s, row), T("Confirm delay: " + _confirmWindow.Value.ToString("0.0") + " s", "Délai de confirmation : " + _confirmWindow.Value.ToString("0.0") + " s"), TextSize, UiKit.Ink, "Left", false);
            float v = _ui.Slider(new Rect(c.xMax - 230f * s, y, 230f * s, row), _confirmWindow.Value, 1f, 10f, 1);
            // Snapped to 0.5 s like the IMGUI slider, and written only when it changes.
            v = Mathf.Round(v * 2f) / 2f;
            if (!Mathf.Approximately(v, _confirmWindow.Value)) _confirmWindow.Value = v;
        }

        /// <summary>
        /// The placement section is skipped when all three HUD elements are off.
        /// </summary>
        private void DrawDisplayTab(Rect c)
        {
            float s = _ui.S;
            float y = c.y;
            float row = RowH;
            float textSz = 18f * s;

            y = SectionTitle(c, y, T("Font", "Police"));
            _ui.Text(new Rect(c.x, y, 140f * s, row), T("Font", "Police"), TextSize, UiKit.Ink, "Left", false);
            if (_ui.Button(new Rect(c.x + 150f * s, y, c.width - 150f * s, row), FontLabel(), textSz, false, true))
                NextFont();
            y += row + 18f * s;

            if (!_showAltitude.Value && !_showAscent.Value && !_showTimer.Value)
            {
                _ui.Text(new Rect(c.x, y, c.width, 28f * s), T("All HUD elements are turned off (Features tab).", "Tous les éléments de l'affichage sont désactivés (onglet Fonctions)."), 17f * s, UiKit.InkSoft, "Left", false);
                return;
            }

            y = SectionTitle(c, y, T("Placement", "Placement"));
            string hint = T("Drag the elements on screen to move them. Near another element, the edges or the center, they snap. Snapped elements move together; Shift + drag pulls one out.",
                            "Fais glisser les éléments à l'écran pour les déplacer. Près d'un autre élément, des bords ou du centre, ils s'aimantent. Les éléments collés bougent ensemble ; Shift + glisser en décolle un.");
            float hintSz = 17f * s;
            // The hint is measured at the content width so its wrapped height moves the reset
            // button down.
            Vector2 hintSize = _ui.Measure(hint, hintSz, c.width);
            _ui.Text(new Rect(c.x, y, c.width, hintSize.y + 4f * s), hint, hintSz, UiKit.InkSoft, "TopLeft", true);
            y += hintSize.y + 14f * s;
            if (_ui.Button(new Rect(c.x, y, 300f * s, row), T("Reset layout", "Réinitialiser la disposition"), TextSize, false, true)) _hud.ResetLayout();
        }

        /// <summary>
        /// Draws the title and an underline, and returns y moved 42*s below.
        /// </summary>
        private float SectionTitle(Rect c, float y, string title)
        {
            float s = _ui.S;
            _ui.Text(new Rect(c.x, y, c.width, 30f * s), title, 22f * s, UiKit.Accent, "Left", false);
            _ui.Box(new Rect(c.x, y + 31f * s, c.width, 2f * s), UiKit.PaperDark, false, true);
            return y + 42f * s;
        }

        /// <summary>
        /// Writes the entry only on change and returns the next row's y, one row plus 4*s of
        /// spacing lower.
        /// </summary>
        private float ToggleRow(Rect c, float y, ConfigEntry<bool> entry, string label)
        {
            float s = _ui.S;
            bool v = _ui.Toggle(new Rect(c.x, y, c.width, RowH), label, entry.Value, TextSize);
            if (v != entry.Value) entry.Value = v;
            return y + RowH + 4f * s;
        }
    }
}
