/*
 * Every 2500 ticks, walks each player home map and passes each living free colonist and prisoner,
 * with the policy that applies to them, to AutoSurgeryWorker.ProcessPawn. Holds the state the
 * worker reads and writes: the policy list, per-pawn assignments, the prisoner fallback, and
 * cooldown ticks keyed by pawn and rule. DefaultPolicyDefiner seeds defaults when no policies
 * exist after initialisation. All of this state except the tick counter is saved with the game.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace AutoSurgeryPolicy
{
    public class AutoSurgeryManager : GameComponent
    {
        /// <summary>
        /// A rule's cooldown can only be noticed as expired at one of these checks, so no rule
        /// fires more often than once per 2500 ticks.
        /// </summary>
        private const int CheckInterval = 2500;
        public List<SurgeryPolicy> policies = new List<SurgeryPolicy>();

        // In-memory runtime cache of which Pawn has which Policy
        public Dictionary<Pawn, SurgeryPolicy> pawnPolicies = new Dictionary<Pawn, SurgeryPolicy>();
        // Working lists Scribe needs to load a dictionary whose keys are references
        private List<Pawn> pawnPoliciesKeys;
        private List<SurgeryPolicy> pawnPoliciesValues;

        // Default policy applied to newly captured prisoners
        public SurgeryPolicy defaultPrisonerPolicy = null;

        // Cooldown management: Key = PawnID + "_" + RuleID, Value = Tick
        public Dictionary<string, int> lastExecutedTicks = new Dictionary<string, int>();

        private int tickCounter = 0;

        public AutoSurgeryManager(Game game) : base() { }

        public override void FinalizeInit()
        {
            base.FinalizeInit();
            // Seeding happens whenever the list is empty, so a save in which every policy was
            // deleted gets the defaults back on the next load.
            if (policies == null || policies.Count == 0)
            {
                policies = new List<SurgeryPolicy>();
                DefaultPolicyDefiner.InitializeDefaultPolicies(this);
            }
        }

        public override void GameComponentTick()
        {
            base.GameComponentTick();
            this.tickCounter++;

            if (this.tickCounter >= CheckInterval)
            {
                this.tickCounter = 0;
                RunSurgeryChecks();
            }
        }

        private void RunSurgeryChecks()
        {
            int currentTick = Find.TickManager.TicksGame;

            // Loop through player controlled maps
            foreach (var map in Find.Maps)
            {
                if (!map.IsPlayerHome) continue;

                // Colonists and Prisoners
                IEnumerable<Pawn> pawnsToProcess = map.mapPawns.FreeColonists.Concat(map.mapPawns.PrisonersOfColony);

                foreach (var pawn in pawnsToProcess)
                {
                    if (pawn.Dead) continue;

                    SurgeryPolicy policy = GetEffectivePolicy(pawn);
                    if (policy != null)
                    {
                        AutoSurgeryWorker.ProcessPawn(pawn, policy, this, currentTick);
                    }
                }
            }
        }

        public SurgeryPolicy GetEffectivePolicy(Pawn pawn)
        {
            // An explicit assignment wins over the prisoner default. A colonist with no assignment
            // gets null and is skipped.
            if (pawnPolicies.ContainsKey(pawn)) return pawnPolicies[pawn];
            
            if (pawn.IsPrisonerOfColony && defaultPrisonerPolicy != null) return defaultPrisonerPolicy;
            
            return null;
        }

        public override void ExposeData()
        {
            Scribe_Collections.Look(ref policies, "policies", LookMode.Deep);
            // Pawns and policies here are saved as references, so on load they point to the same
            // objects held in policies and on the map.
            Scribe_Collections.Look(ref pawnPolicies, "pawnPolicies", LookMode.Reference, LookMode.Reference, ref pawnPoliciesKeys, ref pawnPoliciesValues);
            Scribe_References.Look(ref defaultPrisonerPolicy, "defaultPrisonerPolicy", false);
            Scribe_Collections.Look(ref lastExecutedTicks, "lastExecutedTicks", LookMode.Value, LookMode.Value);

            // Collections absent from a save load as null, so they are replaced before any tick
            // reads them. Null rules are dropped so the worker can iterate without checks.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (pawnPolicies == null) pawnPolicies = new Dictionary<Pawn, SurgeryPolicy>();
                if (policies == null) policies = new List<SurgeryPolicy>();
                if (lastExecutedTicks == null) lastExecutedTicks = new Dictionary<string, int>();

                // Clean up null rules
                foreach (var pol in policies)
                {
                    if (pol.rules == null) pol.rules = new List<SurgeryRule>();
                    pol.rules.RemoveAll(r => r == null);
                }
            }
        }
    }
}
