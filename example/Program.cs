// The start: loads the paint plugin from its DLL through the loader stand-in, builds the default
// world of the game stand-in, then plays the input script (FILE, or standard input).
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;

string game = "game", file = null;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--game" && i + 1 < args.Length) game = args[++i];
    else file = args[i];
}
Chainloader.Start(game, Path.Combine(AppContext.BaseDirectory, "NaturalPaint.dll"));
World.CreateDefault();
// The script's other players run the same plugin, so they write a piece's paint under its keys.
int Key(string name) => (int)typeof(NaturalPaintPlugin).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
var script = new InputScript { PaintKey = Key("PaintHash"), OpacityKey = Key("CrystalOpacityHash") };
using TextReader input = file == null ? System.Console.In : File.OpenText(file);
script.Run(input);
