/*
 * Plain stand-in for the MelonLoader API that the mod calls: the mod base class and its
 * attributes, the console logger, coroutines stepped by the host each frame, and preferences kept
 * in UserData/MelonPreferences.cfg.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
    }

    /// <summary>
    /// Names the assembly's mod type, which the loader creates.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string name) { }
    }

    public static class MelonLogger
    {
        public static void Msg(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("[Warning] " + text);
        public static void Error(string text) => Console.WriteLine("[Error] " + text);
    }

    /// <summary>
    /// Runs coroutines as Unity does: to the first yield at once; after null or WaitForFixedUpdate
    /// on the next frame, after WaitForSeconds once that much of the clock has passed.
    /// </summary>
    public static class MelonCoroutines
    {
        private static readonly List<(IEnumerator Routine, float ResumeAt)> _waiting = new List<(IEnumerator, float)>();

        public static object Start(IEnumerator routine)
        {
            Advance(routine);
            return routine;
        }

        /// <summary>
        /// Called by the host once a frame, after the clock has moved on.
        /// </summary>
        public static void RunFrame()
        {
            var due = _waiting.FindAll(w => Time.realtimeSinceStartup >= w.ResumeAt);
            _waiting.RemoveAll(due.Contains);
            foreach (var w in due)
            {
                Advance(w.Routine);
            }
        }

        private static void Advance(IEnumerator routine)
        {
            if (!routine.MoveNext()) return;
            float wait = routine.Current is WaitForSeconds w ? w.seconds : 0f;
            _waiting.Add((routine, Time.realtimeSinceStartup + wait));
        }
    }

    public static class MelonPreferences
    {
        private static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            return new MelonPreferences_Category(identifier);
        }

        /// <summary>
        /// Reads every `[Category]` section of `Identifier = value` lines; no file gives none.
        /// </summary>
        internal static Dictionary<string, Dictionary<string, string>> ReadFile()
        {
            var sections = new Dictionary<string, Dictionary<string, string>>();
            if (!File.Exists(FilePath)) return sections;
            Dictionary<string, string> current = null;
            foreach (string raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = sections[line.Substring(1, line.Length - 2)] = new Dictionary<string, string>();
                }
                else if (current != null && eq > 0)
                {
                    current[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return sections;
        }

        internal static void WriteFile(Dictionary<string, Dictionary<string, string>> sections)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, sections.SelectMany(s =>
                new[] { $"[{s.Key}]" }.Concat(s.Value.Select(e => $"{e.Key} = {e.Value}")).Append(string.Empty)));
        }
    }

    public class MelonPreferences_Category
    {
        private readonly string _identifier;
        private readonly List<MelonPreferences_Entry> _entries = new List<MelonPreferences_Entry>();
        private readonly Dictionary<string, string> _saved;

        /// <summary>
        /// The category's saved values are read once, as the category is created.
        /// </summary>
        internal MelonPreferences_Category(string identifier)
        {
            _identifier = identifier;
            _saved = MelonPreferences.ReadFile().TryGetValue(identifier, out var saved) ? saved : new Dictionary<string, string>();
        }

        /// <summary>
        /// A value saved on an earlier run is read back in place of the default.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name, string description)
        {
            var entry = new MelonPreferences_Entry<T> { Identifier = identifier, Value = default_value };
            if (_saved.TryGetValue(identifier, out string text))
            {
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            _entries.Add(entry);
            return entry;
        }

        public void SaveToFile(bool printmsg)
        {
            var sections = MelonPreferences.ReadFile();
            sections[_identifier] = _entries.ToDictionary(e => e.Identifier, e => e.Text);
            MelonPreferences.WriteFile(sections);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        internal abstract string Text { get; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        internal override string Text => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// UserData under the current directory, which stands for the game's folder.
        /// </summary>
        public static string UserDataDirectory => System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "UserData");
    }
}
