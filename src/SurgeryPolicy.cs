/*
 * Holds the saved surgery data as a tree: a policy owns an ordered list of rules, a rule owns
 * condition groups, and a group owns conditions. Each class is IExposable, so the game's Scribe
 * system saves and loads it field by field, with defaults matching the field initializers. Def
 * fields are saved by def name. Lists are saved deep and rebuilt as fresh objects on load. The
 * Clone methods copy the tree down to the conditions, so edits to a copy never reach the source.
 * Def references stay shared. Rules also convert an older flat "conditions" list into groups when
 * a save is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using RimWorld;

namespace AutoSurgeryPolicy
{
    // --- DATA CLASSES ---
    public class SurgeryCondition : IExposable
    {
        public ConditionType type;
        public ThingDef itemDef;
        /// <summary>
        /// Only some condition types use each field; an instance keeps values for every type, so a
        /// switched type can keep unused values.
        /// </summary>
        public int itemCount = 1; 
        public HediffDef hediffDef;
        public BodyPartDef hediffPart;
        public PartSide hediffSide = PartSide.Any;
        public RecipeDef excludedRecipe;
        public Gender pawnGender = Gender.None;

        public void ExposeData()
        {
            Scribe_Values.Look(ref type, "type", ConditionType.Item);
            Scribe_Defs.Look(ref itemDef, "itemDef");
            Scribe_Values.Look(ref itemCount, "itemCount", 1);
            Scribe_Defs.Look(ref hediffDef, "hediffDef");
            Scribe_Defs.Look(ref hediffPart, "hediffPart");
            Scribe_Values.Look(ref hediffSide, "hediffSide", PartSide.Any);
            Scribe_Defs.Look(ref excludedRecipe, "excludedRecipe");
            Scribe_Values.Look(ref pawnGender, "pawnGender", Gender.None);
        }

        public SurgeryCondition Clone()
        {
            return new SurgeryCondition
            {
                type = this.type,
                itemDef = this.itemDef,
                itemCount = this.itemCount,
                hediffDef = this.hediffDef,
                hediffPart = this.hediffPart,
                hediffSide = this.hediffSide,
                excludedRecipe = this.excludedRecipe,
                pawnGender = this.pawnGender
            };
        }
    }

    public class SurgeryConditionGroup : IExposable
    {
        public bool isOrGroup = false;
        public List<SurgeryCondition> conditions = new List<SurgeryCondition>();

        public void ExposeData()
        {
            Scribe_Values.Look(ref isOrGroup, "isOrGroup", false);
            Scribe_Collections.Look(ref conditions, "conditions", LookMode.Deep);
            // A save without a conditions node would leave the list null, so it is replaced with
            // an empty one after loading.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && conditions == null) conditions = new List<SurgeryCondition>();
        }

        public SurgeryConditionGroup Clone()
        {
            return new SurgeryConditionGroup
            {
                isOrGroup = this.isOrGroup,
                conditions = this.conditions.Select(c => c.Clone()).ToList()
            };
        }
    }

    public class SurgeryRule : IExposable
    {
        public string uniqueID;
        public RecipeDef recipe;
        public BodyPartDef targetPartDef;
        public string label = "New Rule";
        /// <summary>
        /// New rules target the left side by default, and old saves without the key also load as
        /// Left.
        /// </summary>
        public PartSide side = PartSide.Left;
        public UpdateFrequency frequency = UpdateFrequency.Daily;
        public float minHealth = 1.0f;
        public bool applyToOppositeSide = false;
        public List<SurgeryConditionGroup> conditionGroups = new List<SurgeryConditionGroup>();

        public SurgeryRule()
        {
            // uniqueID is always empty at construction, so each new rule gets a fresh GUID. During
            // loading, Scribe then overwrites it with the saved value.
            if (uniqueID.NullOrEmpty()) uniqueID = Guid.NewGuid().ToString();
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref uniqueID, "uniqueID", null);
            Scribe_Values.Look(ref label, "label", "New Rule");
            Scribe_Defs.Look(ref recipe, "recipe");
            Scribe_Defs.Look(ref targetPartDef, "targetPartDef");
            Scribe_Values.Look(ref side, "side", PartSide.Left);
            Scribe_Values.Look(ref frequency, "frequency", UpdateFrequency.Daily);
            Scribe_Values.Look(ref minHealth, "minHealth", 1.0f);
            Scribe_Values.Look(ref applyToOppositeSide, "applyToOppositeSide", false);
            Scribe_Collections.Look(ref conditionGroups, "conditionGroups", LookMode.Deep);
            
            // Legacy Load Support
            List<SurgeryCondition> legacyConditions = null;
            // Reads the pre-group key "conditions". It is only set when an older save contains it,
            // and only in the LoadingVars pass, so the conversion runs in that pass.
            Scribe_Collections.Look(ref legacyConditions, "conditions", LookMode.Deep);

            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                // Saves with a missing or empty ID get a new GUID instead of keeping the
                // constructor's value, which Scribe reset to the null default.
                if (uniqueID.NullOrEmpty()) uniqueID = Guid.NewGuid().ToString();
                if (conditionGroups == null) conditionGroups = new List<SurgeryConditionGroup>();
                
                // Each legacy condition becomes its own one-condition AND group. For example,
                // three old conditions give three groups of one condition each, appended after any
                // groups already loaded.
                if (legacyConditions != null && legacyConditions.Count > 0)
                {
                    foreach(var c in legacyConditions)
                    {
                        SurgeryConditionGroup g = new SurgeryConditionGroup { isOrGroup = false };
                        g.conditions.Add(c);
                        conditionGroups.Add(g);
                    }
                }
            }
        }

        public SurgeryRule Clone()
        {
            // A clone gets a new GUID, so copies never share an ID, and its label gains " (Copy)",
            // e.g. "Amputate" becomes "Amputate (Copy)".
            return new SurgeryRule
            {
                uniqueID = Guid.NewGuid().ToString(),
                label = this.label + " (Copy)",
                recipe = this.recipe,
                targetPartDef = this.targetPartDef,
                side = this.side,
                frequency = this.frequency,
                minHealth = this.minHealth,
                applyToOppositeSide = this.applyToOppositeSide,
                conditionGroups = this.conditionGroups.Select(g => g.Clone()).ToList()
            };
        }
    }

    public class SurgeryPolicy : IExposable, ILoadReferenceable
    {
        public int id;
        public string label;
        public List<SurgeryRule> rules = new List<SurgeryRule>();

        // Parameterless constructor for Scribe
        public SurgeryPolicy() {}

        public SurgeryPolicy(int id, string label)
        {
            this.id = id;
            this.label = label;
        }

        /// <summary>
        /// Cross-references to a policy resolve through this string, so policy ids must be unique
        /// within a game.
        /// </summary>
        public string GetUniqueLoadID()
        {
            return "AutoSurgeryPolicy_" + id;
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref id, "id", 0);
            Scribe_Values.Look(ref label, "label", "Unnamed Policy");
            Scribe_Collections.Look(ref rules, "rules", LookMode.Deep);
        }
    }
}
