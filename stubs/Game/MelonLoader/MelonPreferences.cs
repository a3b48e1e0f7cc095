/*
 * Stand-in for MelonLoader's preferences (MelonPreferences, categories, typed entries, MelonEvent and
 * MelonEnvironment.UserDataDirectory), doing the real work so the mod's settings behave as under the loader.
 * Values live in UserData/MelonPreferences.cfg as TOML (one table per category, one key per entry); all
 * TOML parsing, conversion and writing is done by Tomlet. The file is loaded by the first CreateCategory
 * or CreateEntry, and a new entry starts with the stored value when it converts to its type, else with its
 * default. Save writes every known entry back while keeping unknown tables and keys. Poll, called by the
 * host once per frame, reloads the file when its write time changes and pushes changed values into the
 * entries (firing OnEntryValueChanged). Reset forgets everything so tests can start over in one process.
 */

using System.Globalization;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}

namespace MelonLoader
{
    public class MelonEvent<T1, T2>
    {
        private readonly List<Action<T1, T2>> subscribers = new List<Action<T1, T2>>();

        public void Subscribe(Action<T1, T2> action)
        {
            if (action != null)
                subscribers.Add(action);
        }

        public void Invoke(T1 arg1, T2 arg2)
        {
            foreach (var action in subscribers.ToArray())
                action(arg1, arg2);
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> categories = new List<MelonPreferences_Category>();
        private static TomlDocument document;
        private static bool loaded;
        private static DateTime lastWriteUtc;

        private static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name)
        {
            EnsureLoaded();
            var existing = categories.Find(c => c.Identifier == identifier);
            if (existing != null)
                return existing;
            var category = new MelonPreferences_Category(identifier, display_name);
            categories.Add(category);
            return category;
        }

        public static void Save()
        {
            EnsureLoaded();
            string path = FilePath;
            // Pick up edits to unknown tables/keys made since the last load; a broken file is overwritten.
            document = TryRead(path) ?? document ?? TomlDocument.CreateEmpty();
            foreach (var category in categories)
            {
                if (!document.TryGetValue(category.Identifier, out var value) || value is not TomlTable table)
                {
                    table = new TomlTable();
                    document.PutValue(category.Identifier, table);
                }
                table.ForceNoInline = true;
                foreach (var entry in category.Entries)
                    table.PutValue(entry.Identifier, entry.ToToml());
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, document.SerializedValue);
            lastWriteUtc = File.GetLastWriteTimeUtc(path);
        }

        public static void Poll()
        {
            if (!loaded)
                return;
            DateTime writeUtc = File.GetLastWriteTimeUtc(FilePath);
            if (writeUtc == lastWriteUtc)
                return;
            lastWriteUtc = writeUtc;
            var fresh = TryRead(FilePath);
            if (fresh == null)
                return;
            document = fresh;
            foreach (var category in categories)
            {
                foreach (var entry in category.Entries)
                {
                    if (TryGetStored(category.Identifier, entry.Identifier, out var value))
                        entry.LoadFromToml(value);
                }
            }
        }

        public static void Reset()
        {
            categories.Clear();
            document = null;
            loaded = false;
            lastWriteUtc = default;
        }

        internal static bool TryGetStored(string category, string identifier, out TomlValue value)
        {
            value = null;
            return document != null
                && document.TryGetValue(category, out var table)
                && table is TomlTable t
                && t.TryGetValue(identifier, out value);
        }

        internal static void EnsureLoaded()
        {
            if (loaded)
                return;
            loaded = true;
            // Read the time before the content: a write in between shows up as a change at the next Poll.
            lastWriteUtc = File.GetLastWriteTimeUtc(FilePath);
            document = TryRead(FilePath);
        }

        // Null when the file is missing or cannot be read or parsed.
        private static TomlDocument TryRead(string path)
        {
            try
            {
                return File.Exists(path) ? new TomlParser().Parse(File.ReadAllText(path)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public class MelonPreferences_Category
    {
        public string Identifier { get; }
        public string DisplayName { get; }
        public List<MelonPreferences_Entry> Entries { get; } = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier, string display_name)
        {
            Identifier = identifier;
            DisplayName = display_name ?? identifier;
        }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            MelonPreferences.EnsureLoaded();
            var existing = Entries.Find(e => e.Identifier == identifier);
            if (existing != null)
            {
                return existing as MelonPreferences_Entry<T>
                    ?? throw new InvalidOperationException($"Entry {Identifier}.{identifier} already exists with another type.");
            }
            var entry = new MelonPreferences_Entry<T>(identifier, default_value, display_name, description);
            if (MelonPreferences.TryGetStored(Identifier, identifier, out var stored))
                entry.LoadFromToml(stored);
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        public string DisplayName { get; protected set; }
        public string Description { get; protected set; }

        internal abstract TomlValue ToToml();

        // Sets the value from a stored TOML value when it converts to the entry's type; otherwise ignores it.
        internal abstract void LoadFromToml(TomlValue value);
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        private T value;

        public T DefaultValue { get; }
        public MelonEvent<T, T> OnEntryValueChanged { get; } = new MelonEvent<T, T>();

        internal MelonPreferences_Entry(string identifier, T default_value, string display_name, string description)
        {
            Identifier = identifier;
            DisplayName = display_name ?? identifier;
            Description = description;
            DefaultValue = default_value;
            value = default_value;
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                    return;
                T old = this.value;
                this.value = value;
                OnEntryValueChanged.Invoke(old, value);
            }
        }

        internal override TomlValue ToToml()
        {
            // Go through the float's shortest text so 0.1f is written as 0.1, not 0.10000000149011612.
            if (value is float f)
                return new TomlDouble(double.Parse(f.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
            if (value == null)
                return new TomlString("");
            return TomletMain.ValueFrom(value);
        }

        internal override void LoadFromToml(TomlValue stored)
        {
            // Tomlet would turn a table into a string like "Table (2 entries)" and wrap an oversized int.
            if (stored is TomlTable || stored is TomlArray)
                return;
            if (typeof(T) == typeof(int) && stored is TomlLong l && (l.Value < int.MinValue || l.Value > int.MaxValue))
                return;
            try
            {
                Value = TomletMain.To<T>(stored);
            }
            catch (Exception)
            {
                // A stored value of the wrong type keeps the current value.
            }
        }
    }
}
