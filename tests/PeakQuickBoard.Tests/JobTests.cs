/*
 * Drives each player-facing feature end to end through Play sessions. Each test opens a session at
 * a starting scene, sometimes with extra settings-file lines. It then feeds scripted inputs
 * through Do and checks the returned screen text, the Log and the written Settings. The constants
 * below are screen clicks into the F9 menu, and RuleTests reuses them. They stay correct only
 * while the menu keeps its centred position and its tab layout.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace PeakQuickBoard.Tests;

/// <summary>One test a job of shared/JOBS.md, run through the game stand-in as a player would.</summary>
public class JobTests
{
    // Menu coordinates on the 1920x1080 screen (the menu opens centred).
    internal const string KeysTab = "click 885 265", OptionsTab = "click 1034 265", DisplayTab = "click 1183 265";
    /// <summary>
    /// The three tab clicks share y 265 and step 149 px in x (885, 1034, 1183). FirstKey,
    /// LanguageButton and FontButton are clicked right after the Keys, Options and Display tabs
    /// respectively.
    /// </summary>
    internal const string FirstKey = "click 1100 330", LanguageButton = "click 1150 370", FontButton = "click 900 370";

    [Fact]
    public void Load_binds_the_settings_and_patches_the_game()
    {
        // A fresh load must write every setting with its default and register postfixes owned by
        // Plugin.Guid on both game methods. Filtering by owner keeps other Harmony patches on the
        // same methods from satisfying the check.
        using var play = new Play("Title");
        Assert.Contains("PEAK Quick Board 1.8.0 loaded.", play.Log);
        Assert.Contains("OpenBoardingPass = F6", play.Settings);
        // Carriage returns are stripped so the check holds whatever line ending the settings file
        // uses.
        Assert.Contains("Layout = \n", play.Settings.Replace("\r", ""));
        foreach (var method in new[] { typeof(GUIManager).GetMethod("UpdateWindowStatus"), AccessTools.Method(typeof(BoardingPass), "OnOpen") })
            Assert.Contains(Harmony.GetPatchInfo(method).Postfixes, p => p.owner == Plugin.Guid);
    }

    [Fact]
    public void F6_opens_the_boarding_pass_only_at_the_Airport()
    {
        using var play = new Play("Title");
        // From the title the key only prints the refusal. After play and 3 seconds the pass opens
        // at ascent 0 with the kiosk set.
        Assert.Contains("Only available at the Airport.", play.Do("key F6"));
        Assert.Contains("boarding pass: open, ascent 0 \"Peak\", kiosk set", play.Do("play", "wait 3", "key F6"));
    }

    [Fact]
    public void F10_invites_with_the_local_character_and_says_when_offline()
    {
        using var play = new Play();
        // The invite is opened on behalf of the local character, named Player here. With the
        // network forced offline the same key only prints the refusal.
        Assert.Contains("invite overlay: opened by Player", play.Do("key F10"));
        Assert.Contains("Cannot invite (offline game?).", play.Do("network offline", "key F10"));
    }

    [Fact]
    public void F8_twice_restarts_to_the_Airport_then_the_pass_or_the_take_off()
    {
        using var play = new Play("Level");
        // The first press only arms the restart and the second confirms it. The 4 seconds leave
        // time for the load, after which the pass reopens at the ascent that was being played, 3.
        Assert.Contains("Press F8 again to restart the run.", play.Do("key F8"));
        string screen = play.Do("key F8", "wait 4");
        Assert.Contains("scene: Airport", screen);
        Assert.Contains("boarding pass: open, ascent 3", screen);

        // With AutoStart set, the same two presses skip the pass and start the run straight away
        // at the same ascent, which the log confirms.
        using var auto = new Play("Level", "[Restart]", "AutoStart = true");
        screen = auto.Do("key F8", "key F8", "wait 4");
        Assert.Contains("scene: Level", screen);
        Assert.Contains("ascent 3", screen);
        Assert.Contains("Auto start (ascent 3).", auto.Log);
    }

    [Fact]
    public void A_started_run_is_remembered_by_the_boarding_pass()
    {
        using var play = new Play("Level");
        Assert.Contains("LastAscent = 3", play.Settings);
        // The first F8, pressed as a client, is refused (see RuleTests). Only the two host presses
        // that follow arm and confirm the restart, so the pass opens at the remembered ascent 3.
        Assert.Contains("boarding pass: open, ascent 3 \"Ascent III\"", play.Do("network client", "key F8", "network host", "key F8", "key F8", "wait 4"));

        // With RememberAscent off, the stored LastAscent = 3 is ignored and the pass opens at
        // ascent 0.
        using var off = new Play("Airport", "[BoardingPass]", "RememberAscent = false", "LastAscent = 3");
        Assert.Contains("boarding pass: open, ascent 0", off.Do("key F6"));
    }

    [Fact]
    public void The_HUD_shows_altitude_ascent_and_timer_each_optional()
    {
        using var play = new Play("Level");
        string screen = play.Do("climb 250.4", "wait 1");
        // 250.4 metres reads as 250. The timer pattern accepts 1 to 5 seconds, since the session
        // has run for some time before the wait.
        Assert.Contains("\"Altitude: 250 m\"", screen);
        Assert.Contains("\"Ascent: Ascent III\"", screen);
        Assert.Matches("\"Time: 00:0[1-5]\"", screen);
        Assert.Contains("(1703.8, 21.6, 197x32) DarumaDropOne-Regular SDF", screen);
        // The outline is checked on the material named with the PeakQuickBoard HUD suffix, not on
        // the font's own material.
        Assert.Contains(UnityEngine.Resources.FindObjectsOfTypeAll(typeof(UnityEngine.Material)).Cast<UnityEngine.Material>(),
            m => m.name == "DarumaDropOne-Regular SDF Material (PeakQuickBoard HUD)" && m.IsKeywordEnabled("OUTLINE_ON"));

        // With Timer off in the HUD section, no time line is drawn at all.
        using var noTimer = new Play("Level", "[HUD]", "Timer = false");
        Assert.DoesNotContain("Time:", noTimer.Do("wait 1"));
    }

    [Fact]
    public void The_HUD_hides_behind_game_windows_and_during_cutscenes()
    {
        using var play = new Play("Level");
        // Each pause command toggles the pause window, so the second call closes it. The short
        // waits let the HUD update before the screen is read.
        Assert.DoesNotContain("Altitude", play.Do("pause", "wait 0.3"));
        Assert.Contains("Altitude", play.Do("pause", "wait 0.3"));
        // Cutscenes hide the HUD too; the test waits 1.5 s after one starts but only 0.3 s after
        // it ends.
        Assert.DoesNotContain("Altitude", play.Do("cutscene on", "wait 1.5"));
        Assert.Contains("Altitude", play.Do("cutscene off", "wait 0.3"));
    }

    [Fact]
    public void F11_hides_the_HUD_and_messages_and_is_remembered()
    {
        using var play = new Play("Level");
        // F11 hides the HUD and also swallows messages, so the F6 refusal never appears. The
        // hidden state is written to the settings, and a second F11 brings the HUD back.
        string screen = play.Do("key F11", "wait 0.3", "key F6");
        Assert.DoesNotContain("Altitude", screen);
        Assert.DoesNotContain("Only available", screen);
        Assert.Contains("HiddenAll = true", play.Settings);
        Assert.Contains("Altitude", play.Do("key F11", "wait 0.3"));
    }

    [Fact]
    public void F9_menu_blocks_the_game_frees_the_cursor_and_gives_it_back()
    {
        using var play = new Play("Level");
        string screen = play.Do("key F9");
        Assert.Contains("canvas PeakQuickBoard_Menu", screen);
        Assert.Contains("cursor: None, visible; game input blocked", screen);
        // While the menu is open game input is blocked, so F8 does not even arm the restart.
        Assert.DoesNotContain("Press F8", play.Do("key F8"));
        screen = play.Do("key Escape");
        Assert.DoesNotContain("PeakQuickBoard_Menu", screen);
        Assert.Contains("cursor: Locked, hidden; game input free", screen);
        Assert.Contains("cursor: None, visible", play.Do("key F9"));
        // Clicking the banner's close button closes the menu just as Escape does and hands the
        // cursor back to the game.
        Assert.Contains("cursor: Locked, hidden", play.Do("click 1230 190"));   // the banner's X
    }

    [Fact]
    public void A_key_is_rebound_by_click_and_press_with_conflict_warnings()
    {
        using var play = new Play();
        // Clicking the first key's button shows "..." while it listens, and the next key pressed
        // becomes the binding.
        Assert.Contains("\"...\"", play.Do("key F9", KeysTab, FirstKey));
        string screen = play.Do("key F7", "wait 0.1");
        Assert.Contains("OpenBoardingPass = F7", play.Settings);
        // F7 is also bound by another installed plugin, so the warning names that plugin's action.
        // Rebinding to F8 then clashes with this project's own restart key.
        Assert.Contains("(!) Also used by: PEAK Quick Resume (Resume)", screen);
        Assert.Contains("(!) Also used by: another key of this mod", play.Do(FirstKey, "key F8", "wait 0.1"));
        Assert.Contains("OpenBoardingPass = F8", play.Settings);
    }

    [Fact]
    public void Options_switch_the_language_of_every_text()
    {
        using var play = new Play("Level");
        string screen = play.Do("key F9", OptionsTab, LanguageButton, "wait 0.3");
        // One click on the language button switches to Francais, which is stored and applied at
        // once to the menu, the HUD and later messages.
        Assert.Contains("Language = Francais", play.Settings);
        Assert.Contains("\"Fermer\"", screen);
        Assert.Contains("\"Difficulté : Ascent III\"", screen);
        Assert.Contains("Disponible uniquement à l'aéroport.", play.Do("key Escape", "key F6"));
    }

    [Fact]
    public void Dragging_a_HUD_board_snaps_and_is_stored()
    {
        using var play = new Play("Level");
        // The timer board dragged off the group's left side (shift), then dropped beside the margin.
        string screen = play.Do("key F9", "drag 1800 100 64 600 shift", "wait 0.3");
        // The timer now sits 12 px from the left edge, while the altitude board stays at the
        // right.
        Assert.Contains("(12, 589.6, ", Play.Line(screen, "Time:"));
        Assert.Contains("(1729.8, 21.6, ", Play.Line(screen, "Altitude:"));
        // The timer, the third part of the stored layout, is now a root (parent -1) with a small
        // horizontal fraction.
        Assert.Contains("|-1:0:0.006", play.Settings);
    }

    [Fact]
    public void The_font_button_cycles_Auto_then_each_game_font()
    {
        using var play = new Play();
        // Auto shows the font it resolves to. Each click steps to the next game font, and after
        // the last one it returns to Auto; the chosen name is stored as Font.
        Assert.Contains("\"Auto (DarumaDropOne-Regular SDF)\"", play.Do("key F9", DisplayTab));
        Assert.Contains("\"DarumaDropOne-Regular SDF\"", play.Do(FontButton));
        string screen = play.Do(FontButton, "wait 0.3");
        Assert.Contains("\"Rounded Bold SDF\" (816", screen);
        Assert.Contains("Font = Rounded Bold SDF", play.Settings);
        Assert.Contains("\"Auto (DarumaDropOne-Regular SDF)\"", play.Do(FontButton));
    }
}
