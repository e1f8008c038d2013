/*
 * Turns a policy's rules into medical bills on one pawn. For each rule with a recipe,
 * ProcessSingleRule checks the cooldown, minimum health and condition groups. It then adds a bill
 * for each matching body part, or a single bill with no part, and records the tick in the
 * manager's lastExecutedTicks only when a bill was added. Rules flagged for the opposite side also
 * run a mirrored copy built on the fly, with Left and Right swapped in the rule and in its
 * conditions. Item conditions count map stock minus ingredients claimed by pending medical bills,
 * or stock plus the products those bills will yield.
 */
using System;
using System.Linq;
using RimWorld;
using Verse;

namespace AutoSurgeryPolicy
{
    public static class AutoSurgeryWorker
    {
        public static void ProcessPawn(Pawn pawn, SurgeryPolicy policy, AutoSurgeryManager manager, int currentTick)
        {
            // A null rules list also returns here, because NullOrEmpty treats null as empty.
            if (policy == null || policy.rules.NullOrEmpty()) return;

            foreach (var rule in policy.rules)
            {
                if (rule.recipe == null) continue;
                ProcessSingleRule(pawn, rule, manager, currentTick);

                // Process mirrored rule if applyToOppositeSide is true
                if (rule.applyToOppositeSide && (rule.side == PartSide.Left || rule.side == PartSide.Right))
                {
                    // The mirror is rebuilt on every pass. Its uniqueID carries a _mirror suffix,
                    // so it keeps a cooldown entry separate from the original rule.
                    var mirroredRule = CreateMirroredRule(rule);
                    ProcessSingleRule(pawn, mirroredRule, manager, currentTick);
                }
            }
        }

        private static void ProcessSingleRule(Pawn pawn, SurgeryRule rule, AutoSurgeryManager manager, int currentTick)
        {
            // 1. Cooldown and Frequency Check
            string cacheKey = pawn.ThingID + "_" + rule.uniqueID;
            // No entry means the rule has never added a bill for this pawn, so no cooldown
            // applies. Example: Daily needs 60000 ticks; last at 100000 and now 150000 gives
            // 50000, which is less, so the rule waits.
            if (manager.lastExecutedTicks.TryGetValue(cacheKey, out int lastTick))
            {
                int ticksNeeded = GetTicksForFrequency(rule.frequency);
                if (currentTick - lastTick < ticksNeeded) return; // Too soon
            }

            // 2. Health Threshold Check
            if (pawn.health.summaryHealth.SummaryHealthPercent < rule.minHealth) return;

            // 3. Conditions check
            if (!CheckAllConditionsMet(pawn, rule)) return;

            // 4. Find and apply surgeries
            bool billAdded = false;

            // For part-targeting recipes, the recipe worker supplies the candidate parts and the
            // filters below only narrow that list. Each part that survives gets its own bill, so
            // one pass can add several.
            if (rule.recipe.targetsBodyPart)
            {
                // Surgeries targeting body part
                var validParts = rule.recipe.Worker.GetPartsToApplyOn(pawn, rule.recipe);
                foreach (var part in validParts)
                {
                    // Check specific part
                    if (rule.targetPartDef != null && part.def != rule.targetPartDef) continue;

                    // Check side - only validate if user specified a side filter (not Any)
                    if (rule.side == PartSide.Left && !(part.untranslatedCustomLabel ?? "").ToLower().Contains("left")) continue;
                    // Both side filters match the part's untranslated custom label by a
                    // case-insensitive substring. A part with no such label is treated as an empty
                    // string and fails both Left and Right.
                    if (rule.side == PartSide.Right && !(part.untranslatedCustomLabel ?? "").ToLower().Contains("right")) continue;

                    // Check duplication
                    if (HasDuplicateBill(pawn, rule.recipe, part)) continue;

                    // Check if already has a pending operation on this part
                    if (pawn.BillStack.Bills.OfType<Bill_Medical>().Any(b => b.Part == part)) continue;

                    // Reaching this point means no medical bill of any recipe is pending on this
                    // part, which also covers the recipe-and-part duplicate test above.
                    Bill_Medical bill = new Bill_Medical(rule.recipe, null);
                    bill.Part = part;
                    pawn.BillStack.AddBill(bill);
                    billAdded = true;

                    // Notify user
                    Messages.Message($"[AutoSurgeryPolicy] Added {rule.recipe.label.CapitalizeFirst()} ({part.Label}) to {pawn.Name.ToStringShort}", pawn, MessageTypeDefOf.NeutralEvent, false);
                }
            }
            else
            {
                // Surgeries without part
                if (!pawn.BillStack.Bills.OfType<Bill_Medical>().Any(b => b.recipe == rule.recipe))
                {
                    Bill_Medical bill = new Bill_Medical(rule.recipe, null);
                    pawn.BillStack.AddBill(bill);
                    billAdded = true;
                    Messages.Message($"[AutoSurgeryPolicy] Added {rule.recipe.label.CapitalizeFirst()} to {pawn.Name.ToStringShort}", pawn, MessageTypeDefOf.NeutralEvent, false);
                }
            }

            // Update cache if a bill was added to prevent repeated bill checks
            if (billAdded)
            {
                // Because the tick is recorded only on success, a rule that found nothing to do is
                // retried at the next check instead of waiting out its frequency.
                manager.lastExecutedTicks[cacheKey] = currentTick;
            }
        }

