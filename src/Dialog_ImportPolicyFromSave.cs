/*
 * Lets the player pull surgery policies out of another saved game and add them to the current
 * game's AutoSurgeryManager. The dialog opens on a list of save files, newest first. Picking one
 * queues LoadPoliciesFromFile, which reads the save as raw XML, rebuilds policies, rules and
 * conditions against the loaded defs, and switches the dialog to a checkbox list. Names that no
 * longer resolve to a def are collected in missingElements, and the conditions, empty groups or
 * rules that depend on them are dropped. ExecuteImport assigns fresh ids, appends the checked
 * policies, hands the first one to the callback and reports what was left out.
 */
using HarmonyLib;
using RimWorld;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using UnityEngine;
using Verse;

namespace AutoSurgeryPolicy
{
    /// <summary>
    /// A two-state window: the mode decides which draw method runs, and the parsed lists live in
    /// fields because the immediate-mode GUI calls DoWindowContents again on every frame.
    /// </summary>
    public class Dialog_ImportPolicyFromSave : Window
    {
        private enum Mode { SelectFile, SelectPolicies }
        private Mode currentMode = Mode.SelectFile;
        /// <summary>
        /// Both screens share this scroll position, so it is reset to the top whenever the mode
        /// changes.
        /// </summary>
        private Vector2 scrollPosition = Vector2.zero;

        private List<FileInfo> saveFiles;
        private List<SurgeryPolicy> parsedPolicies = new List<SurgeryPolicy>();
        /// <summary>
        /// Holds the entries from parsedPolicies whose checkboxes are ticked, and ExecuteImport
        /// adds exactly these.
        /// </summary>
        private HashSet<SurgeryPolicy> selectedPolicies = new HashSet<SurgeryPolicy>();
        /// <summary>
        /// Holds def names that failed to resolve during the last load, each with a kind prefix
        /// such as "Item: ". Because it is a set, a name missing in several rules is listed once.
        /// </summary>
        private HashSet<string> missingElements = new HashSet<string>();

        /// <summary>
        /// Invoked once with the first imported policy, and only if at least one policy was added.
        /// </summary>
        private Action<SurgeryPolicy> onImportCompleted;

        public override Vector2 InitialSize => new Vector2(500f, 600f);

        public Dialog_ImportPolicyFromSave(Action<SurgeryPolicy> onImportCompleted)
        {
            this.doCloseX = true;
            this.closeOnClickedOutside = true;
            this.absorbInputAroundWindow = true;
            this.onImportCompleted = onImportCompleted;
            // The list is taken once when the dialog opens, so saves written afterwards do not
            // appear until it is reopened.
            this.saveFiles = GenFilePaths.AllSavedGameFiles.OrderByDescending(f => f.LastWriteTime).ToList();
        }

        public override void DoWindowContents(Rect inRect)
        {
            if (currentMode == Mode.SelectFile)
            {
                DrawFileSelection(inRect);
            }
            else
            {
                DrawPolicySelection(inRect);
            }
        }

        private void DrawFileSelection(Rect inRect)
        {
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(0f, 0f, inRect.width, 35f), "Select Save File to Import");
            Text.Font = GameFont.Small;

            // The list area starts below the 35 px title and stops above the bottom band kept for
            // the close button.
            Rect outRect = new Rect(0f, 40f, inRect.width, inRect.height - 40f - Window.CloseButSize.y);
            // Content height is 35 px per row, so 12 saves give 420 px. 16 px of width is left for
            // the vertical scrollbar.
            Rect viewRect = new Rect(0f, 0f, outRect.width - 16f, saveFiles.Count * 35f);

            Widgets.BeginScrollView(outRect, ref scrollPosition, viewRect);

            float curY = 0f;
            foreach (var file in saveFiles)
            {
                Rect rowRect = new Rect(0f, curY, viewRect.width, 30f);

                if (Widgets.ButtonText(rowRect, Path.GetFileNameWithoutExtension(file.Name)))
                {
                    // Parsing runs as a queued long event rather than inside the GUI call. If it
                    // succeeds it switches currentMode, so a later frame draws the policy list.
                    LongEventHandler.QueueLongEvent(() => LoadPoliciesFromFile(file), "Loading", false, null);
                }
                curY += 35f;
            }
            Widgets.EndScrollView();
        }

