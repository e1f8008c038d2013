// The rules the jobs rest on: the worker's checks and conditions, the import parser, loading older
// saves and the policy editor's guard.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace AutoSurgeryPolicy.Tests
{
    /// <summary>
    /// These tests call the worker through the Process, Rule, Condition and Group helpers and read
    /// the results back with Bills; SetTick moves game time so cooldowns can be tested.
    /// </summary>
    public class WorkerTests : Host
    {
        private static void SetTick(int tick) => Find.TickManager.TicksGame = tick;

        [Fact]
        public void CooldownFollowsTheRulesFrequency()
        {
            Pawn alice = AddPawn("Alice");
            SurgeryRule hourly = Rule("Anesthetize"), daily = Rule("Anesthetize");
            hourly.frequency = UpdateFrequency.Hourly;
            // The two rules keep separate cooldowns, and a rule fires again once the time elapsed
            // is at least its interval (2500 for hourly, 60000 for daily). Hourly: tick 100 adds;
            // tick 2599 is only 2499 later, so nothing; tick 2600 is exactly 2500 later, so it
            // adds; tick 60099 adds; tick 60100 is 1 later, so nothing. Daily: it adds at tick
            // 100, and next at tick 60100, exactly 60000 later.
            int[] ticks = { 100, 2599, 2600, 60099, 60100 };
            bool[] hourlyAdds = { true, false, true, true, false }, dailyAdds = { true, false, false, false, true };
            for (int i = 0; i < ticks.Length; i++)
            {
                SetTick(ticks[i]);
                // Bills are cleared before each call, so a count of one means that call added the
                // bill.
                alice.BillStack.Bills.Clear();
                Process(alice, hourly);
                Assert.Equal(hourlyAdds[i], Bills(alice).Count == 1);
                alice.BillStack.Bills.Clear();
                Process(alice, daily);
                Assert.Equal(dailyAdds[i], Bills(alice).Count == 1);
            }
        }

        [Fact]
        public void PawnsBelowTheMinimumHealthAreSkipped()
        {
            Pawn alice = AddPawn("Alice");
            SurgeryRule rule = Rule("Anesthetize");
            // minHealth is inclusive: a health of 0.49 is skipped and exactly 0.5 passes.
            rule.minHealth = 0.5f;
            alice.health.summaryHealth.SummaryHealthPercent = 0.49f;
            Process(alice, rule);
            Assert.Empty(Bills(alice));
            alice.health.summaryHealth.SummaryHealthPercent = 0.5f;
            Process(alice, rule);
            Assert.Single(Bills(alice));
        }

        [Fact]
        public void AllGroupsMustHoldAndAnyConditionOfAnOrGroup()
        {
            SurgeryCondition male = Condition(ConditionType.Gender), female = Condition(ConditionType.Gender);
            male.pawnGender = Gender.Male;
            female.pawnGender = Gender.Female;
            Pawn alice = AddPawn("Alice", Gender.Female), bob = AddPawn("Bob", Gender.Male), cleo = AddPawn("Cleo", Gender.Female);
            // Groups are combined with AND. An OR group passes if any of its conditions holds, and
            // an AND group needs all of them. Empty groups of either kind pass. Alice (female)
            // meets every group. Bob fails the female-only AND group. Cleo fails an OR group whose
            // one condition asks for male.
            SurgeryRule rule = Rule("Anesthetize", Group(true, male, female), Group(false, female), Group(false), Group(true));
            Process(alice, rule);
            Process(bob, rule);
            Process(cleo, Rule("Anesthetize", Group(true, male)));
            Assert.Single(Bills(alice));
            Assert.Empty(Bills(bob));
            Assert.Empty(Bills(cleo));
        }

        [Fact]
        public void ItemConditionsCountUnforbiddenStockLessClaimedIngredients()
        {
            Pawn alice = AddPawn("Alice"), bob = AddPawn("Bob");
            AddItem("SimpleProstheticArm");
            AddItem("SimpleProstheticArm");
            AddItem("SimpleProstheticArm");
            // Only the last arm is forbidden, which leaves two usable arms and ten medicine.
            Map.things.Last().forbidden = true;
            AddItem("MedicineIndustrial", 10);
            SurgeryCondition arms = Condition(ConditionType.Item), medicine = Condition(ConditionType.Item);
            arms.itemDef = Def<ThingDef>("SimpleProstheticArm");
            arms.itemCount = 2;
            medicine.itemDef = Def<ThingDef>("MedicineIndustrial");
            medicine.itemCount = 9;
            // A stock count that reaches itemCount is enough: 2 arms against 2 needed, and 10
            // medicine against 9.
            Assert.True(AutoSurgeryWorker.CheckSingleConditionMet(alice, arms));
            Assert.True(AutoSurgeryWorker.CheckSingleConditionMet(alice, medicine));

            // Bob's pending bill claims ingredients across the colony, and this also counts for
            // Alice's check. Medicine then fails at 9 but passes at 8, so the bill claims exactly
            // 2 of the 10. The arm check falls below 2, so it claims at least one arm.
            bob.BillStack.AddBill(new Bill_Medical(Def<RecipeDef>("InstallSimpleProstheticArm"), null));
            Assert.False(AutoSurgeryWorker.CheckSingleConditionMet(alice, arms));
            Assert.False(AutoSurgeryWorker.CheckSingleConditionMet(alice, medicine));
            medicine.itemCount = 8;
            Assert.True(AutoSurgeryWorker.CheckSingleConditionMet(alice, medicine));
        }

        [Fact]
        public void MaxItemCountsStockPlusProductsOfPendingBills()
        {
            Pawn alice = AddPawn("Alice");
            AddItem("Lung");
            SurgeryCondition shortage = Condition(ConditionType.MaxItem);
            shortage.itemDef = Def<ThingDef>("Lung");
            shortage.itemCount = 2;
            // MaxItem holds only while the count is below itemCount: 1 lung against a limit of 2.
            Assert.True(AutoSurgeryWorker.CheckSingleConditionMet(alice, shortage));

            var harvest = new RecipeDef { defName = "HarvestLung", products = new List<ThingDefCountClass> { new ThingDefCountClass { thingDef = shortage.itemDef } } };
            alice.BillStack.AddBill(new Bill_Medical(harvest, null));
            // A pending bill whose recipe produces a lung counts toward the stock: 1 + 1 = 2,
            // which is no longer below 2.
            Assert.False(AutoSurgeryWorker.CheckSingleConditionMet(alice, shortage));
        }

        [Fact]
        public void HediffConditionsMatchDefPartAndSide()
        {
            Pawn alice = AddPawn("Alice");
            AddHediff(alice, "MissingBodyPart", "left arm");
            bool Met(ConditionType type, string hediff, string part, PartSide side) => AutoSurgeryWorker.CheckSingleConditionMet(alice,
                new SurgeryCondition { type = type, hediffDef = hediff == null ? null : Def<HediffDef>(hediff), hediffPart = part == null ? null : Def<BodyPartDef>(part), hediffSide = side });

            // The "Arm" part def matches the missing left arm. A null part with side Any matches
            // any part, while the wrong side or the wrong part fails.
            Assert.True(Met(ConditionType.RequiredHediff, "MissingBodyPart", "Arm", PartSide.Left));
            Assert.True(Met(ConditionType.RequiredHediff, "MissingBodyPart", null, PartSide.Any));
            Assert.False(Met(ConditionType.RequiredHediff, "MissingBodyPart", "Arm", PartSide.Right));
            Assert.False(Met(ConditionType.RequiredHediff, "MissingBodyPart", "Leg", PartSide.Any));
            Assert.False(Met(ConditionType.RequiredHediff, "Anesthetic", null, PartSide.Any));
            // ForbiddenHediff gives the opposite result of the same match.
            Assert.False(Met(ConditionType.ForbiddenHediff, "MissingBodyPart", "Arm", PartSide.Left));
            Assert.True(Met(ConditionType.ForbiddenHediff, "MissingBodyPart", "Arm", PartSide.Right));
            // A null hediffDef matches nothing, so the required check fails and the forbidden
            // check passes.
            Assert.False(Met(ConditionType.RequiredHediff, null, null, PartSide.Any));
            Assert.True(Met(ConditionType.ForbiddenHediff, null, null, PartSide.Any));
        }

        [Fact]
        public void NoSpecificSurgeryFailsOnItsHediffOrAPendingBill()
        {
            Pawn alice = AddPawn("Alice"), bob = AddPawn("Bob");
            var cond = new SurgeryCondition { type = ConditionType.NoSpecificSurgery, excludedRecipe = Def<RecipeDef>("InstallSimpleProstheticArm") };
            Assert.True(AutoSurgeryWorker.CheckSingleConditionMet(alice, cond));
            AddHediff(alice, "SimpleProstheticArm", "left shoulder");
            bob.BillStack.AddBill(new Bill_Medical(cond.excludedRecipe, null));
            // After Alice gains the prosthetic's hediff and Bob gets a bill for the excluded
            // recipe, the condition fails for both pawns.
            Assert.False(AutoSurgeryWorker.CheckSingleConditionMet(alice, cond));
            Assert.False(AutoSurgeryWorker.CheckSingleConditionMet(bob, cond));
        }

        [Fact]
        public void SideFilterAndMirroredRuleWithItsOwnCooldown()
        {
            Pawn alice = AddPawn("Alice"), bob = AddPawn("Bob");
            AddHediff(bob, "MissingBodyPart", "left arm");
            SurgeryRule right = Rule("InstallSimpleProstheticArm");
            right.targetPartDef = Def<BodyPartDef>("Shoulder");
            right.side = PartSide.Right;
            Process(alice, right);
            // Alice has no missing parts and the rule has no groups, so the side filter alone
            // places the bill on the right shoulder.
            Assert.Equal(new[] { "InstallSimpleProstheticArm:right shoulder" }, Bills(alice));

            SurgeryCondition missingLeft = new SurgeryCondition { type = ConditionType.RequiredHediff, hediffDef = Def<HediffDef>("MissingBodyPart"), hediffSide = PartSide.Left };
            SurgeryRule mirrored = Rule("InstallSimpleProstheticArm", Group(false, missingLeft));
            mirrored.targetPartDef = right.targetPartDef;
            mirrored.side = PartSide.Left;
            mirrored.applyToOppositeSide = true;
            // The first run uses the rule's own side, left, where Bob's missing left arm meets the
            // left-side condition. The mirrored side added nothing at this point.
            Process(bob, mirrored);
            Assert.Equal(new[] { "InstallSimpleProstheticArm:left shoulder" }, Bills(bob));

            AddHediff(bob, "MissingBodyPart", "right hand");
            Find.TickManager.TicksGame = 5;
            Process(bob, mirrored);
            // At tick 5 the base key is still on cooldown from tick 0. The mirror has its own key,
            // ending in "_mirror", and it adds the right-shoulder bill only once a right-side
            // missing part exists, so the condition is checked on the opposite side as well.
            Assert.Equal(new[] { "InstallSimpleProstheticArm:left shoulder", "InstallSimpleProstheticArm:right shoulder" }, Bills(bob));
            Assert.Equal(0, manager.lastExecutedTicks[bob.ThingID + "_" + mirrored.uniqueID]);
            Assert.Equal(5, manager.lastExecutedTicks[bob.ThingID + "_" + mirrored.uniqueID + "_mirror"]);
        }

        [Fact]
        public void NoSecondBillOnAPartOrForAPartlessRecipe()
        {
            Pawn alice = AddPawn("Alice");
            alice.BillStack.AddBill(new Bill_Medical(Def<RecipeDef>("RemoveBodyPart"), null) { Part = Part("left shoulder") });
            SurgeryRule install = Rule("InstallSimpleProstheticArm"), calm = Rule("Anesthetize");
            Process(alice, install, calm);
            manager.lastExecutedTicks.Clear();
            Process(alice, install, calm);
            // Alice's existing bill on the left shoulder sends the install to the right shoulder.
            // The second run, with its cooldowns cleared, adds no second right-shoulder bill and
            // no second Anesthetize bill, since Anesthetize has no part.
            Assert.Equal(new[] { "RemoveBodyPart:left shoulder", "InstallSimpleProstheticArm:right shoulder", "Anesthetize" }, Bills(alice));
        }
    }

    /// <summary>
    /// These tests write raw save XML or use the dialogs, then check the manager, the messages in
    /// Output and what is shown.
    /// </summary>
    public class SavedPolicyTests : Host
    {
        /// <summary>
        /// The file holds one empty map and only the manager component, so the given policies XML
        /// is the only mod data it contains.
        /// </summary>
        private static void WriteSave(string name, string policies)
        {
            Directory.CreateDirectory(GenFilePaths.SaveDataFolderPath);
            File.WriteAllText(GenFilePaths.FilePathForSavedGame(name), "<savegame><meta /><game><maps><li><things /></li></maps><components>"
                + "<li Class=\"AutoSurgeryPolicy.AutoSurgeryManager\"><policies>" + policies + "</policies></li></components></game></savegame>");
        }

        [Fact]
        public void ImportDropsAndReportsMissingDefs()
        {
            WriteSave("missing", "<li><label>Old</label><rules>"
                + "<li><recipe>GoneRecipe</recipe></li>"
                + "<li><recipe>InstallNaturalLung</recipe><targetPartDef>GonePart</targetPartDef><conditionGroups>"
                + "<li><conditions><li><itemDef>GoneItem</itemDef></li></conditions></li>"
                + "<li><conditions><li><type>Gender</type></li><li><itemDef>MedicineHerbal</itemDef><itemCount>5</itemCount></li>"
                + "<li><type>RequiredHediff</type><hediffDef>GoneHediff</hediffDef></li></conditions></li>"
                + "</conditionGroups></li></rules></li>");
            Find.WindowStack.Add(new Dialog_ImportPolicyFromSave(null));
            Click("missing");
            Do(InputKind.Toggle, "Old");
            Click("Import Selected");

            // The whole rule for GoneRecipe is dropped. The lung rule is kept with its part set to
            // null. The group whose only condition named GoneItem is removed, as is the GoneHediff
            // condition. A Gender condition with no gender reads as Gender.None, and the herbal
            // item count of 5 is kept.
            SurgeryRule rule = manager.policies.Last().rules.Single();
            Assert.Equal("InstallNaturalLung", rule.recipe.defName);
            Assert.Null(rule.targetPartDef);
            var conditions = rule.conditionGroups.Single().conditions;
            Assert.Equal(Gender.None, conditions[0].pawnGender);
            Assert.Equal(5, conditions[1].itemCount);
            // The report names each missing element with its kind, in the order the elements
            // appear in the file.
            Assert.Contains("[CautionInput] Import completed. Missing elements removed: Surgery: GoneRecipe, Part: GonePart, Item: GoneItem, Hediff: GoneHediff", Output);
        }

        [Fact]
        public void ImportReportsUnreadableAndEmptySavesAndNoSelection()
        {
            Directory.CreateDirectory(GenFilePaths.SaveDataFolderPath);
            // "broken" is cut-off XML. "empty" is saved after the components are cleared, so it
            // holds no manager. "one" loads, but nothing is toggled before Import Selected.
            File.WriteAllText(GenFilePaths.FilePathForSavedGame("broken"), "<savegame>");
            Current.Game.GetComponent<AutoSurgeryManager>().policies.Clear();
            Current.Game.components.Clear();
            Current.Game.SaveGame("empty");
            WriteSave("one", "<li><label>Old</label></li>");
            Find.WindowStack.Add(new Dialog_ImportPolicyFromSave(null));
            Click("broken");
            Click("empty");
            Click("one");
            Click("Import Selected");
            // The first message is checked only by its prefix.
            Assert.StartsWith("[RejectInput] Failed to load save data: ", Output[0]);
            Assert.Equal(new[] { "[RejectInput] No surgery policies found in the specified save data.", "[RejectInput] No policies selected." }, Output.Skip(1));
        }

        [Fact]
        public void LoadingRepairsOldAndPartialSaves()
        {
            WriteSave("old", "<li><id>1</id><rules><li IsNull=\"True\" /><li><recipe>Anesthetize</recipe><conditionGroups><li /></conditionGroups>"
                + "<conditions><li><type>Gender</type><pawnGender>Male</pawnGender></li><li><itemDef>MedicineHerbal</itemDef></li></conditions></li></rules></li>"
                + "<li><id>2</id></li>");
            Game.LoadGame("old");
            var loaded = Current.Game.GetComponent<AutoSurgeryManager>();
            // The null rule entry is dropped, and the missing uniqueID is filled in.
            SurgeryRule rule = loaded.policies[0].rules.Single();
            Assert.False(string.IsNullOrEmpty(rule.uniqueID));
            Assert.Empty(rule.conditionGroups[0].conditions);
            // The rule's empty group is kept with no conditions. The old flat conditions list
            // becomes one new AND group per condition, after the existing groups, and the
            // condition with only an itemDef reads as Item.
            Assert.Equal(new[] { ConditionType.Gender, ConditionType.Item }, rule.conditionGroups.Skip(1).Select(g => g.conditions.Single().type).ToArray());
            Assert.All(rule.conditionGroups, g => Assert.False(g.isOrGroup));
            // A policy without rules gets an empty list, and a save without assignments loads an
            // empty pawnPolicies.
            Assert.Empty(loaded.policies[1].rules);
            Assert.Empty(loaded.pawnPolicies);
        }

        [Fact]
        public void DeletingAPolicyDropsItsUsesAndTheLastCannotGo()
        {
            Pawn alice = AddPawn("Alice"), carl = AddPawn("Carl", Gender.Male, prisoner: true);
            manager.pawnPolicies[alice] = manager.defaultPrisonerPolicy = Policy("Default");
            manager.pawnPolicies[carl] = Policy("Organ removal");
            Find.WindowStack.Add(new Dialog_ManageSurgeryPolicies());
            // Deleting Default clears defaultPrisonerPolicy and removes Alice's key, while Carl's
            // Organ removal stays.
            Click("Delete");
            Assert.Null(manager.defaultPrisonerPolicy);
            Assert.Equal(new[] { carl }, manager.pawnPolicies.Keys);
            Assert.Contains("Default Prisoner Policy: None (No automated surgery)", Shown());
            // With one policy left, the second Delete is refused and only the reject message is
            // written.
            Click("Delete");
            Assert.Equal(new[] { "Organ removal" }, manager.policies.Select(p => p.label));
            Assert.Equal(new[] { "[RejectInput] Cannot delete the last policy." }, Output);
        }
    }
}
