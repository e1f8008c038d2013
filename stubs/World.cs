// Stand-in of RimWorld (Verse and RimWorld namespaces): maps, things, pawns, their health and
// surgery bills, as far as the mod reads them.
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace Verse
{
    public enum Gender { None, Male, Female }

    public class Thing : IExposable, ILoadReferenceable
    {
        private static int nextID = 1;
        public ThingDef def;
        public int thingIDNumber;
        public int stackCount = 1;
        public bool forbidden;
        public Map Map;

        public Thing() { }
        public Thing(ThingDef def, int stackCount = 1) { this.def = def; this.stackCount = stackCount; thingIDNumber = nextID++; }

        public string ThingID => def.defName + thingIDNumber;
        public string GetUniqueLoadID() => "Thing_" + ThingID;
        /// <summary>
        /// The pawn is ignored and only the flag counts, whereas RimWorld's forbid check also
        /// depends on the pawn.
        /// </summary>
        public bool IsForbidden(Pawn pawn) => forbidden;

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id", 0);
            Scribe_Values.Look(ref stackCount, "stackCount", 1);
            Scribe_Values.Look(ref forbidden, "forbidden", false);
            if (Scribe.mode == LoadSaveMode.LoadingVars && thingIDNumber >= nextID) nextID = thingIDNumber + 1;
        }
    }

    public class Name
    {
        public string name;
        public string ToStringShort => name;
    }

    public class Pawn : Thing
    {
        public Name Name = new Name();
        public Gender gender;
        public Faction Faction;
        public bool prisoner;
        public bool Dead;
        public Pawn_HealthTracker health = new Pawn_HealthTracker();
        public BillStack BillStack = new BillStack();

        public Pawn() { }
        public Pawn(string name, Gender gender, bool prisoner) : base(ThingDefOf.Human)
        {
            Name.name = name;
            this.gender = gender;
            this.prisoner = prisoner;
            Faction = prisoner ? null : Faction.OfPlayer;
        }

        public BodyDef Body => def.race.body;
        /// <summary>
        /// Colonist and prisoner here rest only on the faction field and the prisoner flag, while
        /// RimWorld also checks race and the pawn's guest status with its host faction.
        /// </summary>
        public bool IsColonist => Faction == Faction.OfPlayer && !prisoner;
        public bool IsPrisonerOfColony => prisoner;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref Name.name, "name");
            Scribe_Values.Look(ref gender, "gender", Gender.None);
            bool ofPlayer = Faction == Faction.OfPlayer;
            Scribe_Values.Look(ref ofPlayer, "ofPlayer", false);
            Faction = ofPlayer ? Faction.OfPlayer : null;
            Scribe_Values.Look(ref prisoner, "prisoner", false);
            Scribe_Values.Look(ref Dead, "dead", false);
            Scribe_Values.Look(ref health.summaryHealth.SummaryHealthPercent, "health", 1f);
            Scribe_Collections.Look(ref health.hediffSet.hediffs, "hediffs", LookMode.Deep);
            Scribe_Collections.Look(ref BillStack.Bills, "bills", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                health.hediffSet.hediffs = health.hediffSet.hediffs ?? new List<Hediff>();
                BillStack.Bills = BillStack.Bills ?? new List<Bill>();
            }
        }
    }

    public class Pawn_HealthTracker
    {
        public HediffSet hediffSet = new HediffSet();
        public SummaryHealthHandler summaryHealth = new SummaryHealthHandler();
    }

    public class SummaryHealthHandler
    {
        public float SummaryHealthPercent = 1f;
    }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();
        public bool HasHediff(HediffDef def) => hediffs.Any(h => h.def == def);
        public bool PartIsMissing(BodyPartRecord part) => hediffs.Any(h => h.Part == part && h.def.defName == "MissingBodyPart");
    }

    /// <summary>Saves a body part as its index in the human body.</summary>
    public static class BodyPartIndex
    {
        public static void Look(ref BodyPartRecord part, string label)
        {
            List<BodyPartRecord> parts = ThingDefOf.Human.race.body.AllParts;
            int index = part == null ? -1 : parts.IndexOf(part);
            Scribe_Values.Look(ref index, label, -1);
            if (Scribe.mode == LoadSaveMode.LoadingVars) part = index >= 0 ? parts[index] : null;
        }
    }

    public class Hediff : IExposable
    {
        public HediffDef def;
        public BodyPartRecord Part;

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            BodyPartIndex.Look(ref Part, "part");
        }
    }

    public class Bill : IExposable
    {
        public RecipeDef recipe;

        public virtual void ExposeData() => Scribe_Defs.Look(ref recipe, "recipe");
    }

    public class BillStack
    {
        public List<Bill> Bills = new List<Bill>();
        public void AddBill(Bill bill) => Bills.Add(bill);
    }

    public class Map : IExposable
    {
        public bool IsPlayerHome = true;
        public List<Thing> things = new List<Thing>();
        public MapPawns mapPawns;
        public ListerThings listerThings;
        public ResourceCounter resourceCounter;

        public Map()
        {
            mapPawns = new MapPawns { map = this };
            listerThings = new ListerThings { map = this };
            resourceCounter = new ResourceCounter { map = this };
        }

        public void Spawn(Thing thing)
        {
            thing.Map = this;
            things.Add(thing);
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref IsPlayerHome, "isPlayerHome", true);
            Scribe_Collections.Look(ref things, "things", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                things = things ?? new List<Thing>();
                foreach (Thing t in things) t.Map = this;
            }
        }
    }

    public class MapPawns
    {
        public Map map;
        public IEnumerable<Pawn> AllPawnsSpawned => map.things.OfType<Pawn>();
        public IEnumerable<Pawn> FreeColonists => AllPawnsSpawned.Where(p => p.IsColonist);
        public IEnumerable<Pawn> PrisonersOfColony => AllPawnsSpawned.Where(p => p.IsPrisonerOfColony);
    }

    public class ListerThings
    {
        public Map map;
        public List<Thing> ThingsOfDef(ThingDef def) => map.things.Where(t => t.def == def).ToList();
    }
}

namespace RimWorld
{
    public class Faction
    {
        public static readonly Faction OfPlayer = new Faction();
    }

    public class Bill_Medical : Bill
    {
        public BodyPartRecord Part;

        public Bill_Medical() { }
        /// <summary>
        /// uniqueIngredients is ignored, and no ingredients are kept as RimWorld's medical bill
        /// keeps them.
        /// </summary>
        public Bill_Medical(RecipeDef recipe, List<Thing> uniqueIngredients) { this.recipe = recipe; }

        public override void ExposeData()
        {
            base.ExposeData();
            BodyPartIndex.Look(ref Part, "part");
        }
    }

    /// <summary>Counts the unforbidden stock of a def on the map.</summary>
    public class ResourceCounter
    {
        public Map map;
        /// <summary>
        /// Every unforbidden thing on the map is counted, while RimWorld's counter tallies only
        /// resources held in storage.
        /// </summary>
        public int GetCount(ThingDef def) => map.things.Where(t => t.def == def && !t.forbidden).Sum(t => t.stackCount);
    }
}
