// The start, doing the host's part: BepInEx's config folder, the plug-in loaded by the BepInEx
// stand-in, the game's prefabs and world, then each typed line handed to the game's console.
using System;
using System.IO;
using System.Reflection;

BepInEx.Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
BepInEx.Bootstrap.Chainloader.Load(Assembly.Load("BurgerHouse"));
TinyWorld.Load();

string line;
while ((line = System.Console.ReadLine()) != null)
{
    Console.instance.TryRunCommand(line);
}
