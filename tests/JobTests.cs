// One test a job of the mod, driven through the game stand-in as the example host does.
using System.IO;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;
using Xunit;

namespace AutoSurgeryPolicy.Tests
{
    /// <summary>
    /// The tests use members reached through Host (manager, AddPawn, Policy, Click, Choose, Shown,
    /// Output) and check the mod only through windows, game ticks and save files, then assert on
    /// the manager's collections.
    /// </summary>
    public class JobTests : Host
    {
        [Fact]
        public void StartUpPatchesThePrisonerTab()
        {
            // Harmony's patch registry is read directly, so this passes only if start-up put a
            // postfix on FillTab under the mod's Harmony id; a prefix, or a postfix under another
            // id, would fail it.
            var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(ITab_Pawn_Visitor), "FillTab"));
            Assert.Contains("com.autosurgerypolicy.mod", info.Postfixes.Select(p => p.owner));
        }

        [Fact]
        public void PrisonerTabPicksThePrisonersPolicy()
        {
            // Carl has no entry in pawnPolicies, so the button is expected to fall back to
            // defaultPrisonerPolicy and show it as "Default (Default)".
            Pawn prisoner = AddPawn("Carl", Gender.Male, prisoner: true);
            var tab = new ITab_Pawn_Visitor(prisoner);
            Find.WindowStack.Add(new Window_InspectTab(tab));
            manager.defaultPrisonerPolicy = Policy("Default");

            Assert.Contains("Default (Default)", Shown());
            // The prisoner tab is expected to be 270 high and the colonist tab below 200, so the
            // policy section adds 70 to prisoner tabs only.
            Assert.Equal(270f, tab.Size.y);
            Click("Default (Default)");
            Choose("Override: Organ removal");
            // The override stores the policy object itself, which is why it is compared by
            // reference.
            Assert.Same(Policy("Organ removal"), manager.pawnPolicies[prisoner]);
            Click("Override: Organ removal");
            Choose("Force None (Do Not Operate)");
            // Force None is an explicit null value, not a missing key, and the button then reads
            // "Force None (No Surgery)" instead of falling back to the default.
            Assert.Null(manager.pawnPolicies[prisoner]);
            Assert.Contains("Force None (No Surgery)", Shown());
            Click("Force None (No Surgery)");
            Choose("Reset to Default (Default)");
            // Reset removes the key entirely, which returns Carl to the default prisoner policy.
            Assert.False(manager.pawnPolicies.ContainsKey(prisoner));

            var colonistTab = new ITab_Pawn_Visitor(AddPawn("Alice"));
            // The stack is cleared so that Shown reports only the colonist's tab.
            Find.WindowStack.Windows.Clear();
            Find.WindowStack.Add(new Window_InspectTab(colonistTab));
            Assert.DoesNotContain("Auto Surgery Policy:", Shown());
            Assert.Equal(200f, colonistTab.Size.y);
        }

        [Fact]
        public void TicksQueueSurgeryFromTheAssignedPolicy()
        {
            Pawn alice = AddPawn("Alice");
            AddHediff(alice, "MissingBodyPart", "left arm");
            AddItem("MedicineIndustrial", 20);
            AddItem("SimpleProstheticArm");
            manager.pawnPolicies[alice] = Policy("Default");

            // No bill exists after 2499 ticks and one appears on tick 2500, so the scan runs on
            // that tick and not before.
            Current.Game.DoTicks(2499);
            Assert.Empty(Bills(alice));
            Current.Game.DoTicks(1);
            // The missing left arm gives a bill for the left shoulder.
            Assert.Equal(new[] { "InstallSimpleProstheticArm:left shoulder" }, Bills(alice));
            Assert.Contains("[NeutralEvent] [AutoSurgeryPolicy] Added Install prosthetic arm (left shoulder) to Alice", Output);
            // The cooldown key is the pawn's ThingID, an underscore and the rule's uniqueID, and
            // it records tick 2500.
            Assert.Equal(2500, manager.lastExecutedTicks[alice.ThingID + "_" + Policy("Default").rules[0].uniqueID]);
        }

        [Fact]
        public void NewGameSeedsTheTwoDefaultPolicies()
        {
            // A new game has exactly two policies, in this order: Default with four install rules
            // in the listed order, and Organ removal, every one of whose rules uses
            // RemoveBodyPart.
            Assert.Equal(new[] { "Default", "Organ removal" }, manager.policies.Select(p => p.label));
            Assert.Equal(new[] { "InstallSimpleProstheticArm", "InstallSimpleProstheticLeg", "InstallNaturalLung", "InstallNaturalKidney" },
                manager.policies[0].rules.Select(r => r.recipe.defName));
            Assert.All(manager.policies[1].rules, r => Assert.Equal("RemoveBodyPart", r.recipe.defName));
        }

        [Fact]
        public void SaveAndLoadKeepPoliciesAssignmentsAndCooldowns()
        {
            Pawn alice = AddPawn("Alice"), carl = AddPawn("Carl", Gender.Male, prisoner: true);
            manager.pawnPolicies[alice] = Policy("Organ removal");
            // Carl's null entry checks that Force None survives the save as a null value, separate
            // from having no key.
            manager.pawnPolicies[carl] = null;
            manager.defaultPrisonerPolicy = Policy("Default");
            manager.lastExecutedTicks["key"] = 42;
            manager.policies[0].rules[0].conditionGroups[0].conditions[1].hediffSide = PartSide.Right;
            Current.Game.SaveGame("keep");

            Game.LoadGame("keep");
            var loaded = Current.Game.GetComponent<AutoSurgeryManager>();
            Pawn loadedAlice = Find.CurrentMap.mapPawns.FreeColonists.Single();
            Pawn loadedCarl = Find.CurrentMap.mapPawns.PrisonersOfColony.Single();
            // Loading builds a new manager, so the assignments must point by reference at the
            // reloaded policies and be keyed by the reloaded pawns, which are found through
            // FreeColonists and PrisonersOfColony.
            Assert.NotSame(manager, loaded);
            Assert.Same(loaded.policies[1], loaded.pawnPolicies[loadedAlice]);
            Assert.Null(loaded.pawnPolicies[loadedCarl]);
            Assert.Same(loaded.policies[0], loaded.defaultPrisonerPolicy);
            Assert.Equal(42, loaded.lastExecutedTicks["key"]);
            Assert.Equal(PartSide.Right, loaded.policies[0].rules[0].conditionGroups[0].conditions[1].hediffSide);
            // The rule's uniqueID matches the old manager's, so the ID is saved rather than made
            // again, and cooldown keys built from it still match after loading.
            Assert.Equal(manager.policies[0].rules[0].uniqueID, loaded.policies[0].rules[0].uniqueID);
        }

        [Fact]
        public void ManageWindowCreatesRenamesAndEditsPolicies()
        {
            Find.WindowStack.Add(new Dialog_ManageSurgeryPolicies());
            // Typing into "field" and adding a rule both act on the policy just created, which is
            // why the last policy in the list is checked.
            Click("New Policy");
            Do(InputKind.Type, "field", "Spare parts");
            Click("+ Add Rule");
            Click("Select Surgery");
            Click("Anesthetize");
            // Clicking "Daily" opens the frequency menu, so Daily is the starting frequency of a
            // new rule.
            Click("Daily");
            Choose("Hourly");

            SurgeryPolicy policy = manager.policies.Last();
            Assert.Equal("Spare parts", policy.label);
            SurgeryRule rule = policy.rules.Single();
            Assert.Equal("Anesthetize", rule.recipe.defName);
            Assert.Equal(UpdateFrequency.Hourly, rule.frequency);
            // A new rule is expected to start with one group that holds one item condition on
            // MedicineHerbal.
            Assert.Equal("MedicineHerbal", rule.conditionGroups.Single().conditions.Single().itemDef.defName);
        }

        [Fact]
        public void DefPickerFiltersAndHandsBackTheChosenDef()
        {
            RecipeDef chosen = null;
            Find.WindowStack.Add(new Dialog_DefSearchSelection<RecipeDef>(DefDatabase<RecipeDef>.AllDefs, d => chosen = d));
            Do(InputKind.Type, "field", "LUNG");
            // Search ignores case, since "LUNG" matches "Install lung". Nulls and the close icon
            // are filtered out and the first shown entry is skipped, which leaves the typed text
            // and the single match with its leading space.
            Assert.Equal(new[] { "LUNG", " Install lung" }, Shown().Where(t => t != null && t != "CloseXSmall").Skip(1));
            Click("Install lung");
            Assert.Equal("InstallNaturalLung", chosen.defName);
            // Choosing an entry passes the def to the callback and closes the dialog, leaving the
            // stack empty.
            Assert.Empty(Find.WindowStack.Windows);
        }

        [Fact]
        public void ImportAddsPoliciesFromAnotherSave()
        {
            Current.Game.SaveGame("other");
            // The save is made before Organ removal is removed, so that file is the only source of
            // the policy.
            manager.policies.RemoveAt(1);
            Find.WindowStack.Add(new Dialog_ManageSurgeryPolicies());
            Click("Import Save");
            Click("other");
            Do(InputKind.Toggle, "Organ removal");
            Click("Import Selected");

            Assert.Equal(new[] { "Default", "Organ removal" }, manager.policies.Select(p => p.label));
            // The imported copy is expected to get id 2 and keep all three of its rules. The
            // manage window then shows it without being reopened.
            Assert.Equal(2, manager.policies[1].id);
            Assert.Equal(3, manager.policies[1].rules.Count);
            Assert.Contains("[PositiveEvent] Successfully imported 1 policies.", Output);
            Assert.Contains("Organ removal", Shown());
        }

        [Fact]
        public void AssignTableColumnReadsAndWritesAssignments()
        {
            Pawn alice = AddPawn("Alice"), bob = AddPawn("Bob");
            var window = new MainTabWindow_PawnTable(Def<PawnTableDef>("Assign"));
            Find.WindowStack.Add(window);
            PawnColumnWorker column = Def<PawnTableDef>("Assign").columns.Last().Worker;
            Assert.IsType<PawnColumnWorker_SurgeryPolicy>(column);
            Assert.Equal(130, window.table.ColumnWidth(column));
            Assert.Equal(65, window.table.HeaderHeight);

            // Index 1 picks Bob's "None" button, because Alice, added first, owns the first one.
            Click("None", 1);
            Choose("Organ removal");
            Assert.Same(Policy("Organ removal"), manager.pawnPolicies[bob]);
            Click("surgery policy");
            // After two clicks on the header, Bob, who has a policy, is expected to be listed
            // before Alice, who has none.
            Click("surgery policy");
            Assert.Equal(new[] { bob, alice }, window.table.Pawns);
            Click("Organ removal");
            Choose("None");
            // Choosing None in this column removes the key. This differs from Force None on the
            // prisoner tab, which stores null.
            Assert.False(manager.pawnPolicies.ContainsKey(bob));

            Click("Manage Surgery");
            Assert.IsType<Dialog_ManageSurgeryPolicies>(Find.WindowStack.Top);
        }
    }
}
