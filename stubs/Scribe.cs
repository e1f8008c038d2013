// Stand-in of RimWorld's saving system (Verse.Scribe): an XML tree written and read in the game's
// passes. Values equal to their default are not written; a load runs LoadingVars, then
// ResolvingCrossRefs and PostLoadInit on every object that was loaded deep.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Verse
{
    public interface IExposable { void ExposeData(); }

    public interface ILoadReferenceable { string GetUniqueLoadID(); }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }

    public enum LookMode { Value, Deep, Reference }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XmlElement curNode;
        private static XmlDocument doc;
        private static readonly List<KeyValuePair<IExposable, XmlElement>> loaded = new List<KeyValuePair<IExposable, XmlElement>>();
        private static readonly Dictionary<string, ILoadReferenceable> references = new Dictionary<string, ILoadReferenceable>();

        /// <summary>Writes savegame/meta and savegame/game, the game exposing itself under game.</summary>
        public static void SaveGame(string path, IExposable game)
        {
            doc = new XmlDocument();
            XmlElement root = doc.CreateElement("savegame");
            doc.AppendChild(root);
            // meta gets only a fixed gameVersion, whereas RimWorld's meta also lists the active
            // mods.
            root.AppendChild(doc.CreateElement("meta")).AppendChild(doc.CreateElement("gameVersion")).InnerText = "stand-in";
            mode = LoadSaveMode.Saving;
            try { SaveDeep(game, root, "game"); doc.Save(path); }
            finally { mode = LoadSaveMode.Inactive; }
        }

        public static void LoadGame(string path, IExposable game)
        {
            XmlDocument file = new XmlDocument();
            file.Load(path);
            loaded.Clear();
            references.Clear();
            try
            {
                mode = LoadSaveMode.LoadingVars;
                Expose(game, file.DocumentElement["game"]);
                foreach (LoadSaveMode pass in new[] { LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    foreach (var pair in loaded.ToList()) WithNode(pair.Value, pair.Key.ExposeData);
                }
            }
            finally { mode = LoadSaveMode.Inactive; loaded.Clear(); references.Clear(); }
        }

        private static void WithNode(XmlElement node, Action action)
        {
            XmlElement parent = curNode;
            curNode = node;
            try { action(); } finally { curNode = parent; }
        }

        private static void Expose(IExposable obj, XmlElement node)
        {
            loaded.Add(new KeyValuePair<IExposable, XmlElement>(obj, node));
            WithNode(node, obj.ExposeData);
            if (obj is ILoadReferenceable r) references[r.GetUniqueLoadID()] = r;
        }

        internal static XmlElement Child(string label) => curNode?[label];

        internal static XmlElement Write(XmlElement parent, string label, string text = null)
        {
            XmlElement el = (XmlElement)parent.AppendChild(doc.CreateElement(label));
            if (text != null) el.InnerText = text;
            return el;
        }

        internal static void SaveDeep(IExposable obj, XmlElement parent, string label, Type declared = null)
        {
            XmlElement el = Write(parent, label);
            if (obj == null) { el.SetAttribute("IsNull", "True"); return; }
            if (declared != null && obj.GetType() != declared) el.SetAttribute("Class", obj.GetType().FullName);
            WithNode(el, obj.ExposeData);
        }

        /// <summary>Objects are made through their parameterless constructor, game components through (Game).</summary>
        internal static object LoadDeep(XmlElement node, Type declared)
        {
            if (node.GetAttribute("IsNull") == "True") return null;
            string cls = node.GetAttribute("Class");
            Type type = cls.Length > 0 ? GenTypes.GetTypeInAnyAssembly(cls) : declared;
            if (type == null) { Log.Error("Could not find class " + cls); return null; }
            object obj = type.GetConstructor(new[] { typeof(Game) }) != null
                ? Activator.CreateInstance(type, Current.Game)
                : Activator.CreateInstance(type, true);
            Expose((IExposable)obj, node);
            return obj;
        }

        internal static string ToText(object value) =>
            value is float f ? f.ToString("R", CultureInfo.InvariantCulture)
            : value is IFormattable fm ? fm.ToString(null, CultureInfo.InvariantCulture) : value.ToString();

        internal static object FromText(string text, Type type) =>
            type == typeof(string) ? text
            : type.IsEnum ? Enum.Parse(type, text, true)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

        internal static string RefText(ILoadReferenceable r) => r == null ? "null" : r.GetUniqueLoadID();

        internal static T Resolve<T>(string id) where T : class
        {
            if (id == "null") return null;
            if (references.TryGetValue(id, out ILoadReferenceable r)) return r as T;
            Log.Error("Could not resolve reference " + id);
            return null;
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default(T))
        {
            if (Scribe.mode == LoadSaveMode.Saving && !Equals(value, defaultValue) && value != null)
                Scribe.Write(Scribe.curNode, label, Scribe.ToText(value));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement node = Scribe.Child(label);
                value = node == null ? defaultValue : (T)Scribe.FromText(node.InnerText, typeof(T));
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving && value != null) Scribe.Write(Scribe.curNode, label, value.defName);
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement node = Scribe.Child(label);
                value = node == null ? null : DefDatabase<T>.GetNamedSilentFail(node.InnerText);
                if (node != null && value == null) Log.Error($"Could not load {typeof(T).Name} {node.InnerText}");
            }
        }
    }

    public static class Scribe_References
    {
        /// <summary>
        /// saveDestroyedThings is ignored; RimWorld uses it to decide whether a reference to a
        /// destroyed thing is saved.
        /// </summary>
        public static void Look<T>(ref T refee, string label, bool saveDestroyedThings = false) where T : class, ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving && refee != null) Scribe.Write(Scribe.curNode, label, refee.GetUniqueLoadID());
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                XmlElement node = Scribe.Child(label);
                refee = node == null ? null : Scribe.Resolve<T>(node.InnerText);
            }
        }
    }

    public static class Scribe_Collections
    {
        /// <summary>
        /// lookMode is ignored, and every item is saved and loaded deep as an IExposable. In
        /// RimWorld, Value, Def and Reference lists store plain values, defNames or load IDs
        /// instead.
        /// </summary>
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Deep)
        {
            if (Scribe.mode == LoadSaveMode.Saving && list != null)
            {
                XmlElement el = Scribe.Write(Scribe.curNode, label);
                foreach (T item in list) Scribe.SaveDeep((IExposable)item, el, "li", typeof(T));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement node = Scribe.Child(label);
                list = node?.ChildNodes.OfType<XmlElement>().Select(li => (T)Scribe.LoadDeep(li, typeof(T))).ToList();
            }
        }

        /// <summary>Reference keys can't be loaded without the working lists of the other overload.</summary>
        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
        {
            List<K> keysWorkingList = null;
            List<V> valuesWorkingList = null;
            if (keyLookMode == LookMode.Reference && Scribe.mode != LoadSaveMode.Saving)
            {
                if (Scribe.mode == LoadSaveMode.LoadingVars) Log.Error($"Dictionary {label} has reference keys and needs working lists to load.");
                dict = null;
                return;
            }
            Look(ref dict, label, keyLookMode, valueLookMode, ref keysWorkingList, ref valuesWorkingList);
        }

        /// <summary>Keys and values go in two parallel lists; references are resolved in ResolvingCrossRefs.</summary>
        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode,
            ref List<K> keysWorkingList, ref List<V> valuesWorkingList)
        {
            bool refs = keyLookMode == LookMode.Reference || valueLookMode == LookMode.Reference;
            if (Scribe.mode == LoadSaveMode.Saving && dict != null)
            {
                XmlElement el = Scribe.Write(Scribe.curNode, label);
                XmlElement keys = Scribe.Write(el, "keys"), values = Scribe.Write(el, "values");
                foreach (var pair in dict)
                {
                    Scribe.Write(keys, "li", Text(pair.Key, keyLookMode));
                    Scribe.Write(values, "li", Text(pair.Value, valueLookMode));
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars || (refs && Scribe.mode == LoadSaveMode.ResolvingCrossRefs))
            {
                XmlElement node = Scribe.Child(label);
                dict = node == null ? null : new Dictionary<K, V>();
                if (node == null || (refs && Scribe.mode == LoadSaveMode.LoadingVars)) return;
                keysWorkingList = node["keys"].ChildNodes.OfType<XmlElement>().Select(li => (K)Item(li.InnerText, typeof(K), keyLookMode)).ToList();
                valuesWorkingList = node["values"].ChildNodes.OfType<XmlElement>().Select(li => (V)Item(li.InnerText, typeof(V), valueLookMode)).ToList();
                for (int i = 0; i < keysWorkingList.Count; i++)
                    if (keysWorkingList[i] != null) dict[keysWorkingList[i]] = valuesWorkingList[i];
            }
        }

        private static string Text(object item, LookMode mode) =>
            mode == LookMode.Reference ? Scribe.RefText((ILoadReferenceable)item) : Scribe.ToText(item);

        private static object Item(string text, Type type, LookMode mode) =>
            mode == LookMode.Reference ? Scribe.Resolve<object>(text) : Scribe.FromText(text, type);
    }
}
