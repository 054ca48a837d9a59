// Stand-in for the game's UI (Verse windows and widgets), not the game: a renderer that prints one
// line for each control it draws, and answers buttons, checkboxes, sliders and text fields from
// input the host queues by label. A control without a label of its own takes the last label drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Verse
{
    /// <summary>The stand-in host's output and its small input queue.</summary>
    public static class StandInHost
    {
        public static Action<string> Output = Console.WriteLine;
        private static readonly List<KeyValuePair<string, string>> queue = new List<KeyValuePair<string, string>>();
        internal static string lastLabel = string.Empty;

        /// <summary>Queues a click (no value), a checkbox state, a slider value or a text for the first control whose label starts with labelPrefix.</summary>
        public static void Enqueue(string labelPrefix, string value = null) =>
            queue.Add(new KeyValuePair<string, string>(labelPrefix, value));

        public static int PendingInput => queue.Count;
        public static void ClearInput() => queue.Clear();

        internal static void Print(string line) => Output?.Invoke(line);

        /// <summary>A disabled control takes no input; its queued entry waits.</summary>
        internal static bool TryTake(string label, out string value)
        {
            value = null;
            if (!GUI.enabled) return false;
            int index = queue.FindIndex(e => (label ?? string.Empty).StartsWith(e.Key, StringComparison.Ordinal));
            if (index < 0) return false;
            value = queue[index].Value;
            queue.RemoveAt(index);
            return true;
        }

        internal static string Disabled => GUI.enabled ? string.Empty : " (disabled)";
    }

    public enum GameFont { Tiny, Small, Medium }
    public enum WindowLayer { GameUI, Dialog, Super }

    public static class Text
    {
        public static GameFont Font { get; set; } = GameFont.Small;
        public static float LineHeight => Font == GameFont.Medium ? 29f : 22f;
        /// <summary>
        /// Width is seven units per character whatever the font, while the game measures the text
        /// in the current font, so layouts built on measured widths come out differently here.
        /// </summary>
        public static Vector2 CalcSize(string text) => new Vector2((text ?? string.Empty).Length * 7f, LineHeight);
    }

    public static class Widgets
    {
        public static void Label(Rect rect, string label)
        {
            StandInHost.lastLabel = label ?? string.Empty;
            StandInHost.Print("  " + label);
        }

        /// <summary>
        /// These drawing calls print nothing. BeginScrollView neither clips nor scrolls, and it
        /// leaves scrollPosition unchanged, where the game updates it from the user's scrolling.
        /// </summary>
        public static void DrawMenuSection(Rect rect) { }
        public static void DrawBoxSolid(Rect rect, Color color) { }
        public static void DrawBox(Rect rect, int thickness = 1) { }
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true) { }
        public static void EndScrollView() { }

        public static float HorizontalSlider(Rect rect, float value, float min, float max, bool middleAlignment = false,
            string label = null, string leftAlignedLabel = null, string rightAlignedLabel = null, float roundTo = -1f)
        {
            string key = label.NullOrEmpty() ? StandInHost.lastLabel : label;
            if (StandInHost.TryTake(key, out string input))
            {
                if (float.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out float entered)) value = entered;
                else StandInHost.Print($"  [slider] ignored input '{input}'");
            }

            StandInHost.Print($"  [slider {leftAlignedLabel}..{rightAlignedLabel}] {key} = {value}{StandInHost.Disabled}");
            return value;
        }

        public static string TextArea(Rect rect, string text)
        {
            if (StandInHost.TryTake(StandInHost.lastLabel, out string input)) text = input ?? string.Empty;
            StandInHost.Print($"  [text area] {text.Length} characters{StandInHost.Disabled}");
            return text;
        }
    }

    public class Listing_Standard
    {
        public float verticalSpacing = 2f;
        private Rect rect;
        private float curY;

        public float CurHeight => curY;

        public void Begin(Rect rect)
        {
            this.rect = rect;
            curY = 0f;
        }

        public void End() { }

        public Rect GetRect(float height)
        {
            Rect result = new Rect(rect.x, rect.y + curY, rect.width, height);
            curY += height + verticalSpacing;
            return result;
        }

        public void Gap(float gapHeight = 12f) => curY += gapHeight;

        public void Label(string label)
        {
            Widgets.Label(GetRect(Text.LineHeight), label);
        }

        public bool ButtonText(string label)
        {
            GetRect(30f);
            bool clicked = StandInHost.TryTake(label, out _);
            StandInHost.Print($"  [button] {label}{StandInHost.Disabled}{(clicked ? " <- clicked" : string.Empty)}");
            return clicked;
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            GetRect(Text.LineHeight);
            if (StandInHost.TryTake(label, out string input))
                checkOn = input == null ? !checkOn : bool.Parse(input);
            StandInHost.Print($"  [checkbox] {label} = {checkOn}{StandInHost.Disabled}");
        }
    }

    public abstract class Window
    {
        public bool doCloseX;
        public bool forcePause;
        public bool absorbInputAroundWindow;
        public bool closeOnClickedOutside;
        public bool closeOnAccept = true;

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);

        public abstract void DoWindowContents(Rect inRect);

        public virtual void Close() => Find.WindowStack.TryRemove(this);
    }

    public class WindowStack
    {
        private readonly List<Window> windows = new List<Window>();

        public IList<Window> Windows => windows.AsReadOnly();
        public int Count => windows.Count;

        public void Add(Window window)
        {
            windows.Add(window);
            StandInHost.Print($"[window] opened {window.GetType().Name}");
        }

        public bool TryRemove(Window window)
        {
            if (!windows.Remove(window)) return false;
            StandInHost.Print($"[window] closed {window.GetType().Name}");
            return true;
        }

        public T WindowOfType<T>() where T : Window => windows.OfType<T>().FirstOrDefault();

        /// <summary>One frame: draws every open window in order, inside its margin.</summary>
        public void WindowStackOnGUI()
        {
            foreach (Window window in windows.ToList())
            {
                StandInHost.Print($"== {window.GetType().Name} ==");
                Vector2 size = window.InitialSize;
                window.DoWindowContents(new Rect(0f, 0f, size.x - 36f, size.y - 36f));
            }
        }

        internal void Clear() => windows.Clear();
    }

    public class Dialog_ModSettings : Window
    {
        private readonly Mod mod;

        public Dialog_ModSettings(Mod mod) { this.mod = mod; }

        public override Vector2 InitialSize => new Vector2(900f, 700f);

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(new Rect(0f, 0f, inRect.width, 35f), mod.SettingsCategory());
            mod.DoSettingsWindowContents(new Rect(0f, 40f, inRect.width, inRect.height - 40f));
        }
    }

    public class Dialog_MessageBox : Window
    {
        private readonly string text;
        private readonly string title;
        private readonly Action confirmedAct;

        private Dialog_MessageBox(string text, Action confirmedAct, string title)
        {
            this.text = text;
            this.title = title;
            this.confirmedAct = confirmedAct;
        }

        /// <summary>
        /// destructive, which in the game tints the confirm button, and layer are both ignored
        /// here.
        /// </summary>
        public static Dialog_MessageBox CreateConfirmation(string text, Action confirmedAct, bool destructive = false,
            string title = null, WindowLayer layer = WindowLayer.Dialog) =>
            new Dialog_MessageBox(text, confirmedAct, title);

        public override void DoWindowContents(Rect inRect)
        {
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(inRect);
            if (!title.NullOrEmpty()) listing.Label(title);
            listing.Label(text);
            bool confirmed = listing.ButtonText("Confirm");
            bool goBack = listing.ButtonText("Go back");
            listing.End();
            if (confirmed || goBack) Close();
            if (confirmed) confirmedAct?.Invoke();
        }
    }
}
