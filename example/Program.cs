// The start: does the loader's and the engine's part for the plugin, and no more.
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using VellaRa;

GameObject loaderObject = new GameObject("BepInEx_Manager");
VellaRaPlugin plugin = loaderObject.AddComponent<VellaRaPlugin>();

// The loader loads the companion mod after this plugin, so the recall guard finds it while polling.
Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SakeysPocketDverger.dll"));
EngineLoop.Run(2f);

UnityEngine.Object.DestroyImmediate(plugin);
Console.WriteLine("Plugin unloaded.");
