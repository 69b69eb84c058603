// The start: does BepInEx's part for Core Overhaul in a game folder (argument; default "game"). Chainloader.Start
// loads the plug-in and every plug-in DLL in <folder>/BepInEx/plugins, refuses the incompatible, and runs Awake.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using CoreOverhaul;
using HarmonyLib;

var folder = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
var loaded = Chainloader.Start(folder, typeof(CoreOverhaulPlugin).Assembly);
foreach (var refused in Chainloader.Refused) Console.WriteLine($"Refused {refused.Key}: {refused.Value}");
foreach (var info in loaded) Console.WriteLine($"Loaded {info.Metadata.Name} {info.Metadata.Version} ({info.Metadata.GUID}) from {info.Location}");
Console.WriteLine($"Config file: {Path.Combine(BepInEx.Paths.ConfigPath, CoreOverhaulPlugin.Guid + ".cfg")}");
Console.WriteLine($"Harmony patched {Harmony.GetAllPatchedMethods().Count()} methods");
