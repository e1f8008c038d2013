// The example host: does the game's part for the mod on the stand-in in stubs/. It loads the
// game's defs and the mod's folder, starts a new game, then reads one command a line from a file
// or standard input and prints what each does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;

namespace ExampleHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string modFolder = null, file = null;
            // --mod and --saves each take the next argument, and --saves sets the folder that save
            // and load use. Any other argument becomes the command file, and a later one replaces
            // an earlier one. A flag given last with no value throws IndexOutOfRangeException
            // here, outside the per-command catch, so the host stops.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--mod") modFolder = args[++i];
                else if (args[i] == "--saves") GenFilePaths.SaveDataFolderPath = args[++i];
                else file = args[i];
            }
            // Without --mod, the folder is searched for from the working directory upward.
            PlayDataLoader.LoadAllPlayData(modFolder ?? FindModFolder());
            Game.NewGame();
            TextReader input = file != null ? new StreamReader(file) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                // Trimming comes first, so an indented line starting with # is also skipped as a
                // comment.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                // A failing command prints one error line and the loop goes on.
                // IndexOutOfRangeException comes from reading a[n] past the words given, so it is
                // reported as a missing argument: "health Ann" with no value fails at a[1].
                try { Run(line); }
                catch (Exception ex) { Console.WriteLine("Error: " + (ex is IndexOutOfRangeException ? "missing argument" : ex.Message)); }
            }
            // The exit code does not reflect commands that failed inside the loop.
            return 0;
        }

        private static string FindModFolder()
        {
            // Walks from the working directory up to the root, so the nearest folder holding
            // About/About.xml wins.
            for (DirectoryInfo dir = new DirectoryInfo(Directory.GetCurrentDirectory()); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) return dir.FullName;
            throw new DirectoryNotFoundException("No mod folder (About/About.xml) here or above; give --mod.");
        }

        private static void Run(string line)
        {
            // Only the command word is split off, so rest keeps its inner spaces for free-text
            // commands while a holds the separate words: "hediff Ann Burn left leg" gives rest
            // "Ann Burn left leg" and a = [Ann, Burn, left, leg].
            string[] words = line.Split(new[] { ' ' }, 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            string[] a = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Map map = Find.CurrentMap;
            switch (words[0].ToLowerInvariant())
            {
                case "colonist":
                case "prisoner":
                    // The gender is optional and is parsed ignoring case. A word that is not a
                    // Gender makes Enum.Parse throw, and Main reports it.
                    Pawn pawn = new Pawn(a[0], a.Length > 1 ? (Gender)Enum.Parse(typeof(Gender), a[1], true) : Gender.None, words[0] == "prisoner");
                    map.Spawn(pawn);
                    Console.WriteLine($"Added {words[0]} {pawn.Name.ToStringShort} ({pawn.ThingID})");
                    break;
                case "health":
                    // Parsed with the invariant culture, so 0.5 reads the same under any locale.
                    GetPawn(a[0]).health.summaryHealth.SummaryHealthPercent = float.Parse(a[1], CultureInfo.InvariantCulture);
                    break;
                case "hediff":
                    Pawn target = GetPawn(a[0]);
                    // The words from the third on, joined by single spaces, form the part label,
                    // so the example above gives "left leg". With no such words, the hediff gets a
                    // null part.
                    string partLabel = string.Join(" ", a.Skip(2));
                    // Labels compare ignoring case, and the first matching record wins. A label
                    // that matches none throws rather than falling back to no part.
                    BodyPartRecord part = partLabel.Length == 0 ? null
                        : target.Body.AllParts.FirstOrDefault(p => string.Equals(p.Label, partLabel, StringComparison.OrdinalIgnoreCase))
                          ?? throw new ArgumentException("No body part " + partLabel);
                    target.health.hediffSet.hediffs.Add(new Hediff { def = GetDef<HediffDef>(a[1]), Part = part });
                    break;
                case "item":
                    // The count defaults to 1 when no second word is given.
                    map.Spawn(new Thing(GetDef<ThingDef>(a[0]), a.Length > 1 ? int.Parse(a[1]) : 1));
                    break;
                case "forbid":
                    ThingDef def = GetDef<ThingDef>(a[0]);
                    // Marks every thing on the map with that def, not only the ones placed by
                    // item.
                    foreach (Thing t in map.things.Where(t => t.def == def)) t.forbidden = true;
                    break;
                case "tick":
                    Current.Game.DoTicks(int.Parse(a[0]));
                    Console.WriteLine("Tick " + Find.TickManager.TicksGame);
                    break;
                case "assign":
                    Find.WindowStack.Add(new MainTabWindow_PawnTable(GetDef<PawnTableDef>("Assign")));
                    break;
                case "tab":
                    Find.WindowStack.Add(new Window_InspectTab(new ITab_Pawn_Visitor(GetPawn(a[0]))));
                    break;
                case "show":
                    // PrintFrame lists UI.Frame, so a frame is run first.
                    UI.RunFrame();
                    PrintFrame();
                    break;
                // click, toggle and choose take all of rest as the target label. type and slider
                // always target by kind and pass rest as the value, so their "#n" picks which
                // field or slider.
                case "click": Act(InputKind.Click, rest, null); break;
                case "toggle": Act(InputKind.Toggle, rest, null); break;
                case "choose": Act(InputKind.Choose, rest, null); break;
                case "type": Act(InputKind.Type, "field", rest); break;
                case "slider": Act(InputKind.Slider, "slider", rest); break;
                case "close":
                    if (Find.WindowStack.Top == null) throw new InvalidOperationException("No window is open.");
                    Find.WindowStack.Top.Close();
                    break;
                case "bills":
                    foreach (Bill_Medical bill in GetPawn(a[0]).BillStack.Bills.OfType<Bill_Medical>())
                        Console.WriteLine("  " + bill.recipe.label + (bill.Part != null ? " (" + bill.Part.Label + ")" : ""));
                    break;
                case "save":
                    Current.Game.SaveGame(rest);
                    Console.WriteLine("Saved " + rest);
                    break;
                case "load":
                    // The file is checked before anything is cleared, so a wrong name leaves the
                    // current game and its windows as they were.
                    if (!File.Exists(GenFilePaths.FilePathForSavedGame(rest))) throw new FileNotFoundException("No save named " + rest);
                    // Open windows are dropped before the game is replaced, since they can hold
                    // pawns found in the old game.
                    Find.WindowStack.Windows.Clear();
                    Game.LoadGame(rest);
                    Console.WriteLine("Loaded " + rest);
                    break;
                case "new":
                    Find.WindowStack.Windows.Clear();
                    Game.NewGame();
                    break;
                default:
                    // Main catches this and reports it like any other failure.
                    throw new ArgumentException("Unknown command " + words[0]);
            }
        }

        /// <summary>"#n " before the target picks the n-th of several matches, counted from 0.</summary>
        private static void Act(InputKind kind, string target, string value)
        {
            // With a value (type, slider), the "#n" prefix is read from the value, otherwise from
            // the target. "click #1 OK" queues target OK with index 1, and "type #2 hello" queues
            // target field, value hello, index 2.
            string text = value ?? target;
            int index = 0;
            if (text.StartsWith("#"))
            {
                string[] parts = text.Split(new[] { ' ' }, 2);
                // A "#" that is not followed by a number throws FormatException, which Main
                // reports.
                index = int.Parse(parts[0].Substring(1));
                text = parts.Length > 1 ? parts[1] : "";
            }
            UI.Queue(kind, value == null ? text : target, value == null ? null : text, index);
            // Each such command is followed by exactly one frame, run before the next line is
            // read.
            UI.RunFrame();
        }

        private static void PrintFrame()
        {
            // The numbers printed match the "#n" that Act reads. Fields and sliders are always
            // numbered, since type and slider reach them only by kind. Other controls get a number
            // only from the second one with the same key: two controls of one kind with texts "
            // OK" and "ok" print as the first unnumbered and the second with #1.
            var seen = new Dictionary<string, int>();
            foreach (DrawnControl c in UI.Frame)
            {
                // Counts restart at each window header, so numbering is per window.
                if (c.kind == "window") { Console.WriteLine("== " + c.text + " =="); seen.Clear(); continue; }
                if (c.kind == "section") { Console.WriteLine("  ----"); continue; }
                // A checkbox is keyed on its text without the last four characters, without its
                // kind. Any other control is keyed on its kind plus its trimmed, lower-cased text.
                string key = c.kind == "field" || c.kind == "slider" ? c.kind
                    : c.kind == "checkbox" ? c.text.Substring(0, c.text.Length - 4) : c.kind + (c.text ?? "").Trim().ToLowerInvariant();
                seen.TryGetValue(key, out int n);
                seen[key] = n + 1;
                bool indexed = c.kind == "field" || c.kind == "slider" || n > 0;
                Console.WriteLine("  " + c.kind + (indexed ? " #" + n : "") + " \"" + c.text + "\"");
            }
        }

        /// <summary>
        /// Returns the first spawned pawn on the current map whose short name matches, ignoring
        /// case.
        /// </summary>
        private static Pawn GetPawn(string name) =>
            Find.CurrentMap.mapPawns.AllPawnsSpawned.FirstOrDefault(p => string.Equals(p.Name.ToStringShort, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("No pawn named " + name);

        /// <summary>
        /// An unknown name becomes an ArgumentException naming the def type, such as "No ThingDef
        /// named X".
        /// </summary>
        private static T GetDef<T>(string name) where T : Def =>
            DefDatabase<T>.GetNamedSilentFail(name) ?? throw new ArgumentException($"No {typeof(T).Name} named {name}");
    }
}
