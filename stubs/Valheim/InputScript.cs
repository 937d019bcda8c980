// Stand-in for a player at the keyboard: reads the input script, one command a line, and plays it
// in the stand-in game, one frame a line unless the command says otherwise.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public class InputScript
{
    private readonly Dictionary<string, Action<string[]>> _commands;
    public InputScript()
    {
        _commands = new Dictionary<string, Action<string[]>>(StringComparer.Ordinal)
        {
            ["frames"] = a => Frames(Int(a, 0)),
            ["wait"] = a => Frames(Mathf.RoundToInt(Float(a, 0) / EngineLoop.FrameTime)),
        };
    }

    public void Run(TextReader input)
    {
        string line; int number = 0;
        while ((line = input.ReadLine()) != null) Execute(line, ++number);
    }

    /// <summary>Plays one line; a mistake is reported in one line and the script goes on.</summary>
    public void Execute(string line, int number = 0)
    {
        int hash = line.IndexOf('#');
        string[] words = (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        try
        {
            if (!_commands.TryGetValue(words[0], out Action<string[]> command)) throw new ScriptError("unknown command '" + words[0] + "'");
            command(words[1..]);
        }
        catch (ScriptError error) { System.Console.WriteLine($"[input] line {number}: {error.Message}"); }
    }

    private static void Frames(int count) { for (int i = 0; i < count; i++) EngineLoop.Frame(); }

    private static string Word(string[] args, int index) => index < args.Length ? args[index] : throw new ScriptError("missing argument " + (index + 1));
    private static int Int(string[] args, int index) => int.TryParse(Word(args, index), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : throw new ScriptError("'" + args[index] + "' is not a whole number");
    private static float Float(string[] args, int index) => float.TryParse(Word(args, index), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : throw new ScriptError("'" + args[index] + "' is not a number");

    private sealed class ScriptError : Exception { public ScriptError(string message) : base(message) { } }
}
