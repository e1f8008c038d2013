// Joins the mod to the game stand-in as the example host does, once for all tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutoSurgeryPolicy;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoSurgeryPolicy.Tests
{
    public abstract class Host
    {
        /// <summary>
        /// This log sink is shared by all tests, because Log.Output is set once in the static
        /// constructor. It is cleared before each test, and parallel runs are turned off since
        /// tests share this and other static state.
        /// </summary>
        protected static readonly List<string> Output = new List<string>();

        /// <summary>
        /// This runs once per test run. It climbs from the test binary's folder until a folder
        /// holding About/About.xml is found and loads play data from there. If no such folder
        /// exists, the directory eventually becomes null and Path.Combine throws. Saves go to a new
        /// temp folder on each run.
        /// </summary>
        static Host()
        {
            Log.Output = Output.Add;
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "About", "About.xml"))) dir = Path.GetDirectoryName(dir);
            PlayDataLoader.LoadAllPlayData(dir);
            GenFilePaths.SaveDataFolderPath = Path.Combine(Path.GetTempPath(), "autosurgery-tests-" + Guid.NewGuid());
        }

        protected readonly AutoSurgeryManager manager;

        /// <summary>
        /// Each test starts a new game with an empty window stack, so a window left open by an
        /// earlier test cannot take input or draw.
        /// </summary>
        protected Host()
        {
            Output.Clear();
            Find.WindowStack.Windows.Clear();
            Game.NewGame();
            manager = Current.Game.GetComponent<AutoSurgeryManager>();
        }

        protected static Map Map => Find.CurrentMap;

        protected static Pawn AddPawn(string name, Gender gender = Gender.Female, bool prisoner = false)
        {
            Pawn pawn = new Pawn(name, gender, prisoner);
            Map.Spawn(pawn);
            return pawn;
        }

        protected static void AddItem(string def, int count = 1) => Map.Spawn(new Thing(Def<ThingDef>(def), count));

        protected static T Def<T>(string name) where T : Def => DefDatabase<T>.GetNamedSilentFail(name);

        /// <summary>
        /// When several parts share a label, the first in AllParts is used; a label no part has
        /// makes First throw.
        /// </summary>
        protected static BodyPartRecord Part(string label) => ThingDefOf.Human.race.body.AllParts.First(p => p.Label == label);

        protected static void AddHediff(Pawn pawn, string def, string part = null) =>
            pawn.health.hediffSet.hediffs.Add(new Hediff { def = Def<HediffDef>(def), Part = part == null ? null : Part(part) });

        /// <summary>
        /// Only medical bills are listed, as "recipeDefName:PartLabel", or as just the defName when
        /// the bill has no part.
        /// </summary>
        protected static List<string> Bills(Pawn pawn) =>
            pawn.BillStack.Bills.OfType<Bill_Medical>().Select(b => b.recipe.defName + (b.Part != null ? ":" + b.Part.Label : "")).ToList();

        protected SurgeryPolicy Policy(string label) => manager.policies.First(p => p.label == label);

        /// <summary>Draws one frame in which the player does one thing.</summary>
        protected static void Do(InputKind kind, string target, string value = null, int index = 0)
        {
            UI.Queue(kind, target, value, index);
            UI.RunFrame();
        }

        protected static void Click(string label, int index = 0) => Do(InputKind.Click, label, null, index);
        protected static void Choose(string label) => Do(InputKind.Choose, label);

        /// <summary>
        /// The frame is drawn with no input, and the text of every recorded control is returned in
        /// draw order, including window type names and null for sections.
        /// </summary>
        protected static List<string> Shown()
        {
            UI.RunFrame();
            return UI.Frame.Select(c => c.text).ToList();
        }

        protected static SurgeryCondition Condition(ConditionType type) => new SurgeryCondition { type = type };

        protected static SurgeryRule Rule(string recipe, params SurgeryConditionGroup[] groups) =>
            new SurgeryRule { recipe = Def<RecipeDef>(recipe), side = PartSide.Any, conditionGroups = groups.ToList() };

        protected static SurgeryConditionGroup Group(bool isOr, params SurgeryCondition[] conditions) =>
            new SurgeryConditionGroup { isOrGroup = isOr, conditions = conditions.ToList() };

        /// <summary>
        /// The rules are wrapped in a fresh policy, so a test never touches the manager's own
        /// policies, and are run once at the current game tick.
        /// </summary>
        protected void Process(Pawn pawn, params SurgeryRule[] rules)
        {
            SurgeryPolicy policy = new SurgeryPolicy(9, "Test");
            policy.rules.AddRange(rules);
            AutoSurgeryWorker.ProcessPawn(pawn, policy, manager, Find.TickManager.TicksGame);
        }
    }
}