        /// <summary>
        /// Only called when the original side is Left or Right, so the side swap never meets Any.
        /// Recipe, part def, frequency and minimum health carry over, but applyToOppositeSide is
        /// not copied. The copy goes straight to ProcessSingleRule, so it is never mirrored again.
        /// </summary>
        private static SurgeryRule CreateMirroredRule(SurgeryRule original)
        {
            SurgeryRule mirrored = new SurgeryRule();
            mirrored.uniqueID = original.uniqueID + "_mirror";
            mirrored.label = original.label + " (Mirror)";
            mirrored.recipe = original.recipe;
            mirrored.targetPartDef = original.targetPartDef;
            mirrored.frequency = original.frequency;
            mirrored.minHealth = original.minHealth;
            
            // Inverse target side
            mirrored.side = original.side == PartSide.Left ? PartSide.Right : PartSide.Left;

            // Deep copy and invert expected state conditions
            foreach (var grp in original.conditionGroups)
            {
                SurgeryConditionGroup newGrp = new SurgeryConditionGroup { isOrGroup = grp.isOrGroup };
                foreach (var cond in grp.conditions)
                {
                    // Each condition is cloned before its side is swapped, so the original rule's
                    // conditions stay as they were; Any stays Any.
                    SurgeryCondition c = cond.Clone();
                    if (c.hediffSide == PartSide.Left) c.hediffSide = PartSide.Right;
                    else if (c.hediffSide == PartSide.Right) c.hediffSide = PartSide.Left;
                    newGrp.conditions.Add(c);
                }
                mirrored.conditionGroups.Add(newGrp);
            }

            return mirrored;
        }

