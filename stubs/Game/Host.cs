// Stand-in for the game: starts the loader stand-in (which loads the plug-in from its built assembly),
// builds the game's scenes in code, runs frames at a fixed step and carries out typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class Host
{
    public const string Help =
        "key <KeyCode> | click <x> <y> | drag <x1> <y1> <x2> <y2> [shift] | wait <seconds> | play | ascent <n> | takeoff | " +
        "climb <metres> | pause | cutscene on|off | custom on|off | network host|client|offline | screen | quit";

    readonly bool _textMeshPro;

    /// <param name="textMeshPro">False runs the game without TextMeshPro loaded.</param>
    /// <param name="configPath">Folder of the settings files; BepInEx/config under the working directory by default.</param>
    public Host(bool textMeshPro = true, string configPath = null)
    {
        _textMeshPro = textMeshPro;
        Engine.Reset();
        LoadingScreenHandler.loading = false;
        Ascents.currentAscent = 0;
        RunSettings.IsCustomRun = false;
        PhotonNetwork.OfflineMode = false;
        PhotonNetwork.IsMasterClient = true;
        AirportInviteFriendsKiosk.overlayOpenedBy = null;
        // Paths.ConfigPath is settable from outside in this stub, so the settings files can go to
        // any folder; in BepInEx the loader sets it itself and a plug-in cannot change it.
        if (configPath != null) Paths.ConfigPath = configPath;
        Engine.SceneBuilder = BuildScene;

        var ascents = new AscentData { name = "AscentData" };
        ascents.ascents.AddRange(new[] { "Custom", "Training", "Peak", "Ascent I", "Ascent II", "Ascent III", "Ascent IV", "Ascent V", "Ascent VI", "Ascent VII" }
            .Select(t => new AscentInfo { title = t }));
        var loader = new GameObject("LoadingScreenHandler");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        loader.AddComponent<LoadingScreenHandler>();

        // This stub's Chainloader.Start is handed the plug-in assembly, loaded by path from the
        // program's own folder, plus this assembly; the real BepInEx chainloader takes no
        // arguments and finds plug-in assemblies itself by scanning its plugins folder.
        Chainloader.Start(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "PeakQuickBoard.dll")), typeof(Host).Assembly);
        SceneManager.LoadScene(GameScenes.Title);
        Frames(1);
    }

    void BuildScene(string scene)
    {
        if (scene == GameScenes.Title) new GameObject("Title").AddComponent<TitleScreen>();
        else
        {
            var gui = new GameObject("GUIManager");
            gui.AddComponent<PauseMenu>();
            var manager = gui.AddComponent<GUIManager>();
            new GameObject("Player").AddComponent<Character>();
            if (scene == GameScenes.Airport)
            {
                manager.boardingPass = gui.AddComponent<BoardingPass>();
                new GameObject("Check-in kiosk").AddComponent<AirportCheckInKiosk>();
                new GameObject("Invite kiosk").AddComponent<AirportInviteFriendsKiosk>();
            }
            else
            {
                new GameObject("GameOverHandler").AddComponent<GameOverHandler>();
                new GameObject("Main Camera").AddComponent<MainCamera>();
            }
        }
        if (_textMeshPro) GameTexts.Spawn(scene);
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.Frame();
    }

    static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>();

    /// <summary>Carries out one command; false for quit. A wrong command says so and changes nothing.</summary>
    public bool Run(string line)
    {
        string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0 || w[0].StartsWith("#")) return true;
        float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
        try
        {
            switch (w[0])
            {
                case "quit": return false;
                case "screen": Console.Write(Screen()); break;
                case "key": Engine.Press(Enum.Parse<KeyCode>(w[1], true)); Frames(2); break;
                case "wait": Frames((int)Math.Ceiling(F(1) / Engine.FrameTime)); break;
                case "click": Click(new Vector2(F(1), F(2))); break;
                case "drag": Drag(new Vector2(F(1), F(2)), new Vector2(F(3), F(4)), w.Length > 5 && w[5] == "shift"); break;
                case "play": Find<TitleScreen>().Play(); Frames(1); break;
                case "ascent": Pass().ascentIndex = int.Parse(w[1]); Pass().UpdateAscent(); break;
                case "takeoff": Pass().StartGame(); Frames(1); break;
                case "climb": Character.localCharacter.refs.stats.heightInMeters = F(1); break;
                case "pause": var p = Find<PauseMenu>(); if (p.isOpen) p.Close(); else p.Open(); Frames(1); break;
                case "cutscene": Resources.FindObjectsOfTypeAll(typeof(MainCamera)).Cast<MainCamera>().First().gameObject.SetActive(w[1] == "off"); Frames(1); break;
                case "custom": RunSettings.IsCustomRun = w[1] == "on"; break;
                case "network":
                    PhotonNetwork.OfflineMode = w[1] == "offline";
                    PhotonNetwork.IsMasterClient = w[1] != "client";
                    break;
                default: Console.WriteLine("Unknown command. " + Help); break;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException || e is NullReferenceException || e is InvalidOperationException)
        {
            Console.WriteLine($"Cannot do '{line.Trim()}' here ({e.Message}). {Help}");
        }
        return true;
    }

    static BoardingPass Pass()
    {
        var pass = GUIManager.instance != null ? GUIManager.instance.boardingPass : null;
        if (pass == null || !pass.isOpen) throw new InvalidOperationException("the boarding pass is not open");
        return pass;
    }

    static void Click(Vector2 at)
    {
        Engine.Mouse = at;
        Engine.Press(KeyCode.Mouse0);
        Frames(2);
    }

    /// <summary>Button down at the start, ten moves, button up at the end (Shift held throughout if asked).</summary>
    static void Drag(Vector2 from, Vector2 to, bool shift)
    {
        if (shift) Engine.Hold(KeyCode.LeftShift, true);
        Engine.Mouse = from;
        Engine.Hold(KeyCode.Mouse0, true);
        Frames(1);
        for (int i = 1; i <= 10; i++)
        {
            Engine.Mouse = from + (to - from) * (i / 10f);
            Frames(1);
        }
        Engine.Hold(KeyCode.Mouse0, false);
        Frames(1);
        if (shift) Engine.Hold(KeyCode.LeftShift, false);
    }

    /// <summary>The game's visible state, the texts on the canvases, what IMGUI drew and the cursor.</summary>
    public static string Screen()
    {
        var s = new StringBuilder();
        var gui = GUIManager.instance != null ? GUIManager.instance : null;
        s.AppendLine($"scene: {SceneManager.GetActiveScene().name}{(LoadingScreenHandler.loading ? " (loading)" : "")}; cursor: {Cursor.lockState}, {(Cursor.visible ? "visible" : "hidden")}" +
                     (gui != null ? $"; game input {(gui.windowBlockingInput ? "blocked" : "free")}" : ""));
        var pass = gui?.boardingPass;
        if (pass != null && pass.isOpen) s.AppendLine($"boarding pass: open, ascent {pass.ascentIndex} \"{pass.shownAscent}\", kiosk {(pass.kiosk != null ? "set" : "missing")}");
        var pause = Find<PauseMenu>();
        if (pause != null && pause.isOpen) s.AppendLine("pause menu: open");
        if (AirportInviteFriendsKiosk.overlayOpenedBy != null) s.AppendLine("invite overlay: opened by " + AirportInviteFriendsKiosk.overlayOpenedBy);
        if (Character.localCharacter != null) s.AppendLine($"character: {Character.localCharacter.refs.stats.heightInMeters:0.#} m; ascent {Ascents.currentAscent}{(RunSettings.IsCustomRun ? " (custom run)" : "")}");

        foreach (Canvas canvas in UnityEngine.Object.FindObjectsOfType<Canvas>().OrderBy(c => c.sortingOrder))
        {
            s.AppendLine($"canvas {canvas.gameObject.name} (order {canvas.sortingOrder}):");
            foreach (Component c in Descendants(canvas.transform))
            {
                PropertyInfo text = c.GetType().GetProperty("text");
                if (text == null || !c.gameObject.activeInHierarchy) continue;
                var corners = new Vector3[4];
                ((RectTransform)c.transform).GetWorldCorners(corners);
                var r = Rect.MinMaxRect(corners[0].x, UnityEngine.Screen.height - corners[1].y, corners[2].x, UnityEngine.Screen.height - corners[0].y);
                object font = c.GetType().GetProperty("font")?.GetValue(c);
                s.AppendLine($"  \"{text.GetValue(c)}\" {r} {font}");
            }
        }
        var labels = Engine.Drawn.Where(d => d.Text != "").GroupBy(d => d.Text).Select(g => g.Last()).ToList();
        int boxes = Engine.Drawn.Count(d => d.Text == "");
        if (labels.Count > 0 || boxes > 0) s.AppendLine($"imgui ({boxes} textures):");
        foreach (var d in labels) s.AppendLine($"  \"{d.Text}\" {d.Rect}");
        foreach (var d in Engine.Drawn.Where(d => d.Text == "" && (d.Rect.width == 1 && d.Rect.height == UnityEngine.Screen.height || d.Rect.height == 1 && d.Rect.width == UnityEngine.Screen.width)))
            s.AppendLine(d.Rect.width == 1 ? $"  guide line x={d.Rect.x:0.#}" : $"  guide line y={d.Rect.y:0.#}");
        return s.ToString();
    }

    static IEnumerable<Component> Descendants(Transform t)
    {
        for (int i = 0; i < t.childCount; i++)
        {
            Transform child = t.GetChild(i);
            foreach (Component c in child.gameObject.GetComponents(typeof(Component))) yield return c;
            foreach (Component c in Descendants(child)) yield return c;
        }
    }
}