        private void DrawPolicySelection(Rect inRect)
        {
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(0f, 0f, inRect.width, 35f), "Select Policies to Import");
            Text.Font = GameFont.Small;

            // Takes off 40 px for the title band and 50 px at the bottom, where the buttons sit at
            // the window height minus 40.
            Rect outRect = new Rect(0f, 40f, inRect.width, inRect.height - 90f);
            Rect viewRect = new Rect(0f, 0f, outRect.width - 16f, parsedPolicies.Count * 35f);

            Widgets.BeginScrollView(outRect, ref scrollPosition, viewRect);

            float curY = 0f;
            foreach (var policy in parsedPolicies)
            {
                Rect rowRect = new Rect(0f, curY, viewRect.width, 30f);

                bool isSelected = selectedPolicies.Contains(policy);
                // The checkbox works on a copy, and the set changes only when a click flipped it,
                // so selectedPolicies stays the one record of what is checked.
                bool tempCheck = isSelected;
                Widgets.CheckboxLabeled(rowRect, policy.label, ref tempCheck);

                if (tempCheck != isSelected)
                {
                    if (tempCheck) selectedPolicies.Add(policy);
                    else selectedPolicies.Remove(policy);
                }

                curY += 35f;
            }
            Widgets.EndScrollView();

            float btnY = inRect.height - 40f;
            if (Widgets.ButtonText(new Rect(0f, btnY, 120f, 30f), "Cancel"))
            {
                // Going back drops the parsed policies so another save can be picked.
                // missingElements is cleared by the next successful load instead.
                currentMode = Mode.SelectFile;
                parsedPolicies.Clear();
                selectedPolicies.Clear();
                scrollPosition = Vector2.zero;
            }
            if (Widgets.ButtonText(new Rect(inRect.width - 150f, btnY, 150f, 30f), "Import Selected"))
            {
                ExecuteImport();
            }
        }

        private void LoadPoliciesFromFile(FileInfo file)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, the loader does not fetch external DTDs or entities that the save
            // file might reference.
            doc.XmlResolver = null;
            try
            {
                doc.Load(file.FullName);
            }
            catch (Exception ex)
            {
                Messages.Message("Failed to load save data: " + ex.Message, MessageTypeDefOf.RejectInput, false);
                return;
            }

            // Finds the manager entry among the game components by its Class attribute, then each
            // li under its policies list. A save without this component yields zero nodes.
            XmlNodeList policyNodes = doc.SelectNodes("//savegame/game/components/li[@Class='AutoSurgeryPolicy.AutoSurgeryManager']/policies/li");
            if (policyNodes == null || policyNodes.Count == 0)
            {
                Messages.Message("No surgery policies found in the specified save data.", MessageTypeDefOf.RejectInput, false);
                return;
            }

            // These are cleared only after a policy list was found, so a failed load leaves the
            // previous load's state untouched.
            parsedPolicies.Clear();
            selectedPolicies.Clear();
            missingElements.Clear();

            foreach (XmlNode policyNode in policyNodes)
            {
                SurgeryPolicy policy = new SurgeryPolicy();
                // This id is a placeholder. The real one is assigned in ExecuteImport, and only
                // for policies the player checks.
                policy.id = -1;
                policy.label = GetNodeText(policyNode, "label", "Imported Policy");

                XmlNode rulesNode = policyNode["rules"];
                if (rulesNode != null)
                {
                    foreach (XmlNode ruleNode in rulesNode.ChildNodes)
                    {
                        if (ruleNode.Name != "li") continue;

                        string recipeName = GetNodeText(ruleNode, "recipe", "");
                        RecipeDef recipe = DefDatabase<RecipeDef>.GetNamedSilentFail(recipeName);
                        // A named recipe that is no longer loaded drops the whole rule. An absent
                        // or empty name is not reported, and the rule is kept with a null recipe.
                        if (recipe == null && !string.IsNullOrEmpty(recipeName)) { missingElements.Add("Surgery: " + recipeName); continue; }

                        SurgeryRule rule = new SurgeryRule();
                        // Each rule gets a fresh GUID rather than the identifier it had in the
                        // source save.
                        rule.uniqueID = Guid.NewGuid().ToString();
                        rule.label = GetNodeText(ruleNode, "label", "Imported Rule");
                        rule.recipe = recipe;

                        string partName = GetNodeText(ruleNode, "targetPartDef", "");
                        if (!string.IsNullOrEmpty(partName))
                        {
                            BodyPartDef partDef = DefDatabase<BodyPartDef>.GetNamedSilentFail(partName);
                            // A missing body part is reported but, unlike a missing recipe, the
                            // rule is kept, just without a target part.
                            if (partDef == null) missingElements.Add("Part: " + partName);
                            else rule.targetPartDef = partDef;
                        }

                        rule.side = GetNodeEnum<PartSide>(ruleNode, "side", PartSide.Left);
                        rule.frequency = GetNodeEnum<UpdateFrequency>(ruleNode, "frequency", UpdateFrequency.Daily);
                        rule.applyToOppositeSide = bool.Parse(GetNodeText(ruleNode, "applyToOppositeSide", "False"));

                        string hpStr = GetNodeText(ruleNode, "minHealth", "1");
                        // If the text does not parse as a number, minHealth keeps the value
                        // SurgeryRule gives it by default.
                        if (float.TryParse(hpStr, out float hp)) rule.minHealth = hp;

                        XmlNode groupsNode = ruleNode["conditionGroups"];
                        if (groupsNode != null)
                        {
                            foreach (XmlNode groupNode in groupsNode.ChildNodes)
                            {
                                if (groupNode.Name != "li") continue;

                                SurgeryConditionGroup group = new SurgeryConditionGroup();
                                group.isOrGroup = bool.Parse(GetNodeText(groupNode, "isOrGroup", "False"));

                                XmlNode conditionsNode = groupNode["conditions"];
                                if (conditionsNode != null)
                                {
                                    foreach (XmlNode cNode in conditionsNode.ChildNodes)
                                    {
                                        if (cNode.Name != "li") continue;

                                        SurgeryCondition condition = ParseCondition(cNode, missingElements, out bool isValid);
                                        if (isValid) group.conditions.Add(condition);
                                    }
                                }

                                // A group whose conditions were all dropped, or that had none, is
                                // discarded rather than kept empty.
                                if (group.conditions.Count > 0) rule.conditionGroups.Add(group);
                            }
                        }

                        // The rule is kept even when every one of its condition groups was
                        // discarded.
                        policy.rules.Add(rule);
                    }
                }
                // Each policy node yields a policy, even one whose rules were all dropped, so
                // parsedPolicies ends with one entry per node found.
                parsedPolicies.Add(policy);
            }

            if (parsedPolicies.Count > 0)
            {
                currentMode = Mode.SelectPolicies;
                scrollPosition = Vector2.zero;
            }
            else
            {
                Messages.Message("Valid policies could not be loaded.", MessageTypeDefOf.RejectInput, false);
            }
        }

        private void ExecuteImport()
        {
            if (selectedPolicies.Count == 0)
            {
                Messages.Message("No policies selected.", MessageTypeDefOf.RejectInput, false);
                return;
            }

            var manager = Current.Game.GetComponent<AutoSurgeryManager>();
            SurgeryPolicy firstImported = null;

            foreach (var policy in selectedPolicies)
            {
                // The id is recomputed on each pass from the growing list, so ids stay unique.
                // With existing ids 1 and 4, three imports get 5, 6 and 7. Into an empty list, the
                // first import gets 1.
                policy.id = manager.policies.Count > 0 ? manager.policies.Max(p => p.id) + 1 : 1;
                manager.policies.Add(policy);

                // The first policy is whichever one the HashSet enumerates first, which need not
                // be the first one checked or listed.
                if (firstImported == null) firstImported = policy;
            }

            if (firstImported != null) onImportCompleted?.Invoke(firstImported);

            if (missingElements.Count > 0)
            {
                // At most eight names are shown. With ten missing, eight are joined and " etc." is
                // appended.
                string missingStr = string.Join(", ", missingElements.Take(8));
                if (missingElements.Count > 8) missingStr += " etc.";
                Messages.Message("Import completed. Missing elements removed: " + missingStr, MessageTypeDefOf.CautionInput, false);
            }
            else
            {
                Messages.Message($"Successfully imported {selectedPolicies.Count} policies.", MessageTypeDefOf.PositiveEvent, false);
            }

            Close(true);
        }

        /// <summary>
        /// Builds one condition from its li node. isValid becomes false when a def named for the
        /// condition's type cannot be found, and the caller then drops the condition. Only the
        /// fields belonging to the parsed type are read, and the rest keep their defaults.
        /// </summary>
        private SurgeryCondition ParseCondition(XmlNode cNode, HashSet<string> missingElements, out bool isValid)
        {
            isValid = true;
            SurgeryCondition condition = new SurgeryCondition();

            // An absent or unrecognised type falls back to Item, so such a node is read as an item
            // condition.
            condition.type = GetNodeEnum<ConditionType>(cNode, "type", ConditionType.Item);

            if (condition.type == ConditionType.Item || condition.type == ConditionType.MaxItem)
            {
                string itemDefName = GetNodeText(cNode, "itemDef", "");
                if (!string.IsNullOrEmpty(itemDefName))
                {
                    ThingDef itemDef = DefDatabase<ThingDef>.GetNamedSilentFail(itemDefName);
                    if (itemDef == null) { missingElements.Add("Item: " + itemDefName); isValid = false; }
                    else condition.itemDef = itemDef;
                }
                string countStr = GetNodeText(cNode, "itemCount", "1");
                // A non-numeric count leaves the condition's default itemCount in place.
                if (int.TryParse(countStr, out int count)) condition.itemCount = count;
            }
            else if (condition.type == ConditionType.RequiredHediff || condition.type == ConditionType.ForbiddenHediff)
            {
                string hediffName = GetNodeText(cNode, "hediffDef", "");
                if (!string.IsNullOrEmpty(hediffName))
                {
                    HediffDef hediff = DefDatabase<HediffDef>.GetNamedSilentFail(hediffName);
                    if (hediff == null) { missingElements.Add("Hediff: " + hediffName); isValid = false; }
                    else condition.hediffDef = hediff;
                }

                string pName = GetNodeText(cNode, "hediffPart", "");
                if (!string.IsNullOrEmpty(pName))
                {
                    BodyPartDef pDef = DefDatabase<BodyPartDef>.GetNamedSilentFail(pName);
                    // A missing hediff and a missing body part each invalidate the condition, and
                    // both names can be reported from the same node.
                    if (pDef == null) { missingElements.Add("Part: " + pName); isValid = false; }
                    else condition.hediffPart = pDef;
                }
                condition.hediffSide = GetNodeEnum<PartSide>(cNode, "hediffSide", PartSide.Any);
            }
            else if (condition.type == ConditionType.NoSpecificSurgery)
            {
                string excRec = GetNodeText(cNode, "excludedRecipe", "");
                if (!string.IsNullOrEmpty(excRec))
                {
                    RecipeDef rDef = DefDatabase<RecipeDef>.GetNamedSilentFail(excRec);
                    if (rDef == null) { missingElements.Add("Surgery: " + excRec); isValid = false; }
                    else condition.excludedRecipe = rDef;
                }
            }
            else if (condition.type == ConditionType.Gender)
            {
                condition.pawnGender = GetNodeEnum<Gender>(cNode, "pawnGender", Gender.None);
            }

            return condition;
        }

        private string GetNodeText(XmlNode parent, string childName, string defaultValue = "")
        {
            // The XmlNode indexer returns the first child element with that name, or null when
            // there is none. An element that exists but is empty yields an empty string, not the
            // default.
            XmlElement node = parent[childName];
            return node != null ? node.InnerText : defaultValue;
        }

        private T GetNodeEnum<T>(XmlNode parent, string childName, T defaultValue) where T : struct
        {
            string text = GetNodeText(parent, childName, "");
            if (string.IsNullOrEmpty(text)) return defaultValue;
            // The text is parsed ignoring case, so "left" reads as PartSide.Left. Empty or
            // unmatched text gives the default.
            return Enum.TryParse<T>(text, true, out T result) ? result : defaultValue;
        }
    }
}
