/*
 * Builds two starter policies and appends them to the manager's list. The first installs a
 * prosthetic arm, prosthetic leg, natural lung or natural kidney when the matching left-side part
 * is missing and stock allows. The second harvests lungs, kidneys and a heart from pawns at or
 * above half health when herbal medicine is stocked. Every def is looked up by name with silent
 * failure, so a missing def leaves a null whose effect is described at each rule. Left-side rules
 * set applyToOppositeSide, so each also runs as a mirrored right-side rule at check time.
 */
using System.Linq;
using RimWorld;
using Verse;

namespace AutoSurgeryPolicy
{
    public static class DefaultPolicyDefiner
    {
        /// <summary>
        /// Called by AutoSurgeryManager.FinalizeInit when the policy list is empty. It only
        /// appends, so calling it on a non-empty list would add a second copy of both policies.
        /// </summary>
        public static void InitializeDefaultPolicies(AutoSurgeryManager manager)
        {
            if (manager == null) return;

            // Load required definitions
            HediffDef missingPartHediff = DefDatabase<HediffDef>.GetNamedSilentFail("MissingBodyPart");
            // If a medicine def is not found, the Item conditions built from it have a null
            // itemDef and pass without counting anything.
            ThingDef medIndustr = DefDatabase<ThingDef>.GetNamedSilentFail("MedicineIndustrial");
            ThingDef medHerbal = DefDatabase<ThingDef>.GetNamedSilentFail("MedicineHerbal");
            
            // Prosthetic limbs and natural organs
            ThingDef simpleProstheticArm = DefDatabase<ThingDef>.GetNamedSilentFail("SimpleProstheticArm") ?? DefDatabase<ThingDef>.GetNamedSilentFail("BionicArm");
            // Each prosthetic lookup falls back to the bionic version when the simple one is not
            // defined.
            ThingDef simpleProstheticLeg = DefDatabase<ThingDef>.GetNamedSilentFail("SimpleProstheticLeg") ?? DefDatabase<ThingDef>.GetNamedSilentFail("BionicLeg");
            ThingDef naturalLung = DefDatabase<ThingDef>.GetNamedSilentFail("Lung");
            ThingDef naturalKidney = DefDatabase<ThingDef>.GetNamedSilentFail("Kidney");

            // Body Parts
            BodyPartDef shoulderDef = DefDatabase<BodyPartDef>.GetNamedSilentFail("Shoulder");
            // A body part def that fails to load drops its missing-part condition below. If it is
            // a rule's targetPartDef, that rule then accepts any part the recipe offers.
            BodyPartDef armDef = DefDatabase<BodyPartDef>.GetNamedSilentFail("Arm");
            BodyPartDef handDef = DefDatabase<BodyPartDef>.GetNamedSilentFail("Hand");
            BodyPartDef legDef = DefDatabase<BodyPartDef>.GetNamedSilentFail("Leg");
            BodyPartDef footDef = DefDatabase<BodyPartDef>.GetNamedSilentFail("Foot");
            BodyPartDef lungDef = DefDatabase<BodyPartDef>.GetNamedSilentFail("Lung");
            BodyPartDef kidneyDef = DefDatabase<BodyPartDef>.GetNamedSilentFail("Kidney");
            BodyPartDef heartDef = DefDatabase<BodyPartDef>.GetNamedSilentFail("Heart");

            // 1. Policy 1: Default surgery policy
            SurgeryPolicy policyOne = new SurgeryPolicy(1, "Default");

            // 1.1 Install Prosthetic Arm (Left Mirror to Right)
            // Find recipe
            RecipeDef installArmRecipe = DefDatabase<RecipeDef>.AllDefs.FirstOrDefault(r => 
                r.defName.Contains("Install") && r.defName.Contains("ProstheticArm")) 
                ?? DefDatabase<RecipeDef>.GetNamedSilentFail("InstallBionicArm");

            // installArmRecipe is the first recipe in database order whose defName contains both
            // Install and ProstheticArm, matched case-sensitively, else InstallBionicArm; if both
            // are absent the recipe is null and ProcessPawn skips the rule. targetPartDef limits
            // bills to the shoulder, and side Left limits them to a shoulder whose custom label
            // contains left, with the mirror handling the right.
            SurgeryRule ruleInstallArm = new SurgeryRule
            {
                label = "Install Prosthetic Arm (Mirror)",
                recipe = installArmRecipe,
                targetPartDef = shoulderDef,
                side = PartSide.Left,
                frequency = UpdateFrequency.Daily,
                applyToOppositeSide = true
            };
            
            // Condition: Left Arm missing (Any of shoulder, arm, hand missing on left side)
            SurgeryConditionGroup group1 = new SurgeryConditionGroup { isOrGroup = true };
            // Any one missing left shoulder, arm or hand satisfies this OR group. If
            // MissingBodyPart is not found, each of these conditions has a null hediffDef and
            // fails, so the group blocks the rule.
            if (shoulderDef != null) group1.conditions.Add(new SurgeryCondition 
            { 
                type = ConditionType.RequiredHediff, 
                hediffDef = missingPartHediff, 
                hediffPart = shoulderDef, 
                hediffSide = PartSide.Left 
            });
            if (armDef != null) group1.conditions.Add(new SurgeryCondition 
            { 
                type = ConditionType.RequiredHediff, 
                hediffDef = missingPartHediff, 
                hediffPart = armDef, 
                hediffSide = PartSide.Left 
            });
            if (handDef != null) group1.conditions.Add(new SurgeryCondition 
            { 
                type = ConditionType.RequiredHediff, 
                hediffDef = missingPartHediff, 
                hediffPart = handDef, 
                hediffSide = PartSide.Left 
            });
            // A group with no conditions is not added, leaving the rule gated only by stock and
            // health.
            if (group1.conditions.Count > 0) ruleInstallArm.conditionGroups.Add(group1);

            // Condition: 10 Industrial Medicine
            SurgeryConditionGroup group2 = new SurgeryConditionGroup { isOrGroup = false };
            // Requires 10 industrial medicine not already claimed as a fixed ingredient by a
            // pending medical bill on this map.
            group2.conditions.Add(new SurgeryCondition 
            { 
                type = ConditionType.Item, 
                itemDef = medIndustr, 
                itemCount = 10 
            });
            ruleInstallArm.conditionGroups.Add(group2);

            // Condition: at least 1 SimpleProstheticArm available in stockpiles
            SurgeryConditionGroup group3 = new SurgeryConditionGroup { isOrGroup = false };
            // Only one arm must be free of claims. Reserved counts are read from live bill stacks,
            // so a bill this rule adds for one pawn lowers the free count seen by the next pawn in
            // the same pass.
            group3.conditions.Add(new SurgeryCondition 
            { 
                type = ConditionType.Item, 
                itemDef = simpleProstheticArm, 
                itemCount = 1 
            });
            ruleInstallArm.conditionGroups.Add(group3);

            policyOne.rules.Add(ruleInstallArm);

            // 1.2 Install Prosthetic Leg (Left Mirror to Right)
            RecipeDef installLegRecipe = DefDatabase<RecipeDef>.AllDefs.FirstOrDefault(r => 
                r.defName.Contains("Install") && r.defName.Contains("ProstheticLeg"))
                ?? DefDatabase<RecipeDef>.GetNamedSilentFail("InstallBionicLeg");

            // Same pattern as the arm rule, with legDef as the target and a ProstheticLeg recipe
            // that falls back to InstallBionicLeg.
            SurgeryRule ruleInstallLeg = new SurgeryRule
            {
                label = "Install Prosthetic Leg (Mirror)",
                recipe = installLegRecipe,
                targetPartDef = legDef,
                side = PartSide.Left,
                frequency = UpdateFrequency.Daily,
                applyToOppositeSide = true
            };

            // Condition: Left Leg missing (leg or foot)
            SurgeryConditionGroup group4 = new SurgeryConditionGroup { isOrGroup = true };
            // Either a missing left leg or a missing left foot is enough.
            if (legDef != null) group4.conditions.Add(new SurgeryCondition 
            { 
                type = ConditionType.RequiredHediff, 
                hediffDef = missingPartHediff, 
                hediffPart = legDef, 
                hediffSide = PartSide.Left 
            });
            if (footDef != null) group4.conditions.Add(new SurgeryCondition 
            { 
                type = ConditionType.RequiredHediff, 
                hediffDef = missingPartHediff, 
                hediffPart = footDef, 
                hediffSide = PartSide.Left 
            });
            if (group4.conditions.Count > 0) ruleInstallLeg.conditionGroups.Add(group4);

            // Condition: 10 Industrial Medicine
            SurgeryConditionGroup group5 = new SurgeryConditionGroup { isOrGroup = false };
            group5.conditions.Add(new SurgeryCondition 
            { 
                type = ConditionType.Item, 
                itemDef = medIndustr, 
                itemCount = 10 
            });
            ruleInstallLeg.conditionGroups.Add(group5);

            // Condition: at least 1 SimpleProstheticLeg available
            SurgeryConditionGroup group6 = new SurgeryConditionGroup { isOrGroup = false };
            group6.conditions.Add(new SurgeryCondition 
            { 
                type = ConditionType.Item, 
                itemDef = simpleProstheticLeg, 
                itemCount = 1 
            });
            ruleInstallLeg.conditionGroups.Add(group6);

            policyOne.rules.Add(ruleInstallLeg);

            // 1.3 Install Natural Lung (Left Mirror to Right)
            RecipeDef installLungRecipe = DefDatabase<RecipeDef>.AllDefs.FirstOrDefault(r => 
                r.defName.Contains("Install") && r.defName.Contains("NaturalLung"));

            // The lung recipe has no fallback name. If no defName contains both Install and
            // NaturalLung, the rule is kept with a null recipe and never runs.
            SurgeryRule ruleInstallLung = new SurgeryRule
            {
                label = "Install Natural Lung (Mirror)",
                recipe = installLungRecipe,
                targetPartDef = lungDef,
                side = PartSide.Left,
                frequency = UpdateFrequency.Daily,
                applyToOppositeSide = true
            };

            // Condition: Left Lung missing
            SurgeryConditionGroup group7 = new SurgeryConditionGroup { isOrGroup = true };
            // Requires a missing left lung. The mirrored rule requires a missing right lung and
            // targets the lung whose label contains right.
            if (lungDef != null) group7.conditions.Add(new SurgeryCondition 
            { 
                type = ConditionType.RequiredHediff, 
                hediffDef = missingPartHediff, 
                hediffPart = lungDef, 
                hediffSide = PartSide.Left 
            });
            if (group7.conditions.Count > 0) ruleInstallLung.conditionGroups.Add(group7);

            // Condition: 10 Industrial Medicine
            SurgeryConditionGroup group8 = new SurgeryConditionGroup { isOrGroup = false };
            group8.conditions.Add(new SurgeryCondition 
            { 
                type = ConditionType.Item, 
                itemDef = medIndustr, 
                itemCount = 10 
            });
            ruleInstallLung.conditionGroups.Add(group8);

            // Condition: at least 1 NaturalLung available
            SurgeryConditionGroup group9 = new SurgeryConditionGroup { isOrGroup = false };
            // The lung item is counted either by scanning non-forbidden things or through the
            // resource counter, depending on its stack limit.
            group9.conditions.Add(new SurgeryCondition 
            { 
                type = ConditionType.Item, 
                itemDef = naturalLung, 
                itemCount = 1 
            });
            ruleInstallLung.conditionGroups.Add(group9);

            policyOne.rules.Add(ruleInstallLung);

            // 1.4 Install Natural Kidney (Left Mirror to Right)
            RecipeDef installKidneyRecipe = DefDatabase<RecipeDef>.AllDefs.FirstOrDefault(r => 
                r.defName.Contains("Install") && r.defName.Contains("NaturalKidney"));

            // Built like the lung rule, with the kidney as target part, missing-part condition and
            // stocked item. It also has no fallback recipe name.
            SurgeryRule ruleInstallKidney = new SurgeryRule
            {
                label = "Install Natural Kidney (Mirror)",
                recipe = installKidneyRecipe,
                targetPartDef = kidneyDef,
                side = PartSide.Left,
                frequency = UpdateFrequency.Daily,
                applyToOppositeSide = true
            };

            // Condition: Left Kidney missing
            SurgeryConditionGroup group10 = new SurgeryConditionGroup { isOrGroup = true };
            if (kidneyDef != null) group10.conditions.Add(new SurgeryCondition 
            { 
                type = ConditionType.RequiredHediff, 
                hediffDef = missingPartHediff, 
                hediffPart = kidneyDef, 
                hediffSide = PartSide.Left 
            });
            // Without kidneyDef, this rule has neither a missing-part gate nor a part filter, so
            // it would install on any part the recipe offers once stock allows.
            if (group10.conditions.Count > 0) ruleInstallKidney.conditionGroups.Add(group10);

            // Condition: 10 Industrial Medicine
            SurgeryConditionGroup group11 = new SurgeryConditionGroup { isOrGroup = false };
            group11.conditions.Add(new SurgeryCondition 
            { 
                type = ConditionType.Item, 
                itemDef = medIndustr, 
                itemCount = 10 
            });
            ruleInstallKidney.conditionGroups.Add(group11);

            // Condition: at least 1 NaturalKidney available
            SurgeryConditionGroup group12 = new SurgeryConditionGroup { isOrGroup = false };
            group12.conditions.Add(new SurgeryCondition 
            { 
                type = ConditionType.Item, 
                itemDef = naturalKidney, 
                itemCount = 1 
            });
            ruleInstallKidney.conditionGroups.Add(group12);

            policyOne.rules.Add(ruleInstallKidney);

            // The install policy is added before the harvest policy, so the two sit first and
            // second in the list.
            manager.policies.Add(policyOne);

            // 2. Policy 2: Organ removal surgery
            SurgeryPolicy policyTwo = new SurgeryPolicy(2, "Organ removal");

            // Recipes to harvest organs
            RecipeDef removeSurgicalRecipe = DefDatabase<RecipeDef>.AllDefs.FirstOrDefault(r => 
                r.defName.IndexOf("Remove", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                r.defName.IndexOf("part", System.StringComparison.OrdinalIgnoreCase) >= 0);

            // 2.1 Harvest Lung (Left Mirror to Right)
            SurgeryRule ruleRemoveLung = new SurgeryRule
            {
                label = "Harvest Lung",
                recipe = removeSurgicalRecipe,
                targetPartDef = lungDef,
                side = PartSide.Left,
                frequency = UpdateFrequency.Daily,
                minHealth = 0.5f,
                applyToOppositeSide = true
            };

            // Condition: 10 Herbal Medicine
            SurgeryConditionGroup gRemoveLung = new SurgeryConditionGroup { isOrGroup = false };
            // All three harvest rules share one recipe: the first in database order whose defName
            // contains both Remove and part, ignoring case. They have no missing-part or hediff
            // condition, so they are gated only by this medicine stock, the health floor and the
            // parts the recipe worker lists.
            gRemoveLung.conditions.Add(new SurgeryCondition 
            { 
                type = ConditionType.Item, 
                itemDef = medHerbal, 
                itemCount = 10 
            });
            ruleRemoveLung.conditionGroups.Add(gRemoveLung);

            // A minHealth of 0.5 skips a pawn whose summary health is below one half, such as
            // 0.45. Because the left and mirrored right rules are separate, one pass can queue
            // both organs together.
            policyTwo.rules.Add(ruleRemoveLung);

            // 2.2 Harvest Kidney (Left Mirror to Right)
            SurgeryRule ruleRemoveKidney = new SurgeryRule
            {
                label = "Harvest Kidney",
                recipe = removeSurgicalRecipe,
                targetPartDef = kidneyDef,
                side = PartSide.Left,
                frequency = UpdateFrequency.Daily,
                minHealth = 0.5f,
                applyToOppositeSide = true
            };

            // Condition: 10 Herbal Medicine
            SurgeryConditionGroup gRemoveKidney = new SurgeryConditionGroup { isOrGroup = false };
            gRemoveKidney.conditions.Add(new SurgeryCondition 
            { 
                type = ConditionType.Item, 
                itemDef = medHerbal, 
                itemCount = 10 
            });
            ruleRemoveKidney.conditionGroups.Add(gRemoveKidney);

            policyTwo.rules.Add(ruleRemoveKidney);

            // 2.3 Harvest Heart (Single part)
            SurgeryRule ruleRemoveHeart = new SurgeryRule
            {
                label = "Harvest Heart",
                recipe = removeSurgicalRecipe,
                targetPartDef = heartDef,
                side = PartSide.Any,
                frequency = UpdateFrequency.Daily,
                minHealth = 0.5f,
                applyToOppositeSide = false
            };

            // Condition: 10 Herbal Medicine
            SurgeryConditionGroup gRemoveHeart = new SurgeryConditionGroup { isOrGroup = false };
            // The heart rule uses side Any and no mirror, so no label filter applies and every
            // heart part the recipe offers gets a bill.
            gRemoveHeart.conditions.Add(new SurgeryCondition 
            { 
                type = ConditionType.Item, 
                itemDef = medHerbal, 
                itemCount = 10 
            });
            ruleRemoveHeart.conditionGroups.Add(gRemoveHeart);

            policyTwo.rules.Add(ruleRemoveHeart);

            // Nothing here assigns either policy to a pawn or sets defaultPrisonerPolicy, so
            // neither runs until one is assigned.
            manager.policies.Add(policyTwo);
        }
    }
}
