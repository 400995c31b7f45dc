// Stand-in for another mod whose keys the plug-in reads from the loader's list: one key setting.
using BepInEx;
using UnityEngine;

[BepInPlugin("DalsaFen.PEAKQuickResume", "Quick Resume stand-in", "1.0.0")]
public class QuickResumeStandIn : BaseUnityPlugin
{
    void Awake() => Config.Bind("Keys", "Resume", KeyCode.F7, "Resume key (the stand-in does nothing with it).");
}
