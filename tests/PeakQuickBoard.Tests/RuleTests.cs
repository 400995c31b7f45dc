/*
 * Covers the rules behind the jobs: layout parsing and snapping, restart timing and refusals,
 * ascent-name fallbacks, time formatting, key-conflict filtering, reset-all and the IMGUI
 * fallback. Most tests reuse the Play session and the menu click constants from JobTests. A layout
 * string holds three bar-separated parts, one per board, each with five colon-separated fields;
 * the first field is the parent index, -1 for a root. Some tests change static game state
 * directly, so the order of steps inside them matters.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;
using static PeakQuickBoard.Tests.JobTests;
using static PeakQuickBoard.Tests.Play;

namespace PeakQuickBoard.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void A_bad_stored_layout_falls_back_to_the_default()
    {
        // A valid layout with the altitude board as a root at fractions 0.1 and 0.5 places it at
        // 0.1 × 1920 = 192 and 0.5 × 1080 = 540.
        using (var good = new Play("Title", "[HUD]", "Layout = -1:0:0.1:0.5:0|0:0:0:0:0|1:0:0:0:0"))
            Assert.Contains("(192, 540, ", Line(good.Do("key F9"), "Altitude:"));
        // Each string breaks one parsing rule. Any one of them must make the whole layout fall
        // back to the default, where the altitude board sits at 1690.8, 21.6.
        foreach (string bad in new[]
        {
            "-1:0:0.1:0.5:0|0:0:0:0:0",                       // wrong part count
            "-1:0:0.1:0.5|0:0:0:0:0|1:0:0:0:0",               // wrong field count
            "-1:0:0.1:0.5:0|3:0:0:0:0|1:0:0:0:0",             // parent out of range
            "-1:0:0.1:0.5:0|1:0:0:0:0|1:0:0:0:0",             // self-parent
            "1:0:0.1:0.5:0|0:0:0:0:0|1:0:0:0:0",              // cycle
            "-1:0:0.1:0.5:0|0:7:0:0:0|1:0:0:0:0",             // unknown side
            "-1:0:x:0.5:0|0:0:0:0:0|1:0:0:0:0",               // not a number
        })
        {
            using var play = new Play("Title", "[HUD]", "Layout = " + bad);
            Assert.Contains("(1690.8, 21.6, ", Line(play.Do("key F9"), "Altitude:"));
        }
    }

    [Fact]
    public void A_dragged_board_snaps_to_a_free_side_the_margins_or_the_centre_never_a_taken_side()
    {
        using var play = new Play("Level");
        // Timer pulled out of the group (Shift) to the left margin.
        Assert.Contains("(12, 589.6, ", Line(play.Do("key F9", "drag 1800 100 64 600 shift"), "Time:"));
        // Beside the free side below the ascent board: hung there.
        Assert.Contains("(1755.8, 89.6, ", Line(play.Do("drag 40 600 1794 105"), "Time:"));
        // The timer's stored part now has parent 1, the ascent board.
        Assert.Contains("|1:0:", play.Settings);
        // Below the altitude board is taken by the ascent board: it stays a root, snapped to the right margin.
        string screen = play.Do("drag 1800 100 64 600 shift", "drag 40 600 1794 72");
        Assert.Contains("(1763, 61.6, ", Line(screen, "Time:"));
        // The altitude board's lower side is already taken, so the timer is not hung there. It
        // stays a root at fraction 0.9938 of the width.
        Assert.Contains("|-1:0:0.9938:", play.Settings);
        // Its centre near the screen's centre: centred.
        Assert.Contains("(887.5, ", Line(play.Do("drag 1790 70 920 70"), "Time:"));

        // Above a board is no slot for a board with a child below it: that child would sit on the board.
        using var child = new Play("Level");
        // The altitude board, which has a child below it, is dropped just above the detached
        // timer. The stored layout must still start with the altitude board as a root.
        child.Do("key F9", "drag 1800 100 64 600 shift", "drag 1800 30 82.2 564");
        Assert.Contains("Layout = -1:0:", child.Settings);
    }

    [Fact]
    public void A_grabbed_board_moves_its_group_and_Shift_pulls_it_out_alone()
    {
        using var play = new Play("Level");
        // Grabbing the timer without Shift moves all three boards together.
        string screen = play.Do("key F9", "drag 1800 100 1000 800");
        Assert.Contains("(955.8, 789.6, ", Line(screen, "Time:"));
        Assert.Contains("(929.8, 721.6, ", Line(screen, "Altitude:"));
        // The stored chain is reversed: the grabbed timer becomes the root, and the ascent and
        // altitude boards hang from it in turn.
        Assert.Contains("Layout = 1:1:0.9900:0.0200:1|2:1:0.0000:0.0000:1|-1:0:", play.Settings);

        using var detach = new Play("Level");
        // With Shift the ascent board at y 65 is pulled out alone. The timer moves up under the
        // altitude board, as its stored parent 0 shows.
        screen = detach.Do("key F9", "drag 1800 65 1000 500 shift");
        Assert.Contains("(1755.8, 55.6, ", Line(screen, "Time:"));
        Assert.Contains("(1729.8, 21.6, ", Line(screen, "Altitude:"));
        Assert.Contains("|0:0:0.0000:0.0000:1", detach.Settings);
    }

    [Fact]
    public void A_second_press_at_the_very_end_of_the_confirm_delay_restarts_one_after_it_re_arms()
    {
        // With the default 3 s delay, a second press after 2.96875 = 3 − 1/32 s still confirms,
        // but after 2.984375 = 3 − 1/64 s it is too late. Both values are exact in binary floats,
        // so the window closes between them, and the late press only arms the restart again.
        using (var play = new Play("Level"))
            Assert.Contains("Restarting the run...", play.Do("key F8", "wait 2.96875", "key F8"));
        using (var late = new Play("Level"))
        {
            Assert.Contains("Press F8 again", late.Do("key F8", "wait 2.984375", "key F8"));
            // The late press re-armed rather than restarted, so no restart request reached the
            // log.
            Assert.DoesNotContain("Restart requested", late.Log);
        }
    }

    [Fact]
    public void A_restart_is_refused_while_loading_or_already_pending_and_as_a_client()
    {
        using var play = new Play("Level");
        // A client is refused outright. As host again, with the loading flag set, F8 does nothing
        // at all.
        Assert.Contains("Only the host can restart the run.", play.Do("network client", "key F8"));
        LoadingScreenHandler.loading = true;
        Assert.DoesNotContain("Press F8", play.Do("network host", "wait 3", "key F8"));
        // The static loading flag must be cleared before the presses below, or they would be
        // ignored too.
        LoadingScreenHandler.loading = false;
        // Four presses arm, confirm, then meet a pending restart, so exactly one request is
        // logged.
        play.Do("key F8", "key F8", "key F8", "key F8", "wait 4");
        Assert.Single(play.Log.Split('\n'), l => l.Contains("Restart requested"));
    }

    [Fact]
    public void Without_the_end_of_game_handler_the_Airport_is_loaded_directly()
    {
        using var play = new Play("Level");
        // Removing the handler forces the fallback branch, which the log names, and the run still
        // ends with the pass open.
        UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<GameOverHandler>());
        string screen = play.Do("key F8", "key F8", "wait 4");
        Assert.Contains("GameOverHandler not found, loading the Airport directly.", play.Log);
        Assert.Contains("boarding pass: open, ascent 3", screen);
    }

    [Fact]
    public void The_ascent_name_comes_from_the_game_data_with_fallbacks()
    {
        using var play = new Play("Level");
        // Each case sets static game state and reads the ascent line. The state carries over
        // between cases, so IsCustomRun is cleared where ascent numbers are tested.
        string Name(Action set) { set(); return Line(play.Do("wait 0.3"), "Ascent:"); }
        Assert.Contains("Ascent: Ascent III\"", Name(() => { }));
        Assert.Contains("Ascent: Custom\"", Name(() => RunSettings.IsCustomRun = true));
        // Ascent 20 is shown by its number, and -3 shows as Normal.
        Assert.Contains("Ascent: Ascent 20\"", Name(() => { RunSettings.IsCustomRun = false; Ascents.currentAscent = 20; }));
        Assert.Contains("Ascent: Normal\"", Name(() => Ascents.currentAscent = -3));
        // With the AscentData asset destroyed, names come from fallback text, and the French line
        // checks that this text is translated too.
        UnityEngine.Object.Destroy(Zorro.Core.SingletonAsset<AscentData>.Instance);
        Assert.Contains("Ascent: Ascent 6\"", Name(() => Ascents.currentAscent = 6));
        Assert.Contains("Ascent: Custom run\"", Name(() => RunSettings.IsCustomRun = true));
        play.Do("key F9", OptionsTab, LanguageButton, "key F9");
        Assert.Contains("Difficulté : Partie personnalisée\"", Line(play.Do("wait 0.3"), "Difficulté"));
    }

    [Fact]
    public void The_timer_reads_mm_ss_then_hours_and_never_negative()
    {
        // FormatTime is private, so it is called by reflection.
        var format = typeof(Plugin).GetMethod("FormatTime", BindingFlags.NonPublic | BindingFlags.Static);
        string F(float s) => (string)format.Invoke(null, new object[] { s });
        // 125 s is 2 min 5 s. 3725 s is 1 h 2 min 5 s, so an hours field appears. 90000 s is 25 h
        // and is not wrapped into days. Negative input clamps to zero.
        Assert.Equal("02:05", F(125f));
        Assert.Equal("1:02:05", F(3725f));
        Assert.Equal("25:00:00", F(90000f));
        Assert.Equal("00:00", F(-5f));
    }

    [Fact]
    public void Key_conflicts_ignore_turned_off_features_and_unbound_keys()
    {
        // F8 on the boarding pass would clash with restart, but RestartRun is off and the other
        // keys are None, so no warning may show.
        using var play = new Play("Airport", "[Keys]", "OpenBoardingPass = F8", "InviteFriends = None", "HideAll = None",
            "[Features]", "RestartRun = false");
        string screen = play.Do("key F9", KeysTab);
        Assert.Contains("\"F8\"", screen);
        Assert.DoesNotContain("(!)", screen);
    }

    [Fact]
    public void Reset_all_restores_the_settings_and_layout_but_keeps_language_and_last_ascent()
    {
        using var play = new Play("Airport", "[General]", "Language = Francais", "[BoardingPass]", "LastAscent = 4",
            "[Keys]", "OpenBoardingPass = F7", "[Features]", "BoardingPassAnywhere = false",
            "[Restart]", "ConfirmDelay = 5", "[HUD]", "Layout = -1:0:0.1:0.5:0|0:0:0:0:0|1:0:0:0:0", "Font = Rounded Bold SDF");
        play.Do("key F9", "click 760 870");
        string settings = play.Settings;
        // Every overridden setting returns to its default and the layout to the three-board chain,
        // while Language and LastAscent keep their stored values.
        foreach (string line in new[] { "OpenBoardingPass = F6", "BoardingPassAnywhere = true", "ConfirmDelay = 3", "Font = \n",
                     "Layout = -1:0:0.9900:0.0200:1|0:0:0.0000:0.0000:1|1:0:0.0000:0.0000:1", "Language = Francais", "LastAscent = 4" })
            Assert.Contains(line, settings.Replace("\r", ""));
    }

    [Fact]
    public void Without_TextMeshPro_the_HUD_and_the_menu_are_drawn_with_IMGUI()
    {
        // Starts Game.dll with --no-tmp in a separate process, inside a temporary directory
        // deleted afterwards, and scripts it through standard input.
        string dir = Directory.CreateTempSubdirectory("pqb").FullName;
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Game.dll")}\" --no-tmp")
        { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
        using var game = Process.Start(start);
        // The closing quit ends the process, so ReadToEnd returns.
        game.StandardInput.Write("play\nwait 3\nkey F6\ntakeoff\nwait 3\nclimb 99\nkey F9\nwait 0.3\nscreen\nclick 780 1050\nscreen\nquit\n");
        string output = game.StandardOutput.ReadToEnd();
        game.WaitForExit();
        Directory.Delete(dir, true);
        Assert.Contains("TextMeshPro HUD unavailable, using basic text", output);
        // Splitting on "scene: " leaves the text before the first screen at index 0. Index 1 is
        // the screen with the menu open, and index 2 the one after the click at 780, 1050 closed
        // it.
        string[] screens = output.Split("scene: ");
        Assert.Contains("\"Altitude: 99 m\" (1764.8, 21.6", screens[1]);
        // The IMGUI window is centred: (1920 − 500) / 2 = 710 and (1080 − 700) / 2 = 190.
        Assert.Contains("\"[window ]\" (710, 190, 500x700)", screens[1]);
        Assert.Contains("cursor: None, visible; game input blocked", screens[1]);
        Assert.DoesNotContain("[window ]", screens[2]);
        Assert.Contains("cursor: Locked, hidden; game input free", screens[2]);
    }
}
