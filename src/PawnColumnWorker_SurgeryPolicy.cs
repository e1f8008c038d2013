/*
 * Adds a pawn table column that shows each player pawn's surgery policy as a dropdown, with a
 * "Manage Surgery" button in the header. Both the cell and its menu work on the manager's
 * pawn-to-policy map. Choosing "None" removes the pawn's entry and choosing a policy stores it.
 * Pawns with no entry or a null entry show "None". The column sizes itself to fit the 108-wide
 * dropdown and reserves header height for the button. Sorting orders pawns by the id of their
 * assigned policy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Verse;
using RimWorld;

namespace AutoSurgeryPolicy
{
    public class PawnColumnWorker_SurgeryPolicy : PawnColumnWorker
    {
        /// <summary>
        /// Header space kept for the button; GetMinHeaderHeight ensures the header is at least this
        /// tall.
        /// </summary>
        private const int TopAreaHeight = 65;
        private const int ManageButtonHeight = 32;

        public override void DoHeader(Rect rect, PawnTable table)
        {
            base.DoHeader(rect, table);
            
            // Positioned 65 units above the header's bottom edge, so with a 65-tall header the
            // button sits at its top. Its width is capped at 360.
            Rect buttonRect = new Rect(rect.x, rect.y + (rect.height - TopAreaHeight), Mathf.Min(rect.width, 360f), ManageButtonHeight);
            if (Widgets.ButtonText(buttonRect, "Manage Surgery"))
            {
                Find.WindowStack.Add(new Dialog_ManageSurgeryPolicies(null)); 
            }
            // Registers the button under the tag "ManageSurgeryPolicies" for the game's UI
            // highlighter.
            UIHighlighter.HighlightOpportunity(buttonRect, "ManageSurgeryPolicies");
        }

        public override void DoCell(Rect rect, Pawn pawn, PawnTable table)
        {
            // Cells stay empty for pawns outside the player faction.
            if (pawn.Faction != Faction.OfPlayer) return;

            SurgeryPolicy currentPolicy = GetPolicy(pawn);
            string text = currentPolicy != null ? currentPolicy.label : "None";

            // Centers the 108-wide dropdown, e.g. a 130-wide cell gives floor(22/2) = 11.
            int x = Mathf.FloorToInt((rect.width - 108f) / 2.0f);
            Rect dropdownRect = new Rect(rect.x + x, rect.y + 2f, 108f, rect.height - 4f);

            // The same GetPolicy lookup supplies the current value and the label, so the dropdown
            // always reflects the map.
            Widgets.Dropdown(dropdownRect, pawn, (p) => GetPolicy(p), (p) => GenerateMenu(p), text, null, text, null, null, true);
        }

        private SurgeryPolicy GetPolicy(Pawn pawn)
        {
            var manager = Current.Game.GetComponent<AutoSurgeryManager>();
            if (manager != null && manager.pawnPolicies.TryGetValue(pawn, out SurgeryPolicy policy))
            {
                return policy;
            }
            return null;
        }

        private IEnumerable<Widgets.DropdownMenuElement<SurgeryPolicy>> GenerateMenu(Pawn pawn)
        {
            var manager = Current.Game.GetComponent<AutoSurgeryManager>();
            List<Widgets.DropdownMenuElement<SurgeryPolicy>> list = new List<Widgets.DropdownMenuElement<SurgeryPolicy>>();

            if (manager == null) return list;

            list.Add(new Widgets.DropdownMenuElement<SurgeryPolicy>
            {
                option = new FloatMenuOption("None", () => 
                {
                    if (manager.pawnPolicies.ContainsKey(pawn))
                    {
                        manager.pawnPolicies.Remove(pawn);
                    }
                }),
                payload = null
            });

            foreach (var p in manager.policies)
            {
                // Each option's lambda captures its own policy reference.
                list.Add(new Widgets.DropdownMenuElement<SurgeryPolicy>
                {
                    option = new FloatMenuOption(p.label, () => 
                    {
                        manager.pawnPolicies[pawn] = p;
                    }),
                    payload = p
                });
            }

            return list;
        }

        public override int GetMinWidth(PawnTable table)
        {
            // The minimum is at least 120, or the base minimum if that is larger.
            return Mathf.Max(base.GetMinWidth(table), Mathf.CeilToInt(120f)); 
        }

        public override int GetOptimalWidth(PawnTable table)
        {
            // Prefers 130, clamped between the column's minimum and maximum widths.
            return Mathf.Clamp(Mathf.CeilToInt(130f), GetMinWidth(table), GetMaxWidth(table));
        }

        public override int GetMinHeaderHeight(PawnTable table)
        {
            return Mathf.Max(base.GetMinHeaderHeight(table), TopAreaHeight);
        }
        
        public override int Compare(Pawn a, Pawn b)
        {
            // Pawns with no policy count as -1, so they sort before policies with non-negative
            // ids.
            int idA = GetPolicy(a)?.id ?? -1;
            int idB = GetPolicy(b)?.id ?? -1;
            return idA.CompareTo(idB);
        }
    }
}
