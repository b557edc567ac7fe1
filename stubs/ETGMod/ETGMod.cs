// Stand-in for the game's modding API (ETGMod): the resources folder, the string database, the
// console (commands, descriptions, its SGUI output list and input) and the main behaviour that waits
// for the game's GameManager.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SGUI;
using UnityEngine;

public static class ETGMod
{
    public static string ResourcesDirectory;

    public static class Databases
    {
        public static readonly StringDatabase Strings = new StringDatabase();
    }

    public class StringDatabase
    {
        public readonly StringTable Core = new StringTable();
    }

    public class StringTable
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        public void Set(string key, string value) => _values[key] = value;
        public string Get(string key) => _values.TryGetValue(key, out var v) ? v : key;
    }
}

public class ConsoleCommandGroup
{
    readonly Action<string[]> _action;
    readonly Dictionary<string, Action<string[]>> _units = new Dictionary<string, Action<string[]>>();
    readonly Dictionary<string, ConsoleCommandGroup> _groups = new Dictionary<string, ConsoleCommandGroup>();

    public ConsoleCommandGroup(Action<string[]> action = null) { _action = action; }

    public ConsoleCommandGroup AddUnit(string name, Action<string[]> action)
    {
        _units[name] = action;
        return this;
    }

    public ConsoleCommandGroup AddGroup(string name, Action<string[]> action)
    {
        var g = new ConsoleCommandGroup(action);
        _groups[name] = g;
        return g;
    }

    /// <summary>Runs words[0] as a unit or group of this group, with the rest as arguments.</summary>
    internal bool Run(string[] words)
    {
        if (words.Length == 0) { _action?.Invoke(words); return _action != null; }
        var rest = words.Skip(1).ToArray();
        if (_units.TryGetValue(words[0], out var unit)) { unit(rest); return true; }
        if (_groups.TryGetValue(words[0], out var group))
        {
            if (rest.Length > 0 && (group._units.ContainsKey(rest[0]) || group._groups.ContainsKey(rest[0]))) return group.Run(rest);
            group._action?.Invoke(rest);
            return true;
        }
        return false;
    }
}

public class ETGModConsole : MonoBehaviour
{
    public static ETGModConsole Instance { get; private set; }
    public static ConsoleCommandGroup Commands = new ConsoleCommandGroup();
    public static Dictionary<string, string> CommandDescriptions = new Dictionary<string, string>();

    /// <summary>GUI[0] is the output list, GUI[1] the input field.</summary>
    public SGroup GUI { get; private set; }

    void Awake()
    {
        Instance = this;
        GUI = new SGroup { AutoLayout = g => g.AutoLayoutVertical };
        var output = new SGroup { AutoLayout = g => g.AutoLayoutVertical };
        output.ChildAdded = Print;
        GUI.Children.Add(output);
        GUI.Children.Add(new STextField());
    }

    void Update() => GUI?.Update();

    static void Print(SElement row)
    {
        // Each row added to the output list is printed to standard output with its color tags
        // removed. The game's console shows rows in its window instead of writing them out.
        var text = System.Text.RegularExpressions.Regex.Replace(row.GetText(), "</?color[^>]*>", "");
        if (!string.IsNullOrWhiteSpace(text)) System.Console.WriteLine(text);
    }

    public static void Log(string text) => Log(text, false);
    public static void Log(string text, bool debuglog)
    {
        if (Instance?.GUI != null) Instance.GUI[0].Children.Add(new SLabel(text ?? ""));
        else System.Console.WriteLine(text);
    }

    /// <summary>Runs a typed line as the console does: the first word picks the unit or group.</summary>
    public static void RunCommand(string line)
    {
        var words = (line ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        Log("> " + line);
        if (!Commands.Run(words)) Log("Command not found: " + words[0]);
    }
}

public class ETGModMainBehaviour : MonoBehaviour
{
    public static ETGModMainBehaviour Instance { get; private set; }

    void Awake() => Instance = this;

    /// <summary>Calls back once the game's GameManager has started.</summary>
    public static void WaitForGameManagerStart(Action<GameManager> callback)
    {
        if (GameManager.HasInstance && GameManager.Instance.started) { callback(GameManager.Instance); return; }
        Instance.StartCoroutine(WaitThenCall(callback));
    }

    static IEnumerator WaitThenCall(Action<GameManager> callback)
    {
        while (!GameManager.HasInstance || !GameManager.Instance.started) yield return null;
        callback(GameManager.Instance);
    }
}
