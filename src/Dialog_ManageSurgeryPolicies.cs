/*
 * Shows and edits the surgery policies kept in the game's AutoSurgeryManager component, inside a
 * window that pauses the game. Each frame DoWindowContents draws the header first: the policy
 * picker, the create, copy, delete and import buttons, and the default prisoner policy. It then
 * draws the selected policy's label and a scrolling list of its rules. DoRulesList stacks the
 * rules using the height each DrawRuleContent call returns, and saves the total as the scroll
 * height for the next frame. Edits go straight into the shared policy, rule and condition objects,
 * often from menu or picker callbacks that run after the click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using UnityEngine;

namespace AutoSurgeryPolicy
{
    public class Dialog_ManageSurgeryPolicies : Window
    {
        /// <summary>
        /// Scroll offset for the rule list; it persists between frames so the view does not jump
        /// back to the top.
        /// </summary>
        private Vector2 scrollPosition = Vector2.zero;
        /// <summary>
        /// Content height measured at the end of the previous frame by DoRulesList; it starts at 0,
        /// so the first frame lays out against a zero-height view.
        /// </summary>
        private float scrollViewHeight = 0f;

        public override Vector2 InitialSize => new Vector2(1050f, 850f);

        /// <summary>
        /// Can stay null when the manager has no policies; DoWindowContents then draws only the
        /// header, so a policy can still be created.
        /// </summary>
        private SurgeryPolicy selPolicyInt;
        private SurgeryPolicy SelectedPolicy
        {
            get => selPolicyInt;
            set => selPolicyInt = value;
        }

        /// <summary>
        /// Selects the policy passed in or, failing that, the manager's first policy; with neither,
        /// nothing is selected.
        /// </summary>
        public Dialog_ManageSurgeryPolicies(SurgeryPolicy selectedPolicy = null)
        {
            forcePause = true;
            doCloseX = true;
            doCloseButton = true;
            closeOnClickedOutside = true;
            absorbInputAroundWindow = true;

            AutoSurgeryManager manager = Current.Game.GetComponent<AutoSurgeryManager>();
            if (selectedPolicy != null)
            {
                this.SelectedPolicy = selectedPolicy;
            }
            else if (manager != null && manager.policies.Count > 0)
            {
                this.SelectedPolicy = manager.policies[0];
            }
        }

        /// <summary>
        /// The manager is fetched again each frame rather than cached; without it nothing is drawn.
        /// </summary>
        public override void DoWindowContents(Rect inRect)
        {
            AutoSurgeryManager manager = Current.Game.GetComponent<AutoSurgeryManager>();
            if (manager == null) return;

            Rect headerRect = new Rect(0f, 0f, inRect.width, 70f);
            // The header is drawn before the selection check so New Policy and Import stay usable
            // when nothing is selected.
            DoHeader(headerRect, manager);

            if (SelectedPolicy == null) return;

            Rect labelRect = new Rect(0f, 75f, 300f, 30f);
            // The label is written back every frame, so typing renames the shared policy object
            // directly.
            SelectedPolicy.label = Widgets.TextField(labelRect, SelectedPolicy.label);

            // Null when there is no current map or no living colonist; the preview tints are then
            // skipped and part lists fall back to the human body.
            Pawn previewColonist = Find.CurrentMap?.mapPawns?.FreeColonists?.FirstOrDefault(p => !p.Dead && p.IsColonist);

            // Leaves room below the list for the window's close button (doCloseButton), plus a 10
            // px gap.
            Rect listRect = new Rect(0f, 115f, inRect.width, inRect.height - 115f - CloseButSize.y - 10f);
            try
            {
                DoRulesList(listRect, previewColonist);
            }
            catch (Exception ex)
            {
                Log.Error("[AutoSurgeryPolicy] UI Error: " + ex);
                // DoRulesList opens a scroll view, so an exception thrown inside it would leave
                // that GUI group open; ending it here keeps the begin and end calls paired.
                Widgets.EndScrollView();
            }
        }

        private void DoHeader(Rect rect, AutoSurgeryManager manager)
        {
            Rect selectRect = new Rect(rect.x, rect.y, 200f, 30f);
            // The menu options capture each policy, and choosing one only switches the selection.
            if (Widgets.ButtonText(selectRect, SelectedPolicy != null ? SelectedPolicy.label : "None"))
            {
                List<FloatMenuOption> options = manager.policies.Select(p => new FloatMenuOption(p.label, () => SelectedPolicy = p)).ToList();
                Find.WindowStack.Add(new FloatMenu(options));
            }

            Rect addRect = new Rect(selectRect.xMax + 10f, rect.y, 120f, 30f);
            if (Widgets.ButtonText(addRect, "New Policy"))
            {
                // The new id is one past the highest existing id, not the count. For example, ids
                // 1, 2 and 5 give 6, so a gap left by a delete is never reused.
                int nextId = manager.policies.Count > 0 ? manager.policies.Max(p => p.id) + 1 : 1;
                SurgeryPolicy newPolicy = new SurgeryPolicy(nextId, "New Policy");
                manager.policies.Add(newPolicy);
                SelectedPolicy = newPolicy;
            }

            Rect copyRect = new Rect(addRect.xMax + 10f, rect.y, 120f, 30f);
            // ButtonText is evaluated first, so the button is still drawn with no selection; the
            // click is then ignored.
            if (Widgets.ButtonText(copyRect, "Copy Policy") && SelectedPolicy != null)
            {
                int nextId = manager.policies.Count > 0 ? manager.policies.Max(p => p.id) + 1 : 1;
                SurgeryPolicy copiedPolicy = new SurgeryPolicy(nextId, SelectedPolicy.label + " (Copy)");
                if (SelectedPolicy.rules != null)
                {
                    // Each rule is cloned, so editing the copy leaves the source policy's rules
                    // untouched.
                    copiedPolicy.rules = SelectedPolicy.rules.Select(r => r.Clone()).ToList();
                }
                manager.policies.Add(copiedPolicy);
                SelectedPolicy = copiedPolicy;
            }

            Rect deleteRect = new Rect(copyRect.xMax + 10f, rect.y, 120f, 30f);
            if (Widgets.ButtonText(deleteRect, "Delete") && SelectedPolicy != null)
            {
                // At least one policy must remain. After removing a policy, the first remaining
                // one becomes the selection, and pawns and the prisoner default that used it fall
                // back to no assignment.
                if (manager.policies.Count > 1)
                {
                    manager.policies.Remove(SelectedPolicy);
                    if (manager.defaultPrisonerPolicy == SelectedPolicy) manager.defaultPrisonerPolicy = null;
                    foreach (Pawn pawn in manager.pawnPolicies.Where(p => p.Value == SelectedPolicy).Select(p => p.Key).ToList()) manager.pawnPolicies.Remove(pawn);
                    SelectedPolicy = manager.policies[0];
                }
                else
                {
                    Messages.Message("Cannot delete the last policy.", MessageTypeDefOf.RejectInput, false);
                }
            }

            Rect importRect = new Rect(deleteRect.xMax + 10f, rect.y, 120f, 30f);
            if (Widgets.ButtonText(importRect, "Import Save"))
            {
                // The callback only changes which policy is selected; it runs when the import
                // dialog reports a policy.
                Find.WindowStack.Add(new Dialog_ImportPolicyFromSave(importedPolicy =>
                {
                    SelectedPolicy = importedPolicy;
                }));
            }

            Rect defaultPrisonerRect = new Rect(rect.x, rect.y + 35f, 330f, 30f);
            string currentPrisonerPolicyName = manager.defaultPrisonerPolicy != null ? manager.defaultPrisonerPolicy.label : "None (No automated surgery)";
            if (Widgets.ButtonText(defaultPrisonerRect, "Default Prisoner Policy: " + currentPrisonerPolicyName))
            {
                var options = new List<FloatMenuOption>
                {
                    new FloatMenuOption("None (No automated surgery)", () => manager.defaultPrisonerPolicy = null)
                };
                // The "None" entry stays first, and every current policy follows it in manager
                // order.
                options.AddRange(manager.policies.Select(p => new FloatMenuOption(p.label, () => manager.defaultPrisonerPolicy = p)));
                Find.WindowStack.Add(new FloatMenu(options));
            }
        }

        private void DoRulesList(Rect rect, Pawn previewPawn)
        {
            // The view is 16 px narrower than the rect to leave room for the vertical scrollbar.
            // Its height is last frame's measurement.
            Rect viewRect = new Rect(0f, 0f, rect.width - 16f, scrollViewHeight);
            Widgets.BeginScrollView(rect, ref scrollPosition, viewRect);

            float curY = 0f;

            if (SelectedPolicy.rules != null)
            {
                for (int i = 0; i < SelectedPolicy.rules.Count; i++)
                {
                    SurgeryRule rule = SelectedPolicy.rules[i];
                    
                    // 动态高度计算考虑OR组
                    float estimatedRuleHeight = 145f; // 基础高度
                    foreach(var group in rule.conditionGroups)
                    {
                        if (group.isOrGroup)
                        {
                            estimatedRuleHeight += 38f + (group.conditions.Count * 32f);
                        }
                        else
                        {
                            estimatedRuleHeight += (group.conditions.Count * 32f);
                        }
                    }

                    // This estimated height only sizes the background box. The cursor below
                    // advances by the height DrawRuleContent actually used.
                    Rect ruleRect = new Rect(0f, curY, viewRect.width, estimatedRuleHeight);
                    Widgets.DrawMenuSection(ruleRect);
                    // A return of 0 means the rule was copied or deleted mid-draw, so only the 15
                    // px gap is added. The layout settles on the next frame because
                    // scrollViewHeight is measured again.
                    float actualHeight = DrawRuleContent(ruleRect.ContractedBy(5f), rule, i, previewPawn);
                    curY += actualHeight + 15f;
                }
            }

            Rect addRuleRect = new Rect(0f, curY, 150f, 30f);
            if (Widgets.ButtonText(addRuleRect, "+ Add Rule"))
            {
                // The new rule is appended last and appears on the next frame.
                SelectedPolicy.rules.Add(new SurgeryRule());
            }
            curY += 40f;

            // The cursor now sits below the Add Rule button, and this total becomes the content
            // height used on the next frame.
            scrollViewHeight = curY;
            Widgets.EndScrollView();
        }

        /// <summary>
        /// Draws one rule in rows: name and buttons, surgery setup, health slider, condition
        /// groups, then add buttons. It returns the height used relative to rect.y. For a rule with
        /// no groups, that is 35 + 35 + 32 + 26 + 35 = 163.
        /// </summary>
        private float DrawRuleContent(Rect rect, SurgeryRule rule, int index, Pawn previewPawn)
        {
            float curX = rect.x;
            float curY = rect.y;

            Rect nameRect = new Rect(curX, curY, 200f, 30f);
            rule.label = Widgets.TextField(nameRect, rule.label);
            curX += 210f;

            Rect copyRect = new Rect(curX, curY, 60f, 30f);
            if (Widgets.ButtonText(copyRect, "Copy"))
            {
                // The clone is inserted just after the original. Returning early stops drawing
                // this rule, because the list has just shifted.
                SelectedPolicy.rules.Insert(index + 1, rule.Clone());
                return 0f;
            }
            curX += 65f;

            if (Widgets.ButtonImage(new Rect(rect.width - 24f, curY, 24f, 24f), TexButton.CloseXSmall))
            {
                SelectedPolicy.rules.RemoveAt(index);
                return 0f;
            }
            curY += 35f;

            curX = rect.x + 10f;
            Rect recipeRect = new Rect(curX, curY, 220f, 30f);
            string recipeLabel = rule.recipe != null ? rule.recipe.label.CapitalizeFirst() : "Select Surgery";
            if (Widgets.ButtonText(recipeRect, recipeLabel))
            {
                // Only surgery recipes with a label are offered. Choosing one also picks a default
                // part and adds its fixed ingredients as conditions.
                var recipes = DefDatabase<RecipeDef>.AllDefs.Where(r => r.IsSurgery && !r.label.NullOrEmpty());
                Find.WindowStack.Add(new Dialog_DefSearchSelection<RecipeDef>(recipes, selected =>
                {
                    rule.recipe = selected;
                    AutoSetTargetPart(rule, selected, previewPawn);
                    AutoAddRecipeIngredients(rule, selected);
                }));
            }
            curX += 230f;

            bool targetsPart = rule.recipe != null && rule.recipe.targetsBodyPart;
            // A part counts as paired when its def appears more than once in the human body, for
            // example as a left and a right record. Only then are the side and mirror controls
            // shown.
            bool hasPair = targetsPart && rule.targetPartDef != null && ThingDefOf.Human.race.body.AllParts.Count(p => p.def == rule.targetPartDef) > 1;

            if (targetsPart)
            {
                Rect partRect = new Rect(curX, curY, 150f, 30f);
                string partLabel = rule.targetPartDef != null ? rule.targetPartDef.label.CapitalizeFirst() : "Select Part";
                if (Widgets.ButtonText(partRect, partLabel))
                {
                    var parts = GetValidPartsForRecipe(rule.recipe, previewPawn);
                    Find.WindowStack.Add(new Dialog_DefSearchSelection<BodyPartDef>(parts, selected =>
                    {
                        rule.targetPartDef = selected;
                        // Unpaired parts (or no part) have no side, so the side is reset and
                        // mirroring cleared. Paired parts keep their side, and Any becomes Left.
                        if (selected == null || ThingDefOf.Human.race.body.AllParts.Count(p => p.def == selected) <= 1)
                        {
                            rule.side = PartSide.Any;
                            rule.applyToOppositeSide = false;
                        }
                        else
                        {
                            if (rule.side == PartSide.Any) rule.side = PartSide.Left;
                        }
                    }));
                }
                curX += 160f;

                if (hasPair)
                {
                    Rect sideRect = new Rect(curX, curY, 70f, 30f);
                    if (Widgets.ButtonText(sideRect, rule.side == PartSide.Left ? "Left" : "Right"))
                    {
                        List<FloatMenuOption> options = new List<FloatMenuOption>
                        {
                            new FloatMenuOption("Left", () => rule.side = PartSide.Left),
                            new FloatMenuOption("Right", () => rule.side = PartSide.Right)
                        };
                        Find.WindowStack.Add(new FloatMenu(options));
                    }
                    curX += 80f;

                    // Mirroring only makes sense once a concrete side is chosen. Any other side
                    // value forces it off.
                    if (rule.side == PartSide.Left || rule.side == PartSide.Right)
                    {
                        Rect mirrorRect = new Rect(curX, curY + 4f, 100f, 24f);
                        Widgets.CheckboxLabeled(mirrorRect, "Mirror", ref rule.applyToOppositeSide);
                        TooltipHandler.TipRegion(mirrorRect, "Applies to both sides simultaneously.");
                        curX += 110f;
                    }
                    else
                    {
                        rule.applyToOppositeSide = false;
                    }
                }
            }
            else
            {
                // Recipes that target no body part cannot mirror, so the flag is cleared every
                // frame.
                rule.applyToOppositeSide = false;
            }

            Rect freqRect = new Rect(curX, curY, 100f, 30f);
            // The button caption is the enum name of the current frequency.
            if (Widgets.ButtonText(freqRect, rule.frequency.ToString()))
            {
                List<FloatMenuOption> options = new List<FloatMenuOption>
                {
                    new FloatMenuOption("Hourly", () => rule.frequency = UpdateFrequency.Hourly),
                    new FloatMenuOption("SixHours", () => rule.frequency = UpdateFrequency.SixHours),
                    new FloatMenuOption("Daily", () => rule.frequency = UpdateFrequency.Daily),
                    new FloatMenuOption("Quadrum", () => rule.frequency = UpdateFrequency.Quadrum)
                };
                Find.WindowStack.Add(new FloatMenu(options));
            }
            
            curY += 35f;

            Rect healthSliderRect = new Rect(rect.x + 10f, curY, 300f, 24f);
            // minHealth is a 0..1 fraction shown as a whole percent; for example, 0.75 is shown as
            // "75%".
            rule.minHealth = Widgets.HorizontalSlider(healthSliderRect, rule.minHealth, 0f, 1f, false, "Req Min Health: " + (rule.minHealth * 100f).ToString("F0") + "%");
            curY += 32f;

            Widgets.Label(new Rect(rect.x + 10f, curY, 400f, 24f), "Additional Start Conditions (All groups must be met):");
            curY += 26f;

            // Groups are drawn in list order. Deletions step the index back so the group that
            // moves into this slot is still visited.
            for (int gIdx = 0; gIdx < rule.conditionGroups.Count; gIdx++)
            {
                SurgeryConditionGroup group = rule.conditionGroups[gIdx];

                if (group.isOrGroup)
                {
                    // The box holds a 28 px title strip plus 32 px per condition. For example, 2
                    // conditions give 34 + 64 = 98, and the cursor then moves down by 106 with the
                    // 8 px gap.
                    float groupHeight = 34f + (group.conditions.Count * 32f);
                    Rect orGroupRect = new Rect(rect.x + 10f, curY, rect.width - 15f, groupHeight);

                    // The OR group is tinted when any one of its conditions holds for the preview
                    // colonist, which matches its any-of meaning.
                    bool isGroupMet = previewPawn != null && group.conditions.Any(c => AutoSurgeryWorker.CheckSingleConditionMet(previewPawn, c));

                    Widgets.DrawBoxSolid(orGroupRect, isGroupMet ? new Color(0.2f, 0.6f, 0.2f, 0.12f) : new Color(0, 0, 0, 0.05f));
                    Widgets.DrawBox(orGroupRect, 1);

                    Text.Font = GameFont.Tiny;
                    Widgets.Label(new Rect(orGroupRect.x + 10f, orGroupRect.y + 6f, 250f, 20f), "<b>ANY OF THESE (OR GROUP)</b>");
                    Text.Font = GameFont.Small;

                    Rect copyOrBtn = new Rect(orGroupRect.xMax - 85f, orGroupRect.y + 4f, 24f, 22f);
                    if (Widgets.ButtonText(copyOrBtn, "C"))
                    {
                        rule.conditionGroups.Insert(gIdx + 1, group.Clone());
                        break; // 点击C后跳出循环，在下一帧安全重绘
                    }

                    Rect closeOrBtn = new Rect(orGroupRect.xMax - 55f, orGroupRect.y + 4f, 22f, 22f);
                    // curY is not advanced because the removed group takes no space.
                    if (Widgets.ButtonImage(closeOrBtn, TexButton.CloseXSmall))
                    {
                        rule.conditionGroups.RemoveAt(gIdx);
                        gIdx--;
                        continue;
                    }

                    Rect addOrBtn = new Rect(orGroupRect.xMax - 28f, orGroupRect.y + 4f, 22f, 22f);
                    if (Widgets.ButtonText(addOrBtn, "+"))
                    {
                        // Conditions added from this menu go into this OR group instead of
                        // becoming new top-level groups.
                        OpenConditionTypeSelector(group);
                    }

                    float orInnerY = orGroupRect.y + 28f;
                    // Conditions are drawn 32 px apart inside the box, matching the per-condition
                    // term of groupHeight.
                    for (int cIdx = 0; cIdx < group.conditions.Count; cIdx++)
                    {
                        SurgeryCondition cond = group.conditions[cIdx];
                        Rect condRect = new Rect(orGroupRect.x + 15f, orInnerY, orGroupRect.width - 25f, 28f);

                        if (previewPawn != null && AutoSurgeryWorker.CheckSingleConditionMet(previewPawn, cond))
                        {
                            Widgets.DrawBoxSolid(condRect, new Color(0.2f, 0.6f, 0.2f, 0.22f));
                        }

                        Rect copyCondBtn = new Rect(condRect.x, condRect.y + 2f, 24f, 24f);
                        if (Widgets.ButtonText(copyCondBtn, "C"))
                        {
                            group.conditions.Insert(cIdx + 1, cond.Clone());
                            break; // 点击C后跳出条件循环
                        }

                        Rect closeCondBtn = new Rect(condRect.x + 28f, condRect.y + 2f, 24f, 24f);
                        if (Widgets.ButtonImage(closeCondBtn, TexButton.CloseXSmall))
                        {
                            group.conditions.RemoveAt(cIdx);
                            // Stepping back keeps the condition that moves into this slot from
                            // being skipped.
                            cIdx--;
                            continue;
                        }

                        Rect selectorRect = new Rect(condRect.x + 56f, condRect.y, condRect.width - 56f, 28f);
                        DrawConditionRow(selectorRect, cond);

                        orInnerY += 32f;
                    }

                    curY += groupHeight + 8f;
                }
                else
                {
                    // A non-OR group with no conditions has no meaning, so it is pruned while
                    // drawing. Empty OR groups are kept so conditions can be added to them.
                    if (group.conditions.Count == 0)
                    {
                        rule.conditionGroups.RemoveAt(gIdx);
                        gIdx--;
                        continue;
                    }

                    // Non-OR groups are built with a single condition, so only the first one is
                    // shown and edited.
                    SurgeryCondition cond = group.conditions[0];
                    Rect singleRowRect = new Rect(rect.x + 10f, curY, rect.width - 15f, 28f);

                    if (previewPawn != null && AutoSurgeryWorker.CheckSingleConditionMet(previewPawn, cond))
                    {
                        Widgets.DrawBoxSolid(singleRowRect, new Color(0.2f, 0.6f, 0.2f, 0.25f));
                    }

                    Rect copyBtn = new Rect(singleRowRect.x, singleRowRect.y + 2f, 24f, 24f);
                    if (Widgets.ButtonText(copyBtn, "C"))
                    {
                        rule.conditionGroups.Insert(gIdx + 1, group.Clone());
                        break; // 点击C后跳出群组循环
                    }

                    Rect closeBtn = new Rect(singleRowRect.x + 28f, singleRowRect.y + 2f, 24f, 24f);
                    if (Widgets.ButtonImage(closeBtn, TexButton.CloseXSmall))
                    {
                        rule.conditionGroups.RemoveAt(gIdx);
                        gIdx--;
                        continue;
                    }

                    Rect selectorRect = new Rect(singleRowRect.x + 56f, singleRowRect.y, singleRowRect.width - 56f, 28f);
                    DrawConditionRow(selectorRect, cond);

                    curY += 32f;
                }
            }

            Rect addConditionRect = new Rect(rect.x + 10f, curY, 150f, 24f);
            if (Widgets.ButtonText(addConditionRect, "+ Add Condition"))
            {
                // Each option creates its own one-condition group. Groups must all be met, so
                // these act as separate required terms.
                List<FloatMenuOption> options = new List<FloatMenuOption>
                {
                    new FloatMenuOption("Req Item", () => CreateAndAddSingleConditionGroup(rule, ConditionType.Item)),
                    new FloatMenuOption("Item Shortage (Max)", () => CreateAndAddSingleConditionGroup(rule, ConditionType.MaxItem)),
                    new FloatMenuOption("Req Hediff", () => CreateAndAddSingleConditionGroup(rule, ConditionType.RequiredHediff)),
                    new FloatMenuOption("Forbid Hediff", () => CreateAndAddSingleConditionGroup(rule, ConditionType.ForbiddenHediff)),
                    new FloatMenuOption("Req Gender", () => CreateAndAddSingleConditionGroup(rule, ConditionType.Gender)),
                    new FloatMenuOption("No Specific Surgery", () => CreateAndAddSingleConditionGroup(rule, ConditionType.NoSpecificSurgery))
                };
                Find.WindowStack.Add(new FloatMenu(options));
            }

            Rect addOrGroupRect = new Rect(addConditionRect.xMax + 15f, curY, 160f, 24f);
            if (Widgets.ButtonText(addOrGroupRect, "+ Add OR Group"))
            {
                // The OR group starts empty and is filled with its own + button.
                rule.conditionGroups.Add(new SurgeryConditionGroup() { isOrGroup = true });
            }

            curY += 35f;
            // The height is measured from rect.y, so the caller can add it to its own cursor
            // regardless of the padding.
            return curY - rect.y;
        }

        /// <summary>
        /// Wraps one new condition of the given type in a non-OR group and appends it at the end of
        /// the rule's groups.
        /// </summary>
        private void CreateAndAddSingleConditionGroup(SurgeryRule rule, ConditionType type)
        {
            SurgeryConditionGroup newGroup = new SurgeryConditionGroup() { isOrGroup = false };
            newGroup.conditions.Add(new SurgeryCondition() { type = type });
            rule.conditionGroups.Add(newGroup);
        }

        /// <summary>
        /// Offers the same six condition types as "+ Add Condition", but appends the new condition
        /// inside the given OR group.
        /// </summary>
        private void OpenConditionTypeSelector(SurgeryConditionGroup group)
        {
            List<FloatMenuOption> options = new List<FloatMenuOption>
            {
                new FloatMenuOption("Req Item", () => group.conditions.Add(new SurgeryCondition() { type = ConditionType.Item })),
                new FloatMenuOption("Item Shortage (Max)", () => group.conditions.Add(new SurgeryCondition() { type = ConditionType.MaxItem })),
                new FloatMenuOption("Req Hediff", () => group.conditions.Add(new SurgeryCondition() { type = ConditionType.RequiredHediff })),
                new FloatMenuOption("Forbid Hediff", () => group.conditions.Add(new SurgeryCondition() { type = ConditionType.ForbiddenHediff })),
                new FloatMenuOption("Req Gender", () => group.conditions.Add(new SurgeryCondition() { type = ConditionType.Gender })),
                new FloatMenuOption("No Specific Surgery", () => group.conditions.Add(new SurgeryCondition() { type = ConditionType.NoSpecificSurgery }))
            };
            Find.WindowStack.Add(new FloatMenu(options));
        }

        /// <summary>
        /// Draws the editor for one condition according to its type. Every other type draws
        /// nothing.
        /// </summary>
        private void DrawConditionRow(Rect rect, SurgeryCondition cond)
        {
            float curX = rect.x;
            float curY = rect.y + 2f;

            if (cond.type == ConditionType.Item || cond.type == ConditionType.MaxItem)
            {
                // MaxItem is shown as "Item < :", which pairs it with the item count entered
                // beside it.
                string modeLabel = cond.type == ConditionType.Item ? "Req Item:" : "Item < :";
                Widgets.Label(new Rect(curX, curY, 100f, 24f), modeLabel);
                curX += 100f;

                Rect itemRect = new Rect(curX, curY, 160f, 24f);
                string itemLabel = cond.itemDef != null ? cond.itemDef.label.CapitalizeFirst() : "Select Item";
                if (Widgets.ButtonText(itemRect, itemLabel))
                {
                    // Offers every item-category ThingDef that has a label.
                    var items = DefDatabase<ThingDef>.AllDefs.Where(t => t.category == ThingCategory.Item && !t.label.NullOrEmpty());
                    Find.WindowStack.Add(new Dialog_DefSearchSelection<ThingDef>(items, selected => cond.itemDef = selected));
                }
                curX += 170f;

                Widgets.Label(new Rect(curX, curY, 50f, 24f), "Count:");
                string buffer = cond.itemCount.ToString();
                // The numeric field keeps itemCount between 1 and 9999.
                Widgets.TextFieldNumeric(new Rect(curX + 50f, curY, 50f, 24f), ref cond.itemCount, ref buffer, 1, 9999);
            }
            else if (cond.type == ConditionType.Gender)
            {
                Widgets.Label(new Rect(curX, curY, 100f, 24f), "Gender:");
                curX += 100f;

                Rect genderRect = new Rect(curX, curY, 120f, 24f);
                string genderLabel = cond.pawnGender == Gender.Male ? "Male" : (cond.pawnGender == Gender.Female ? "Female" : "None");
                if (Widgets.ButtonText(genderRect, genderLabel))
                {
                    List<FloatMenuOption> options = new List<FloatMenuOption>
                    {
                        new FloatMenuOption("Male", () => cond.pawnGender = Gender.Male),
                        new FloatMenuOption("Female", () => cond.pawnGender = Gender.Female),
                        new FloatMenuOption("None", () => cond.pawnGender = Gender.None)
                    };
                    Find.WindowStack.Add(new FloatMenu(options));
                }
            }
            else if (cond.type == ConditionType.RequiredHediff || cond.type == ConditionType.ForbiddenHediff)
            {
                string hdModeLabel = cond.type == ConditionType.RequiredHediff ? "Req Hediff:" : "Forbid Hediff:";
                Widgets.Label(new Rect(curX, curY, 95f, 24f), hdModeLabel);
                curX += 95f;

                Rect hdRect = new Rect(curX, curY, 170f, 24f);
                string hdLabel = cond.hediffDef != null ? cond.hediffDef.label.CapitalizeFirst() : "Select Hediff";
                if (Widgets.ButtonText(hdRect, hdLabel))
                {
                    var hediffs = DefDatabase<HediffDef>.AllDefs.Where(d => !d.label.NullOrEmpty());
                    Find.WindowStack.Add(new Dialog_DefSearchSelection<HediffDef>(hediffs, selected => cond.hediffDef = selected));
                }
                curX += 180f;

                Widgets.Label(new Rect(curX, curY, 35f, 24f), "Part:");
                curX += 35f;

                Rect partRect = new Rect(curX, curY, 120f, 24f);
                string partLabel = cond.hediffPart != null ? cond.hediffPart.label.CapitalizeFirst() : "Any";
                if (Widgets.ButtonText(partRect, partLabel))
                {
                    // Lists each distinct labelled part def of the human body once, sorted by
                    // label, whatever the preview colonist's body.
                    var parts = ThingDefOf.Human.race.body.AllParts
                        .Select(p => p.def)
                        .Distinct()
                        .Where(d => !d.label.NullOrEmpty())
                        .OrderBy(d => d.label);

                    var options = new List<FloatMenuOption>
                    {
                        new FloatMenuOption("Any", () => { cond.hediffPart = null; cond.hediffSide = PartSide.Any; })
                    };
                    options.AddRange(parts.Select(d => new FloatMenuOption(d.label.CapitalizeFirst(), () => 
                    {
                        cond.hediffPart = d;
                        // A part that appears at most once has no side, so the side is reset to
                        // Any. Paired parts keep the side already chosen.
                        if (ThingDefOf.Human.race.body.AllParts.Count(p => p.def == d) <= 1)
                        {
                            cond.hediffSide = PartSide.Any;
                        }
                    })));
                    Find.WindowStack.Add(new FloatMenu(options));
                }
                curX += 125f;

                // The side can be set on its own, even when the part is Any.
                Rect sideRect = new Rect(curX, curY, 60f, 24f);
                string sideLabel = cond.hediffSide == PartSide.Left ? "Left" : (cond.hediffSide == PartSide.Right ? "Right" : "Any");
                if (Widgets.ButtonText(sideRect, sideLabel))
                {
                    List<FloatMenuOption> options = new List<FloatMenuOption>
                    {
                        new FloatMenuOption("Any", () => cond.hediffSide = PartSide.Any),
                        new FloatMenuOption("Left", () => cond.hediffSide = PartSide.Left),
                        new FloatMenuOption("Right", () => cond.hediffSide = PartSide.Right)
                    };
                    Find.WindowStack.Add(new FloatMenu(options));
                }
            }
            else if (cond.type == ConditionType.NoSpecificSurgery)
            {
                Widgets.Label(new Rect(curX, curY, 110f, 24f), "Excl. Surgery:");
                curX += 110f;

                Rect recipeRect = new Rect(curX, curY, 220f, 24f);
                string recipeLabel = cond.excludedRecipe != null ? cond.excludedRecipe.label.CapitalizeFirst() : "Select Surgery";
                if (Widgets.ButtonText(recipeRect, recipeLabel))
                {
                    var recipes = DefDatabase<RecipeDef>.AllDefs.Where(r => r.IsSurgery && !r.label.NullOrEmpty());
                    Find.WindowStack.Add(new Dialog_DefSearchSelection<RecipeDef>(recipes, selected => cond.excludedRecipe = selected));
                }
            }
        }

        /// <summary>
        /// Expects a non-null recipe. It fills in the part and side right after a surgery is
        /// picked, with the same side rules as the manual part picker.
        /// </summary>
        private void AutoSetTargetPart(SurgeryRule rule, RecipeDef recipe, Pawn previewPawn)
        {
            if (!recipe.targetsBodyPart)
            {
                rule.targetPartDef = null;
                rule.side = PartSide.Any;
                rule.applyToOppositeSide = false;
            }
            else
            {
                var validParts = GetValidPartsForRecipe(recipe, previewPawn);
                // The first valid part becomes the default. With no valid part, the target is null
                // and the side falls back to Any.
                BodyPartDef firstPart = validParts.FirstOrDefault();
                rule.targetPartDef = firstPart;
                
                if (firstPart != null && ThingDefOf.Human.race.body.AllParts.Count(p => p.def == firstPart) > 1)
                {
                    if (rule.side == PartSide.Any) rule.side = PartSide.Left;
                }
                else
                {
                    rule.side = PartSide.Any;
                    rule.applyToOppositeSide = false;
                }
            }
        }

        /// <summary>
        /// Uses the recipe's fixed part list first, then the parts its worker allows on the preview
        /// colonist, then every human body part def. It returns a lazy sequence that is only
        /// evaluated when read, with unlabeled defs removed.
        /// </summary>
        private IEnumerable<BodyPartDef> GetValidPartsForRecipe(RecipeDef recipe, Pawn previewPawn)
        {
            IEnumerable<BodyPartDef> parts;
            if (recipe.appliedOnFixedBodyParts != null && recipe.appliedOnFixedBodyParts.Count > 0)
            {
                parts = recipe.appliedOnFixedBodyParts;
            }
            else if (previewPawn != null)
            {
                // The worker returns part records, so records that share a def, such as left and
                // right, collapse to one entry.
                parts = recipe.Worker.GetPartsToApplyOn(previewPawn, recipe).Select(p => p.def).Distinct();
            }
            else
            {
                parts = ThingDefOf.Human.race.body.AllParts.Select(p => p.def).Distinct();
            }

            return parts.Where(d => !d.label.NullOrEmpty());
        }

        /// <summary>
        /// Turns each fixed ingredient of the recipe into a required-item condition. Ingredients
        /// defined by a filter instead of a fixed def are skipped.
        /// </summary>
        private void AutoAddRecipeIngredients(SurgeryRule rule, RecipeDef recipe)
        {
            if (recipe == null) return;

            foreach (IngredientCount ic in recipe.ingredients)
            {
                if (ic.IsFixedIngredient)
                {
                    ThingDef def = ic.FixedIngredient;
                    // The cast drops any fraction, so a base count of 2.9 becomes 2.
                    int count = (int)ic.GetBaseCount();

                    // Skips a def that already has a non-OR Item condition, so choosing the same
                    // surgery again adds no duplicates. Conditions inside OR groups do not count
                    // here.
                    if (!rule.conditionGroups.Any(g => !g.isOrGroup && g.conditions.Any(c => c.type == ConditionType.Item && c.itemDef == def)))
                    {
                        SurgeryConditionGroup newGroup = new SurgeryConditionGroup() { isOrGroup = false };
                        newGroup.conditions.Add(new SurgeryCondition
                        {
                            type = ConditionType.Item,
                            itemDef = def,
                            itemCount = count
                        });
                        rule.conditionGroups.Add(newGroup);
                    }
                }
            }
        }
    }
}
