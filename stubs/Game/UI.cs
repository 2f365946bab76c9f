// Stand-in for the game's UI helpers: the tip popup prints to the console, the button keeps its
// tip and its right-click handlers.
using System;
using UnityEngine;

public static class UIRealtimeTip {
    public static void Popup(string text, bool sound, int delay = 0) { Console.WriteLine("[popup] " + text); }
}

public class UIButton : MonoBehaviour {
    public class TipSettings { public int itemId; public string tipTitle = "", tipText = ""; public int width; }
    public TipSettings tips = new TipSettings();
    public event Action<int> onRightClick;
    // What the game's pointer handler does on a right click.
    public void RightClick() { onRightClick?.Invoke(0); }
}
