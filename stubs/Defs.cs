// Stand-in of RimWorld (Verse and RimWorld namespaces): the defs and def database the mod reads.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();

        public static IEnumerable<T> AllDefs => defs;
        public static T GetNamedSilentFail(string defName) => defs.FirstOrDefault(d => d.defName == defName);
        public static void Add(T def) => defs.Add(def);
    }

    public enum ThingCategory { None, Item, Pawn }

    public class ThingDef : Def
    {
        public ThingCategory category;
        public int stackLimit = 1;
        public bool isMedicine;
        public RaceProperties race;
        public bool IsMedicine => isMedicine;
    }

    public class RaceProperties
    {
        public BodyDef body;
    }

    public class BodyDef : Def
    {
        public List<BodyPartRecord> parts = new List<BodyPartRecord>();
        public List<BodyPartRecord> AllParts => parts;
    }

    public class BodyPartDef : Def { }

    public class BodyPartRecord
    {
        public BodyPartDef def;
        public string untranslatedCustomLabel;
        public string Label => untranslatedCustomLabel ?? def.label;
    }

    public class HediffDef : Def { }

    public class RecipeDef : Def
    {
        public Type workerClass = typeof(RecipeWorker);
        public bool targetsBodyPart = true;
        public List<BodyPartDef> appliedOnFixedBodyParts = new List<BodyPartDef>();
        public List<IngredientCount> ingredients = new List<IngredientCount>();
        public List<ThingDefCountClass> products = new List<ThingDefCountClass>();
        public HediffDef addsHediff;
        private RecipeWorker workerInt;

        public bool IsSurgery => typeof(Recipe_Surgery).IsAssignableFrom(workerClass);

        public RecipeWorker Worker
        {
            get
            {
                if (workerInt == null)
                {
                    workerInt = (RecipeWorker)Activator.CreateInstance(workerClass);
                    workerInt.recipe = this;
                }
                return workerInt;
            }
        }
    }

    public class ThingFilter
    {
        public List<ThingDef> thingDefs = new List<ThingDef>();
        public bool Allows(ThingDef def) => thingDefs.Contains(def);
    }

    public class IngredientCount
    {
        public ThingFilter filter = new ThingFilter();
        public float count = 1f;
        public bool IsFixedIngredient => filter.thingDefs.Count == 1;
        public ThingDef FixedIngredient => IsFixedIngredient ? filter.thingDefs[0] : null;
        public float GetBaseCount() => count;
    }

    public class ThingDefCountClass
    {
        public ThingDef thingDef;
        public int count = 1;
    }

    /// <summary>A recipe that is done on no body part: no part records.</summary>
    public class RecipeWorker
    {
        public RecipeDef recipe;
        public virtual IEnumerable<BodyPartRecord> GetPartsToApplyOn(Pawn pawn, RecipeDef recipe) => Enumerable.Empty<BodyPartRecord>();
    }
}

namespace RimWorld
{
    public class Recipe_Surgery : RecipeWorker { }

    /// <summary>Installs on each of the pawn's records of the recipe's fixed part defs.</summary>
    public class Recipe_InstallBodyPart : Recipe_Surgery
    {
        public override IEnumerable<BodyPartRecord> GetPartsToApplyOn(Pawn pawn, RecipeDef recipe)
        {
            // Offers every record of a listed def whatever its state, unlike RimWorld, which also
            // leaves out parts by their health state.
            return pawn.Body.AllParts.Where(p => recipe.appliedOnFixedBodyParts.Contains(p.def));
        }
    }

    /// <summary>Removes any of the pawn's parts that are still present.</summary>
    public class Recipe_RemoveBodyPart : Recipe_Surgery
    {
        public override IEnumerable<BodyPartRecord> GetPartsToApplyOn(Pawn pawn, RecipeDef recipe)
        {
            return pawn.Body.AllParts.Where(p => !pawn.health.hediffSet.PartIsMissing(p));
        }
    }

    public static class ThingDefOf
    {
        public static ThingDef Human;
    }

    public class MessageTypeDef : Def { }

    public static class MessageTypeDefOf
    {
        /// <summary>
        /// These are new objects that are not in DefDatabase, unlike RimWorld, which fills DefOf
        /// fields with the loaded defs of those names.
        /// </summary>
        public static MessageTypeDef NeutralEvent = new MessageTypeDef { defName = "NeutralEvent" };
        public static MessageTypeDef RejectInput = new MessageTypeDef { defName = "RejectInput" };
        public static MessageTypeDef CautionInput = new MessageTypeDef { defName = "CautionInput" };
        public static MessageTypeDef PositiveEvent = new MessageTypeDef { defName = "PositiveEvent" };
    }
}
