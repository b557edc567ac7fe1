// A small working replacement for the Gunfig settings-menu library (namespace Gunfiguration),
// written from the plugin's calls. There is no screen: a menu is a set of scroll-box options
// with committed and pending values, and CommitPendingValues does what closing the menu would.
// Committed values are kept in one "key=value" file per root menu under BepInEx.Paths.ConfigPath.

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Gunfiguration
{
    public class Gunfig
    {
        private class Option
        {
            internal string Key;
            internal List<string> Options;
            internal Action<string, string> Callback;
            internal string Value;
            internal string Pending;
        }

        private static readonly Dictionary<string, Gunfig> _menus = new Dictionary<string, Gunfig>();

        private readonly string _name;
        private readonly Gunfig _root;
        private readonly List<string> _labels = new List<string>();
        private readonly Dictionary<string, Gunfig> _subMenus = new Dictionary<string, Gunfig>();

        // Shared state; only the root's copies are used.
        private readonly List<Option> _options = new List<Option>();
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly Dictionary<string, List<string>> _selectable = new Dictionary<string, List<string>>();
        private Action<string, string> _onPendingValueChanged;

        private Gunfig(string name, Gunfig root)
        {
            _name = name;
            _root = root ?? this;
        }

        /// <summary>Raised with (key, value) whenever a pending value is set, on any menu of the same root.</summary>
        public event Action<string, string> OnPendingValueChanged
        {
            add { _root._onPendingValueChanged += value; }
            remove { _root._onPendingValueChanged -= value; }
        }

        public static Gunfig Get(string modName)
        {
            if (_menus.TryGetValue(modName, out Gunfig menu))
                return menu;

            menu = new Gunfig(modName, null);
            menu.Load();
            _menus[modName] = menu;
            return menu;
        }

        public Gunfig AddSubMenu(string name)
        {
            if (!_subMenus.TryGetValue(name, out Gunfig subMenu))
            {
                subMenu = new Gunfig(name, _root);
                _subMenus[name] = subMenu;
            }
            return subMenu;
        }

        public void AddLabel(string text)
        {
            _labels.Add(text);
        }

        /// <summary>The first entry of options is the default. info holds one description per option.</summary>
        public void AddScrollBox(string key, List<string> options, string label = null, Action<string, string> callback = null, List<string> info = null)
        {
            if (key == null || options == null || options.Count == 0)
                throw new ArgumentException("A scroll box needs a key and at least one option.");

            string value = options[0];
            if (_root._saved.TryGetValue(key, out string saved) && options.Contains(saved))
                value = saved;

            _root._options.RemoveAll(o => o.Key == key);
            _root._options.Add(new Option
            {
                Key = key,
                Options = new List<string>(options),
                Callback = callback,
                Value = value,
                Pending = value,
            });
        }

        /// <summary>Limits what a player can pick; code may still set any of the option's values.</summary>
        public void SetSelectableValues(string key, List<string> values)
        {
            _root._selectable[key] = values == null ? null : new List<string>(values);
        }

        public string Value(string key)
        {
            Option option = Find(key);
            return option == null ? null : option.Value;
        }

        public string GetPendingValue(string key)
        {
            Option option = Find(key);
            return option == null ? null : option.Pending;
        }

        /// <summary>Unknown keys and values that are not among the option's options are ignored.</summary>
        public void SetPendingValue(string key, string value)
        {
            Option option = Find(key);
            if (option == null || !option.Options.Contains(value))
                return;

            option.Pending = value;
            Action<string, string> handlers = _root._onPendingValueChanged;
            if (handlers != null)
                handlers(key, value);
        }

        /// <summary>What closing the menu does: commits the whole root, saves it, then runs the callbacks of changed options.</summary>
        public void CommitPendingValues()
        {
            Gunfig root = _root;
            List<Option> changed = new List<Option>();
            foreach (Option option in root._options)
            {
                if (option.Pending == option.Value)
                    continue;
                option.Value = option.Pending;
                root._saved[option.Key] = option.Value;
                changed.Add(option);
            }

            if (changed.Count == 0)
                return;

            root.Save();
            foreach (Option option in changed)
            {
                if (option.Callback != null)
                    option.Callback(option.Key, option.Value);
            }
        }

        private Option Find(string key)
        {
            return key == null ? null : _root._options.Find(o => o.Key == key);
        }

        private string FilePath()
        {
            string name = Regex.Replace(_name ?? "", @"<[^>]*>|\[/?color[^\]]*\]", "");
            StringBuilder builder = new StringBuilder();
            foreach (char c in name)
            {
                if (Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0 && "\\/:*?\"<>|".IndexOf(c) < 0)
                    builder.Append(c);
            }
            string fileName = builder.ToString().Trim();
            if (fileName.Length == 0)
                fileName = "Gunfig";
            return Path.Combine(BepInEx.Paths.ConfigPath, fileName + ".cfg");
        }

        private void Load()
        {
            string path = FilePath();
            if (!File.Exists(path))
                return;

            foreach (string line in File.ReadAllLines(path))
            {
                int split = line.IndexOf('=');
                if (split <= 0)
                    continue;
                string key = Uri.UnescapeDataString(line.Substring(0, split));
                _saved[key] = Uri.UnescapeDataString(line.Substring(split + 1));
            }
        }

        private void Save()
        {
            string path = FilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> pair in _saved)
                lines.Add(Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value));
            File.WriteAllLines(path, lines);
        }
    }

    public static class GunfigHelpers
    {
        public static string WithColor(string text, Color color)
        {
            return "[color #" + Hex(color.r) + Hex(color.g) + Hex(color.b) + "]" + text + "[/color]";
        }

        public static string Gray(string text) => WithColor(text, new Color(0.5f, 0.5f, 0.5f));
        public static string Red(string text) => WithColor(text, new Color(1f, 0f, 0f));
        public static string Green(string text) => WithColor(text, new Color(0f, 1f, 0f));
        public static string Yellow(string text) => WithColor(text, new Color(1f, 1f, 0f));
        public static string Magenta(string text) => WithColor(text, new Color(1f, 0f, 1f));

        /// <summary>Returns a new list with defaultValue first (added if absent) and the other items after it in order.</summary>
        public static List<string> WithDefault(this List<string> items, string defaultValue)
        {
            List<string> result = new List<string> { defaultValue };
            foreach (string item in items)
            {
                if (item != defaultValue)
                    result.Add(item);
            }
            return result;
        }

        private static string Hex(float channel)
        {
            int value = (int)Math.Round(Math.Max(0f, Math.Min(1f, channel)) * 255f);
            return value.ToString("X2");
        }
    }
}
