// Stand-in of RimWorld's start-up (Verse): loads the game's defs and a mod's folder (About, Defs,
// Patches, Assemblies), then runs the [StaticConstructorOnStartup] static constructors.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public static class GenTypes
    {
        public static readonly List<Assembly> Assemblies = new List<Assembly> { typeof(Def).Assembly };

        public static IEnumerable<Type> AllTypes => Assemblies.SelectMany(a => a.GetTypes());

        public static Type GetTypeInAnyAssembly(string name) =>
            AllTypes.FirstOrDefault(t => t.FullName == name) ?? AllTypes.FirstOrDefault(t => t.Name == name);
    }

    public static class PlayDataLoader
    {
        private static bool loaded;

        /// <summary>The game's own data, shipped beside this assembly.</summary>
        public static string GameDataFolder => Path.Combine(Path.GetDirectoryName(new Uri(typeof(Def).Assembly.CodeBase).LocalPath), "Data");

        /// <summary>Loads the game and one mod as the game does, once per process.</summary>
        public static void LoadAllPlayData(string modFolder)
        {
            if (loaded) return;
            loaded = true;
            string modName = XmlText(Path.Combine(modFolder, "About", "About.xml"), "ModMetaData/name");
            foreach (string dll in Directory.GetFiles(Path.Combine(modFolder, "Assemblies"), "*.dll"))
            {
                string name = AssemblyName.GetAssemblyName(dll).Name;
                Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(dll);
                if (!GenTypes.Assemblies.Contains(asm)) GenTypes.Assemblies.Add(asm);
            }

            XmlDocument defs = new XmlDocument();
            defs.AppendChild(defs.CreateElement("Defs"));
            foreach (string folder in new[] { Path.Combine(GameDataFolder, "Defs"), Path.Combine(modFolder, "Defs") })
                foreach (string file in XmlFiles(folder))
                    foreach (XmlNode node in Load(file).DocumentElement.ChildNodes)
                        if (node is XmlElement) defs.DocumentElement.AppendChild(defs.ImportNode(node, true));
            foreach (string file in XmlFiles(Path.Combine(modFolder, "Patches")))
                foreach (XmlElement op in Load(file).DocumentElement.ChildNodes.OfType<XmlElement>())
                    ApplyPatch(defs, op);

            LoadDefs(defs.DocumentElement.ChildNodes.OfType<XmlElement>().ToList());
            ThingDefOf.Human = DefDatabase<ThingDef>.GetNamedSilentFail("Human");
            Log.Message("Loaded mod: " + modName);

            foreach (Type t in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
        }

        private static IEnumerable<string> XmlFiles(string folder) =>
            Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f) : Enumerable.Empty<string>();

        private static XmlDocument Load(string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            return doc;
        }

        private static string XmlText(string file, string xpath) => Load(file).SelectSingleNode(xpath)?.InnerText;

        /// <summary>PatchOperationAdd appends its value's children to each node its xpath selects.</summary>
        private static void ApplyPatch(XmlDocument defs, XmlElement op)
        {
            string opClass = op.GetAttribute("Class");
            // Any Class other than PatchOperationAdd is logged and skipped. RimWorld also runs
            // operations such as PatchOperationRemove, PatchOperationReplace and
            // PatchOperationSequence.
            if (opClass != "PatchOperationAdd") { Log.Error("Unsupported patch operation: " + opClass); return; }
            XmlNodeList targets = defs.SelectNodes(op["xpath"].InnerText);
            if (targets.Count == 0) Log.Error("Patch operation matched nothing: " + op["xpath"].InnerText);
            foreach (XmlNode target in targets)
                foreach (XmlNode child in op["value"].ChildNodes)
                    target.AppendChild(defs.ImportNode(child, true));
        }

        /// <summary>Creates every def first, so that fields naming other defs resolve in the second pass.</summary>
        private static void LoadDefs(List<XmlElement> nodes)
        {
            var made = new List<KeyValuePair<Def, XmlElement>>();
            // Abstract and ParentName attributes are not read, so every element becomes a def.
            // RimWorld inherits fields from the named parent and makes no def of an abstract one.
            foreach (XmlElement node in nodes)
            {
                Type type = GenTypes.GetTypeInAnyAssembly(node.Name);
                if (type == null || !typeof(Def).IsAssignableFrom(type)) { Log.Error("Unknown def type: " + node.Name); continue; }
                Def def = (Def)Activator.CreateInstance(type);
                def.defName = node["defName"]?.InnerText;
                typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new object[] { def });
                made.Add(new KeyValuePair<Def, XmlElement>(def, node));
            }
            foreach (var pair in made) FillFields(pair.Key, pair.Value);
        }

        private static void FillFields(object obj, XmlElement node)
        {
            foreach (XmlElement child in node.ChildNodes.OfType<XmlElement>())
            {
                FieldInfo field = obj.GetType().GetField(child.Name, BindingFlags.Public | BindingFlags.Instance);
                if (field == null) { Log.Error($"{obj.GetType().Name} has no field {child.Name}"); continue; }
                field.SetValue(obj, Convert(child, field.FieldType));
            }
        }

        private static object Convert(XmlElement node, Type type)
        {
            string text = node.InnerText.Trim();
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type.IsPrimitive) return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            if (type == typeof(Type)) return GenTypes.GetTypeInAnyAssembly(text);
            if (typeof(Def).IsAssignableFrom(type))
            {
                object def = typeof(DefDatabase<>).MakeGenericType(type).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { text });
                if (def == null) Log.Error($"Could not resolve {type.Name} {text}");
                return def;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (XmlElement li in node.ChildNodes.OfType<XmlElement>()) list.Add(Convert(li, type.GetGenericArguments()[0]));
                return list;
            }
            object obj = Activator.CreateInstance(type);
            FillFields(obj, node);
            return obj;
        }
    }
}
