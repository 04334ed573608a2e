// Plays the game's part: loads the plug-in, runs a scene file and prints what each frame drew.
// usage: Example SCENE [CONFIG]   (CONFIG: the plug-in's config file in BepInEx's format)
using System;
using System.IO;

if (args.Length < 1) {
    Console.Error.WriteLine("usage: Example SCENE [CONFIG]");
    return 2;
}
Scene.Load(args.Length > 1 ? args[1] : null);
var scene = new Scene();
foreach (var line in File.ReadLines(args[0])) {
    var draws = scene.Apply(line);
    if (draws != null) foreach (var text in scene.Report(draws)) Console.WriteLine(text);
}
return 0;
