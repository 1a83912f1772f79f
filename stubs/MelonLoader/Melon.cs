// Stand-in for the mod loader's API: the mod base class and its attributes, logging to standard
// output, Il2Cpp type registration, and preferences kept in UserData/MelonPreferences.cfg (TOML).
using System;
using System.Collections.Generic;
using System.IO;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; Name = name; Version = version; Author = author; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonGameAttribute : Attribute
    {
        public string Developer { get; }
        public string Name { get; }
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
    }

    /// <summary>
    /// Nothing reads this attribute in this stub. MelonLoader registers classes that carry it with
    /// Il2Cpp when it loads the mod.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterTypeInIl2Cpp : Attribute { }

    public class MelonLogger
    {
        public static void Msg(string s) => Write(null, s);
        public static void Error(string s) => Write(null, "ERROR: " + s);
        /// <summary>
        /// This stub writes only to standard output, with no timestamp and no log file. MelonLoader
        /// also stamps each line with the time and writes it to its log file.
        /// </summary>
        internal static void Write(string section, string s)
        {
            lock (Console.Out) Console.Out.WriteLine(section == null ? s : $"[{section}] {s}");
        }

        public class Instance
        {
            readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string s) => Write(_name, s);
        }
    }

    public abstract class MelonMod
    {
        public MelonInfoAttribute Info { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; } = new("Mod");
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }

        /// <summary>What the loader does for each mod assembly: read MelonInfo, create the mod, name its log.</summary>
        public static MelonMod Create(System.Reflection.Assembly asm)
        {
            var info = (MelonInfoAttribute)Attribute.GetCustomAttribute(asm, typeof(MelonInfoAttribute));
            if (info == null || !typeof(MelonMod).IsAssignableFrom(info.SystemType)) return null;
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            return mod;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public override object BoxedValue { get => Value; set => Value = (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
    }

    public class MelonPreferences_Category
    {
        public string Identifier { get; internal set; }
        internal readonly List<MelonPreferences_Entry> Entries = new();

        /// <summary>
        /// This stub ignores display_name. MelonLoader keeps it as the entry's display name.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            var e = new MelonPreferences_Entry<T> { Identifier = identifier, Description = description, Value = default_value };
            // A value saved by an earlier run wins over the default.
            if (MelonPreferences.Saved(Identifier, identifier) is object saved)
                try { e.BoxedValue = saved; } catch (Exception) { }
            Entries.Add(e);
            return e;
        }
    }

    public static class MelonPreferences
    {
        static readonly List<MelonPreferences_Category> _cats = new();
        static TomlDocument _file;
        public static string FilePath => Path.Combine("UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var c = _cats.Find(x => x.Identifier == identifier);
            if (c == null) _cats.Add(c = new MelonPreferences_Category { Identifier = identifier });
            return c;
        }

        internal static object Saved(string category, string key)
        {
            if (_file == null && File.Exists(FilePath))
                try { _file = TomlParser.ParseFile(FilePath); }
                catch (Exception e) { MelonLogger.Error("preferences file unreadable: " + e.Message); }
            if (_file == null || !_file.ContainsKey(category) || _file.GetValue(category) is not TomlTable t || !t.ContainsKey(key)) return null;
            return t.GetValue(key) switch
            {
                TomlBoolean b => b.Value,
                TomlLong l => l.Value,
                TomlDouble d => d.Value,
                TomlString s => s.Value,
                _ => null,
            };
        }

        /// <summary>Writes every category and entry, keeping other categories already in the file.</summary>
        public static void Save()
        {
            Saved("", "");
            var doc = _file ?? TomlDocument.CreateEmpty();
            foreach (var c in _cats)
            {
                var t = new TomlTable();
                foreach (var e in c.Entries)
                    t.PutValue(e.Identifier, e.BoxedValue switch
                    {
                        bool b => TomlBoolean.ValueOf(b),
                        // Through its shortest text, so 1.65 is saved as 1.65.
                        float f => new TomlDouble(double.Parse(f.ToString("R", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture)),
                        double d => new TomlDouble(d),
                        int i => new TomlLong(i),
                        _ => new TomlString(e.BoxedValue?.ToString() ?? ""),
                    });
                doc.PutValue(c.Identifier, t);
            }
            _file = doc;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, doc.SerializedValue);
        }
    }
}
