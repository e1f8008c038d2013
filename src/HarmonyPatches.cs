/*
 * Applies the assembly's Harmony patches once at startup and adds a surgery policy picker to the
 * prisoner tab. The picker reads and writes the manager's pawn-to-policy map, where each pawn has
 * one of three states. A missing entry is shown as the default prisoner policy. A null entry
 * forces no surgery. Any other entry overrides with that policy. The controls are drawn in a group
 * extended 70 units past the tab's stored height, and that stored size is then enlarged.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Verse;
using RimWorld;

namespace AutoSurgeryPolicy
{
    [StaticConstructorOnStartup]
    public static class AutoSurgeryPolicyMod
    {
        static AutoSurgeryPolicyMod()
        {
            var harmony = new Harmony("com.autosurgerypolicy.mod");
            harmony.PatchAll();
        }
    }

    [HarmonyPatch(typeof(ITab_Pawn_Visitor), "FillTab")]
    public static class Patch_ITab_Pawn_Visitor_FillTab
    {
        public static void Postfix(ITab_Pawn_Visitor __instance)
        {
            // SelPawn and the size field are reached through Harmony's Traverse reflection helper
            // rather than direct member access.
            Pawn pawn = Traverse.Create(__instance).Property("SelPawn").GetValue<Pawn>();
            // Only prisoners of the player's colony get the control; the postfix leaves other
            // pawns' tabs untouched.
            if (pawn == null || !pawn.IsPrisonerOfColony) return;

            var manager = Current.Game.GetComponent<AutoSurgeryManager>();
            if (manager == null) return;

            Vector2 size = Traverse.Create(__instance).Field("size").GetValue<Vector2>();
            GUI.BeginGroup(new Rect(0, 0, size.x, size.y + 70f));

            // With a stored height h, the label spans h-10 to h+10 and the button spans h+10 to
            // h+40, inside the group that reaches h+70.
            float yPos = size.y - 10f;
            
            bool hasOverride = manager.pawnPolicies.ContainsKey(pawn);
            SurgeryPolicy activePolicy = hasOverride ? manager.pawnPolicies[pawn] : null;
            
            string buttonLabel;
            if (hasOverride)
            {
                buttonLabel = activePolicy != null ? "Override: " + activePolicy.label : "Force None (No Surgery)";
            }
            else
            {
                buttonLabel = manager.defaultPrisonerPolicy != null ? "Default (" + manager.defaultPrisonerPolicy.label + ")" : "None (Default)";
            }

            Text.Font = GameFont.Small;
            Widgets.Label(new Rect(10f, yPos, 260f, 20f), "Auto Surgery Policy:");
            
            Rect buttonRect = new Rect(10f, yPos + 20f, 260f, 30f);
            if (Widgets.ButtonText(buttonRect, buttonLabel))
            {
                List<FloatMenuOption> options = new List<FloatMenuOption>();
                
                options.Add(new FloatMenuOption(manager.defaultPrisonerPolicy != null ? "Reset to Default (" + manager.defaultPrisonerPolicy.label + ")" : "Reset to Default (None)", delegate 
                {
                    // Removing the entry, rather than storing null, is what returns the pawn to
                    // the default state.
                    if (manager.pawnPolicies.ContainsKey(pawn)) manager.pawnPolicies.Remove(pawn);
                }));
                
                options.Add(new FloatMenuOption("Force None (Do Not Operate)", delegate 
                {
                    // A stored null is kept distinct from a missing key, so it means "force none"
                    // instead of "use default".
                    manager.pawnPolicies[pawn] = null;
                }));
                
                options.AddRange(manager.policies.Select(p => 
                    new FloatMenuOption("Override: " + p.label, delegate 
                    {
                        manager.pawnPolicies[pawn] = p;
                    })
                ));
                
                Find.WindowStack.Add(new FloatMenu(options));
            }

            GUI.EndGroup();
            size.y += 70f;
            Traverse.Create(__instance).Field("size").SetValue(size);
        }
    }
}
