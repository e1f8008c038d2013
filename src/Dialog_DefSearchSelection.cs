/*
 * Shows a modal grid of buttons for picking one Def, with a text filter above it. Each frame, the
 * list is filtered, sorted and laid out in five columns inside a scroll view. Clicking a button
 * passes that def to the supplied callback and then closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using RimWorld;

namespace AutoSurgeryPolicy
{
    public class Dialog_DefSearchSelection<T> : Window where T : Def
    {
        private IEnumerable<T> allDefs;
        private Action<T> onSelected;
        private string filter = "";
        private Vector2 scrollPosition = Vector2.zero;

        public override Vector2 InitialSize => new Vector2(1100f, 800f);

        public Dialog_DefSearchSelection(IEnumerable<T> defs, Action<T> onSelected)
        {
            this.allDefs = defs;
            this.onSelected = onSelected;
            this.doCloseX = true;
            this.closeOnClickedOutside = true;
            this.absorbInputAroundWindow = true;
        }

        public override void DoWindowContents(Rect inRect)
        {
            Text.Font = GameFont.Small;

            Rect searchRect = new Rect(0, 0, 300, 30);
            filter = Widgets.TextField(searchRect, filter);

            Rect outRect = new Rect(0, 40, inRect.width, inRect.height - 40 - Window.CloseButSize.y);
            
            // Rebuilt on every draw, so typing updates the grid at once. Defs with no label are
            // always hidden, and matching ignores case, e.g. "arm" matches "Bionic Arm".
            var filteredDefs = allDefs.Where(d => !d.label.NullOrEmpty() && (filter.NullOrEmpty() || d.label.ToLower().Contains(filter.ToLower()))).OrderBy(d => d.label).ToList();

            int columns = 5;
            float colGap = 4f;
            float height = 26f;
            // Reserves 16 units for the scrollbar and 4 gaps of 4 units. An area 1000 wide gives
            // (1000-16-16)/5 = 193.6 per button.
            float width = (outRect.width - 16f - colGap * (columns - 1)) / columns;
            // Partial rows round up, e.g. 12 defs give ceil(2.4) = 3 rows, so the view height is 3
            // × 30 = 90.
            int rows = Mathf.CeilToInt(filteredDefs.Count / (float)columns);

            Rect viewRect = new Rect(0, 0, outRect.width - 16f, rows * (height + colGap));

            Widgets.BeginScrollView(outRect, ref scrollPosition, viewRect);

            for (int i = 0; i < filteredDefs.Count; i++)
            {
                T def = filteredDefs[i];
                int col = i % columns;
                int row = i / columns;

                Rect rect = new Rect(col * (width + colGap), row * (height + colGap), width, height);

                Text.Anchor = TextAnchor.MiddleLeft; 
                TooltipHandler.TipRegion(rect, def.label.CapitalizeFirst());
                if (Widgets.ButtonText(rect, " " + def.label.CapitalizeFirst()))
                {
                    // The callback runs before Close, so it receives the def while the window is
                    // still open.
                    onSelected(def);
                    Close();
                }
                // The anchor is reset after each button so later text in this frame is not
                // left-middle aligned.
                Text.Anchor = TextAnchor.UpperLeft;
            }

            Widgets.EndScrollView();
        }
    }
}
