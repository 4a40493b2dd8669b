// Stand-in for MelonLoader (the mod loader is not here): melons, their attributes, the logger and the
// preferences file UserData/MelonPreferences.cfg, written by Save and read back by entries created later.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// The folder here is under the process's working directory; MelonLoader puts UserData
        /// under the game's root directory.
        /// </summary>
        public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// The download link is accepted but never stored; MelonLoader keeps it on the attribute.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
    }

    public abstract class MelonBase
    {
        private static readonly List<MelonBase> Registered = new List<MelonBase>();

        public static IReadOnlyList<MelonBase> RegisteredMelons => Registered;

        public MelonInfoAttribute Info { get; private set; }
        public MelonLogger.Instance LoggerInstance { get; private set; }
        public HarmonyLib.Harmony HarmonyInstance { get; private set; }

        // What the loader does for each melon it finds: give it its info, logger and Harmony, and list it.
        public void Register(MelonInfoAttribute info)
        {
            Info = info;
            LoggerInstance = new MelonLogger.Instance(info.Name);
            HarmonyInstance = new HarmonyLib.Harmony(info.Name);
            Registered.Add(this);
        }

        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
    }

    public abstract class MelonMod : MelonBase { }

    public static class MelonLogger
    {
        public static void Msg(string text) => Console.WriteLine("[MelonLoader] " + text);
        public static void Warning(string text) => Console.WriteLine("[MelonLoader] [WARNING] " + text);

        public class Instance
        {
            private readonly string name;
            public Instance(string name) { this.name = name; }
            public void Msg(string text) => Console.WriteLine("[" + name + "] " + text);
            public void Warning(string text) => Console.WriteLine("[" + name + "] [WARNING] " + text);
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        private static Dictionary<string, Dictionary<string, string>> saved;

        public static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName = null)
        {
            MelonPreferences_Category category = Categories.FirstOrDefault(c => c.Identifier == identifier);
            if (category != null) return category;
            category = new MelonPreferences_Category(identifier);
            Categories.Add(category);
            return category;
        }

        // Writes every category, one [section] each, one line an entry.
        public static void Save()
        {
            // The file is written as plain "key = value" lines under [category] headers, with
            // strings in escaped quotes; MelonLoader writes this file as TOML.
            StringBuilder text = new StringBuilder();
            foreach (MelonPreferences_Category category in Categories)
            {
                text.Append('[').Append(category.Identifier).Append("]\n");
                foreach (MelonPreferences_Entry entry in category.Entries)
                    text.Append(entry.Identifier).Append(" = ").Append(entry.ToText()).Append('\n');
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, text.ToString());
            saved = null;
        }

        internal static string SavedText(string category, string entry)
        {
            if (saved == null)
            {
                saved = new Dictionary<string, Dictionary<string, string>>();
                if (File.Exists(FilePath))
                {
                    Dictionary<string, string> section = null;
                    foreach (string raw in File.ReadAllLines(FilePath))
                    {
                        string line = raw.Trim();
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = new Dictionary<string, string>();
                            saved[line.Substring(1, line.Length - 2)] = section;
                        }
                        else if (section != null && line.Contains(" = "))
                        {
                            int at = line.IndexOf(" = ", StringComparison.Ordinal);
                            section[line.Substring(0, at)] = line.Substring(at + 3);
                        }
                    }
                }
            }
            return saved.TryGetValue(category, out Dictionary<string, string> values) && values.TryGetValue(entry, out string value) ? value : null;
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        public string Identifier { get; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null)
        {
            MelonPreferences_Entry<T> entry = new MelonPreferences_Entry<T>(identifier, default_value);
            string text = MelonPreferences.SavedText(Identifier, identifier);
            if (text != null) entry.FromText(text);
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        internal abstract string ToText();
        internal abstract void FromText(string text);
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T defaultValue)
        {
            Identifier = identifier;
            Value = defaultValue;
        }

        public T Value { get; set; }

        internal override string ToText()
        {
            object v = Value;
            switch (v)
            {
                case string s: return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return v?.ToString() ?? "";
            }
        }

        internal override void FromText(string text)
        {
            try
            {
                if (typeof(T) == typeof(string))
                {
                    string s = text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\"") ? text.Substring(1, text.Length - 2) : text;
                    Value = (T)(object)s.Replace("\\\"", "\"").Replace("\\\\", "\\");
                }
                else
                {
                    Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
                // A value that does not read keeps the default, as the loader does.
            }
        }
    }
}
