// Stand-in: the game's state, its settings and its screen text - a plain stand-in of the game's own classes, not the real game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class GameState
{
    public static bool playing, currentlyLoading, recovering, waitingForShift, sleeping, inCursorMenu, indoors;
    public static GameObject inBed;
    public static Transform currentBoat;
    public static Collider currentHouse;
    public static Dictionary<string, string> modData = new Dictionary<string, string>();
    public static float gameHours; // the game's clock: game hours since the world began
}

public static class Refs
{
    public static Transform shiftingWorld;
    public static Transform[] islands;
}

public static class Settings
{
    public static bool controlsTextEnabled = true;
}

public static class PlayerSwimming
{
    public static bool swimming;
}

public static class PlayerPurse
{
    public static int crowns;
}

/// <summary>The save slot and its backups, in the folder the host sets (backup 1 = the previous save).</summary>
public static class SaveSlots
{
    public static string folder = "saves";
    public static int currentSlot = 1;
    internal const int Backups = 3;

    public static string GetCurrentSavePath() { return Path.Combine(folder, "slot" + currentSlot + ".save"); }

    public static string GetBackupPath(int slot, int backupIndex) { return Path.Combine(folder, "slot" + slot + ".backup" + backupIndex + ".save"); }
}

/// <summary>The pop-over notes: the console game prints them.</summary>
public class NotificationUi : MonoBehaviour
{
    public static NotificationUi instance;

    void Awake() { instance = this; }

    public void ShowNotification(string text) { Console.WriteLine("NOTE: " + (text ?? "").Replace("\n", " / ")); }
}

public class UISoundPlayer : MonoBehaviour
{
    public static UISoundPlayer instance;

    void Awake() { instance = this; }

    public void PlayUIClickSound()
    {
        AudioSource a = GetComponent<AudioSource>();
        if (a != null) a.Play();
    }
}

/// <summary>The hold sign: the control hint shown while an item is in hand, with its use-button icon.</summary>
public class LookUI : MonoBehaviour
{
    public static LookUI instance;
    private TextMesh controlsText;
    private TextMesh textRIcon;
    private bool showingIcon;

    void Awake() { instance = this; }

    /// <summary>Each frame an item is in hand: a plain item has no sign.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHoldText(PickupableItem item) { Clear(); }

    internal void HideHoldText() { Clear(); }

    void Clear()
    {
        if (controlsText != null) controlsText.text = "";
        if (textRIcon != null) textRIcon.gameObject.SetActive(false);
        showingIcon = false;
    }
}
