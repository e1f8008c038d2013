// Stand-in of RimWorld (Verse and RimWorld namespaces): the game, its components, ticking, saves,
// messages and the small helpers the mod calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;

namespace Verse
{
    public abstract class GameComponent : IExposable
    {
        public virtual void FinalizeInit() { }
        public virtual void GameComponentTick() { }
        public virtual void ExposeData() { }
    }

    public class TickManager
    {
        public int TicksGame;
    }

    public class Game : IExposable
    {
        public List<Map> Maps = new List<Map>();
        public List<GameComponent> components = new List<GameComponent>();
        public TickManager tickManager = new TickManager();

        /// <summary>
        /// Always the first map, unlike RimWorld, where the current map is the one being viewed.
        /// </summary>
        public Map CurrentMap => Maps.FirstOrDefault();

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>A new game: one player home map and one of each game component.</summary>
        public static Game NewGame()
        {
            Game game = new Game();
            Current.Game = game;
            game.Maps.Add(new Map());
            game.FinishInit();
            return game;
        }

        public static Game LoadGame(string name)
        {
            Game game = new Game();
            Current.Game = game;
            Scribe.LoadGame(GenFilePaths.FilePathForSavedGame(name), game);
            game.FinishInit();
            return game;
        }

        public void SaveGame(string name)
        {
            Directory.CreateDirectory(GenFilePaths.SaveDataFolderPath);
            Scribe.SaveGame(GenFilePaths.FilePathForSavedGame(name), this);
        }

        private void FinishInit()
        {
            foreach (Type t in GenTypes.AllTypes.Where(t => t.IsSubclassOf(typeof(GameComponent)) && !t.IsAbstract))
                if (!components.Any(c => c.GetType() == t)) components.Add((GameComponent)Activator.CreateInstance(t, this));
            foreach (GameComponent c in components) c.FinalizeInit();
        }

        public void DoTicks(int count)
        {
            for (int i = 0; i < count; i++)
            {
                tickManager.TicksGame++;
                foreach (GameComponent c in components) c.GameComponentTick();
            }
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref tickManager.TicksGame, "ticksGame", 0);
            Scribe_Collections.Look(ref Maps, "maps", LookMode.Deep);
            Scribe_Collections.Look(ref components, "components", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                Maps = Maps ?? new List<Map>();
                components = (components ?? new List<GameComponent>()).Where(c => c != null).ToList();
            }
        }
    }

    public static class Current
    {
        public static Game Game;
    }

    public static class Find
    {
        public static List<Map> Maps => Current.Game.Maps;
        public static Map CurrentMap => Current.Game?.CurrentMap;
        public static TickManager TickManager => Current.Game.tickManager;
        public static WindowStack WindowStack { get; } = new WindowStack();
    }

    /// <summary>Where the game's output goes; the example host and the tests read it.</summary>
    public static class Log
    {
        public static Action<string> Output = Console.WriteLine;
        public static void Message(string text) => Output(text);
        public static void Error(string text) => Output("Error: " + text);
    }

    public static class Messages
    {
        /// <summary>
        /// Only prints the text, tagged with the type's defName, to Log.Output, where RimWorld
        /// shows it on screen. historical and the look target are ignored.
        /// </summary>
        public static void Message(string text, MessageTypeDef def, bool historical = true) => Log.Output($"[{def.defName}] {text}");
        public static void Message(string text, Thing lookTarget, MessageTypeDef def, bool historical = true) => Message(text, def, historical);
    }

    /// <summary>Queued actions run once the current frame ends.</summary>
    public static class LongEventHandler
    {
        private static readonly Queue<Action> queue = new Queue<Action>();

        /// <summary>
        /// textKey and doAsynchronously are ignored, and the action waits in the queue until
        /// ExecuteQueued runs it on the calling thread. RimWorld instead runs it as a long event
        /// showing that text.
        /// </summary>
        public static void QueueLongEvent(Action action, string textKey, bool doAsynchronously, Action<Exception> exceptionHandler)
        {
            queue.Enqueue(() =>
            {
                try { action(); }
                catch (Exception ex) { if (exceptionHandler != null) exceptionHandler(ex); else Log.Error(ex.ToString()); }
            });
        }

        public static void ExecuteQueued()
        {
            while (queue.Count > 0) queue.Dequeue()();
        }
    }

    public static class GenFilePaths
    {
        /// <summary>The saves folder, a setting of the host.</summary>
        public static string SaveDataFolderPath = "saves";

        public static string FilePathForSavedGame(string name) => Path.Combine(SaveDataFolderPath, name + ".rws");

        public static IEnumerable<FileInfo> AllSavedGameFiles =>
            Directory.Exists(SaveDataFolderPath) ? new DirectoryInfo(SaveDataFolderPath).GetFiles("*.rws") : new FileInfo[0];
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);
        public static string CapitalizeFirst(this string s) => s.NullOrEmpty() ? s : char.ToUpper(s[0]) + s.Substring(1);
    }

    public static class GenCollection
    {
        public static bool NullOrEmpty<T>(this IList<T> list) => list == null || list.Count == 0;
    }
}

namespace RimWorld
{
    public static class GenDate
    {
        public const int TicksPerHour = 2500;
        public const int TicksPerDay = 60000;
        public const int DaysPerQuadrum = 15;
    }
}