        /// <summary>
        /// Groups combine with AND, so every non-empty group must pass. Inside a group, isOrGroup
        /// selects any-of or all-of. An empty group is ignored rather than failing the rule.
        /// </summary>
        private static bool CheckAllConditionsMet(Pawn pawn, SurgeryRule rule)
        {
            if (rule.conditionGroups.NullOrEmpty()) return true;

            foreach (var group in rule.conditionGroups)
            {
                if (group.conditions.Count == 0) continue;

                if (group.isOrGroup)
                {
                    // Any must be true
                    if (!group.conditions.Any(cond => CheckSingleConditionMet(pawn, cond)))
                        return false;
                }
                else
                {
                    // All must be true
                    if (!group.conditions.All(cond => CheckSingleConditionMet(pawn, cond)))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Unknown condition types, and Item, MaxItem or NoSpecificSurgery conditions with their
        /// def unset or a pawn off-map, fall through to true and do not block the rule.
        /// </summary>
        public static bool CheckSingleConditionMet(Pawn pawn, SurgeryCondition cond)
        {
            if (cond.type == ConditionType.Gender)
            {
                return pawn.gender == cond.pawnGender;
            }
            else if (cond.type == ConditionType.RequiredHediff || cond.type == ConditionType.ForbiddenHediff)
            {
                // Without a def, a RequiredHediff condition always fails.
                if (cond.hediffDef == null) return cond.type == ConditionType.ForbiddenHediff; // True if none def selected but forbidding hediff

                // A hediff matches only if its def matches and, when set, its part def and side. A
                // whole-body hediff with a null Part fails any part filter and any Left or Right
                // side.
                bool hediffFound = pawn.health.hediffSet.hediffs.Any(h =>
                {
                    if (h.def != cond.hediffDef) return false;
                    // If hediff part matches
                    if (cond.hediffPart != null && (h.Part == null || h.Part.def != cond.hediffPart)) return false;
                    // Check side
                    if (cond.hediffSide != PartSide.Any && !MatchesSide(h.Part, cond.hediffSide)) return false;
                    return true;
                });

                return cond.type == ConditionType.RequiredHediff ? hediffFound : !hediffFound;
            }
            else if (cond.type == ConditionType.Item)
            {
                if (cond.itemDef != null && pawn.Map != null)
                {
                    // Count items in map
                    int totalCount = 0;
                    if (cond.itemDef.stackLimit == 1)
                    {
                        // For items that cannot be stacked (e.g. Prosthetic Arm, Kidney, Lung),
                        // we map-scan ThingsOfDef directly but excluding forbidden items.
                        totalCount = pawn.Map.listerThings.ThingsOfDef(cond.itemDef).Count(t => !t.IsForbidden(pawn));
                    }
                    else
                    {
                        // For stackable items, resourceCounter is accurate and fast (ignores forbidden status)
                        totalCount = pawn.Map.resourceCounter.GetCount(cond.itemDef);
                    }
                    
                    // We check unreserved free items.
                    int reserved = GetReservedItemCount(pawn.Map, cond.itemDef);
                    // Example: 12 units on the map with 3 claimed by pending medical bills leaves
                    // 9, which fails a requirement of 10.
                    return (totalCount - reserved) >= cond.itemCount;
                }
            }
            else if (cond.type == ConditionType.MaxItem)
            {
                if (cond.itemDef != null && pawn.Map != null)
                {
                    // MaxItem caps stock: it passes only while the current count plus what pending
                    // medical bills will produce stays strictly below itemCount. Example: 2 on the
                    // map and 1 pending, with itemCount 3, gives 3, which is not below 3, so the
                    // condition fails.
                    int totalCount = 0;
                    if (cond.itemDef.stackLimit == 1)
                    {
                        totalCount = pawn.Map.listerThings.ThingsOfDef(cond.itemDef).Count(t => !t.IsForbidden(pawn));
                    }
                    else
                    {
                        totalCount = pawn.Map.resourceCounter.GetCount(cond.itemDef);
                    }
                    
                    // Count items that will be produced by other bills in the map's inventory
                    int expectedProduced = GetExpectedProducedItemCount(pawn.Map, cond.itemDef);
                    
                    // Condition passes if current inventory + items produced by other bills is less than the limit
                    return (totalCount + expectedProduced) < cond.itemCount;
                }
            }
            else if (cond.type == ConditionType.NoSpecificSurgery)
            {
                // The excluded recipe blocks the rule if the hediff it adds is already on the pawn
                // or a bill for it is queued. With no excluded recipe, the condition passes.
                if (cond.excludedRecipe != null)
                {
                    // If recipe adds a hediff (e.g. harvest organ, install part), check if hediff exists.
                    if (cond.excludedRecipe.addsHediff != null)
                    {
                        if (pawn.health.hediffSet.HasHediff(cond.excludedRecipe.addsHediff)) return false;
                    }
                    // Also check if the recipe is currently scheduled in bill stack (applicable to removing parts or general)
                    if (pawn.BillStack.Bills.OfType<Bill_Medical>().Any(b => b.recipe == cond.excludedRecipe)) return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Walks every medical bill of every spawned pawn on the map and adds the base count, cast
        /// to int, of each ingredient that could consume itemDef. An ingredient that allows itemDef
        /// only through a filter counts unless itemDef is medicine, so medicine is counted only
        /// where a bill names it as a fixed ingredient.
        /// </summary>
        private static int GetReservedItemCount(Map map, ThingDef itemDef)
        {
            int reserved = 0;
            if (map == null || map.mapPawns == null) return 0;

            foreach (var p in map.mapPawns.AllPawnsSpawned)
            {
                if (p.BillStack == null) continue;
                foreach (var bill in p.BillStack.Bills)
                {
                    if (bill is Bill_Medical bMed)
                    {
                        foreach (var ing in bMed.recipe.ingredients)
                        {
                            if (ing.IsFixedIngredient && ing.FixedIngredient == itemDef)
                                reserved += (int)ing.GetBaseCount();
                            else if (ing.filter != null && ing.filter.Allows(itemDef) && !itemDef.IsMedicine)
                                reserved += (int)ing.GetBaseCount(); // Rough estimate for fungible
                        }
                    }
                }
            }
            return reserved;
        }

        /// <summary>
        /// Sums the declared product counts, for itemDef, of every medical bill on every spawned
        /// pawn's bill stack. Bills with no products list add nothing.
        /// </summary>
        private static int GetExpectedProducedItemCount(Map map, ThingDef itemDef)
        {
            int produced = 0;
            if (map == null || map.mapPawns == null) return 0;

            foreach (var p in map.mapPawns.AllPawnsSpawned)
            {
                if (p.BillStack == null) continue;
                foreach (var bill in p.BillStack.Bills)
                {
                    if (bill is Bill_Medical bMed && bMed.recipe.products != null)
                    {
                        foreach (var prod in bMed.recipe.products)
                        {
                            if (prod.thingDef == itemDef)
                            {
                                produced += prod.count;
                            }
                        }
                    }
                }
            }
            return produced;
        }

        /// <summary>
        /// Uses the same label test as the part filter in ProcessSingleRule. A null part never
        /// matches, and Any matches every non-null part.
        /// </summary>
        private static bool MatchesSide(BodyPartRecord part, PartSide side)
        {
            if (part == null) return false;
            if (side == PartSide.Left) return (part.untranslatedCustomLabel ?? "").ToLower().Contains("left");
            if (side == PartSide.Right) return (part.untranslatedCustomLabel ?? "").ToLower().Contains("right");
            return true;
        }

        /// <summary>
        /// Matches by recipe and exact part record, so the same recipe on the other side's part is
        /// not a duplicate.
        /// </summary>
        private static bool HasDuplicateBill(Pawn pawn, RecipeDef recipe, BodyPartRecord part)
        {
            return pawn.BillStack.Bills.OfType<Bill_Medical>().Any(b => b.recipe == recipe && b.Part == part);
        }

        private static int GetTicksForFrequency(UpdateFrequency freq)
        {
            switch (freq)
            {
                case UpdateFrequency.Hourly: return GenDate.TicksPerHour; // 2500
                case UpdateFrequency.SixHours: return GenDate.TicksPerHour * 6; // 15000
                case UpdateFrequency.Daily: return GenDate.TicksPerDay; // 60000
                case UpdateFrequency.Quadrum: return GenDate.TicksPerDay * GenDate.DaysPerQuadrum; // 900000
                // Any other value falls back to one day.
                default: return GenDate.TicksPerDay;
            }
        }
    }
}
