// Stand-in of RimWorld's windows and widgets (Verse and RimWorld namespaces) on Unity's
// immediate-mode GUI: each frame every open window is drawn again, each control is recorded as
// text, and a control returns the player's action (queued by the host) on the frame that takes it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Verse
{
    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
    }

    public static class TexButton
    {
        public static readonly Texture2D CloseXSmall = new Texture2D { name = "CloseXSmall" };
    }

    public static class TooltipHandler
    {
        /// <summary>Tooltips show on hover, and nothing hovers here.</summary>
        public static void TipRegion(Rect rect, string tip) { }
    }

    /// <summary>A drawn control, its rect shifted by the groups it was drawn in.</summary>
    public class DrawnControl
    {
        public string kind, text;
        public Rect rect;
    }

    public enum InputKind { Click, Type, Slider, Toggle, Choose }

    /// <summary>One action of the player, taken by the n-th control of the top window whose text matches.</summary>
    public class PlayerInput
    {
        public InputKind kind;
        public string target, value;
        public int index, seen;
        public bool taken;
        public override string ToString() => $"{kind} \"{target}\"" + (value != null ? " = " + value : "");
    }

    public static class UI
    {
        public static readonly List<DrawnControl> Frame = new List<DrawnControl>();
        private static readonly Queue<PlayerInput> inputs = new Queue<PlayerInput>();
        private static PlayerInput current;
        /// <summary>Only the top window takes input, as open dialogs absorb the input around them.</summary>
        internal static bool drawingTop;

        public static void Queue(InputKind kind, string target, string value = null, int index = 0) =>
            inputs.Enqueue(new PlayerInput { kind = kind, target = target, value = value, index = index });

        /// <summary>Draws one frame with the next queued input; an input no control took is reported.</summary>
        public static void RunFrame()
        {
            Frame.Clear();
            GUI.ResetGroups();
            current = inputs.Count > 0 ? inputs.Dequeue() : null;
            Find.WindowStack.Draw();
            if (current != null && !current.taken) Log.Error("No control took " + current);
            current = null;
            LongEventHandler.ExecuteQueued();
        }

        /// <summary>Records a control; returns the input when it is this control's.</summary>
        internal static PlayerInput Draw(string kind, string text, Rect rect, InputKind? takes = null, string target = null)
        {
            Vector2 o = GUI.Offset;
            Frame.Add(new DrawnControl { kind = kind, text = text, rect = new Rect(rect.x + o.x, rect.y + o.y, rect.width, rect.height) });
            // Unity controls read mouse and key events, but here a control takes the queued input
            // only when it is in the top window and of the same kind. Its target, or its text when
            // there is no target, must also match after trimming and ignoring case, and it must be
            // the index-th such match in the frame. With index 1, the first matching "Close"
            // button is counted and skipped, and the second one takes the input.
            if (current == null || !drawingTop || current.taken || current.kind != takes) return null;
            if (!string.Equals((target ?? text ?? "").Trim(), current.target.Trim(), StringComparison.OrdinalIgnoreCase)) return null;
            if (current.seen++ != current.index) return null;
            current.taken = true;
            return current;
        }
    }

    public abstract class Window
    {
        public static readonly Vector2 CloseButSize = new Vector2(120f, 40f);
        public bool doCloseX, doCloseButton, closeOnClickedOutside, absorbInputAroundWindow, forcePause;

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        public abstract void DoWindowContents(Rect inRect);

        /// <summary>
        /// doCloseSound is ignored, so no sound plays as it can in RimWorld; the window is just
        /// removed from the stack.
        /// </summary>
        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this);

        internal virtual void WindowOnGUI()
        {
            Vector2 size = InitialSize;
            UI.Draw("window", GetType().Name, new Rect(0f, 0f, size.x, size.y));
            Rect inRect = new Rect(0f, 0f, size.x - 36f, size.y - 36f);
            DoWindowContents(inRect);
            if (doCloseButton && Widgets.ButtonText(new Rect(inRect.width / 2f - CloseButSize.x / 2f, inRect.height - CloseButSize.y, CloseButSize.x, CloseButSize.y), "Close")) Close();
            if (doCloseX && Widgets.ButtonImage(new Rect(inRect.width - 18f, 0f, 18f, 18f), TexButton.CloseXSmall)) Close();
        }
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();

        public void Add(Window window) => Windows.Add(window);
        public void TryRemove(Window window) => Windows.Remove(window);
        public Window Top => Windows.LastOrDefault();

        public void Draw()
        {
            foreach (Window w in Windows.ToList())
            {
                UI.drawingTop = w == Top;
                if (Windows.Contains(w)) w.WindowOnGUI();
            }
        }
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;

        public FloatMenuOption(string label, Action action) { Label = label; this.action = action; }
    }

    /// <summary>Choosing an option runs its action and closes the menu.</summary>
    public class FloatMenu : Window
    {
        private readonly List<FloatMenuOption> options;

        public FloatMenu(List<FloatMenuOption> options) { this.options = options; }

        public override Vector2 InitialSize => new Vector2(300f, options.Count * 30f + 36f);

        public override void DoWindowContents(Rect inRect)
        {
            for (int i = 0; i < options.Count; i++)
            {
                if (UI.Draw("option", options[i].Label, new Rect(0f, i * 30f, inRect.width, 30f), InputKind.Choose) != null)
                {
                    options[i].action?.Invoke();
                    Close();
                }
            }
        }
    }

    public static class Widgets
    {
        public class DropdownMenuElement<Payload>
        {
            public FloatMenuOption option;
            public Payload payload;
        }

        public static void Label(Rect rect, string label) => UI.Draw("label", label, rect);

        public static bool ButtonText(Rect rect, string label) => UI.Draw("button", label, rect, InputKind.Click) != null;

        public static bool ButtonImage(Rect butRect, Texture2D tex) => UI.Draw("image", tex.name, butRect, InputKind.Click) != null;

        public static string TextField(Rect rect, string text) => UI.Draw("field", text, rect, InputKind.Type, "field")?.value ?? text;

        /// <summary>Typed text that parses is clamped into the bounds.</summary>
        public static void TextFieldNumeric(Rect rect, ref int val, ref string buffer, float min = 0f, float max = 1e9f)
        {
            PlayerInput input = UI.Draw("field", val.ToString(), rect, InputKind.Type, "field");
            if (input == null) return;
            buffer = input.value;
            if (int.TryParse(buffer, out int typed)) val = (int)Mathf.Clamp(typed, min, max);
        }

        public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn)
        {
            if (UI.Draw("checkbox", label + (checkOn ? " [x]" : " [ ]"), rect, InputKind.Toggle, label) != null) checkOn = !checkOn;
        }

        public static float HorizontalSlider(Rect rect, float value, float leftValue, float rightValue, bool middleAlignment = false, string label = null)
        {
            PlayerInput input = UI.Draw("slider", label + " = " + value.ToString("0.##", CultureInfo.InvariantCulture), rect, InputKind.Slider, "slider");
            return input == null ? value : Mathf.Clamp(float.Parse(input.value, CultureInfo.InvariantCulture), leftValue, rightValue);
        }

        /// <summary>Clicking the button opens a menu of the generated options.</summary>
        public static void Dropdown<Target, Payload>(Rect rect, Target target, Func<Target, Payload> getPayload,
            Func<Target, IEnumerable<DropdownMenuElement<Payload>>> menuGenerator, string buttonLabel = null, Texture2D buttonIcon = null,
            string dragLabel = null, Texture2D dragIcon = null, Action dropdownOpened = null, bool paintable = false)
        {
            // buttonIcon, dragLabel, dragIcon and paintable are ignored, so the button shows only
            // its label and cannot be dragged across targets as a paintable RimWorld dropdown can.
            if (ButtonText(rect, buttonLabel))
            {
                Find.WindowStack.Add(new FloatMenu(menuGenerator(target).Select(e => e.option).ToList()));
                dropdownOpened?.Invoke();
            }
        }

        /// <summary>
        /// This only shifts the controls inside by the scroll position: nothing is clipped to
        /// outRect and no scrollbar is drawn, unlike RimWorld's scroll view.
        /// </summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect) =>
            GUI.BeginGroup(new Rect(outRect.x - scrollPosition.x, outRect.y - scrollPosition.y, viewRect.width, viewRect.height));

        public static void EndScrollView() => GUI.EndGroup();

        public static void DrawMenuSection(Rect rect) => UI.Draw("section", null, rect);

        /// <summary>
        /// Nothing is drawn or recorded, while RimWorld draws the box outline.
        /// </summary>
        public static void DrawBox(Rect rect, int thickness = 1) { }

        public static void DrawBoxSolid(Rect rect, Color color) => UI.Draw("tint", color.ToString(), rect);
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect rect, float margin) =>
            new Rect(rect.x + margin, rect.y + margin, rect.width - 2f * margin, rect.height - 2f * margin);
    }

    public static class UIHighlighter
    {
        /// <summary>The tutor's highlight, which has no tutor here.</summary>
        public static void HighlightOpportunity(Rect rect, string highlightTag) { }
    }
}
