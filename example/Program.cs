// The host's part and no more: the smallest world the plug-in needs, the plug-in started as BepInEx starts it,
// and frames. Each line on standard input is a key name (as in the config: G, H, J ...) pressed for one frame.
using System;
using System.IO;
using BepInEx;
using GuineaPigsAndTreats;
using UnityEngine;
using UnityEngine.InputSystem;

Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
GameHost.BuildWorld();
var loader = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(loader);
loader.AddComponent<Plugin>();
for (int i = 0; i < 90; i++) Engine.Frame();

string line;
while ((line = Console.ReadLine()) != null)
{
    if (Enum.TryParse(line.Trim(), true, out Key key) && key != Key.None)
    {
        Console.WriteLine($"> {key}");
        Keyboard.current.Press(key);
    }
    for (int i = 0; i < 30; i++) Engine.Frame();
    foreach (MenuWindow window in MenuWindow.AllActiveWindows)
    {
        Console.WriteLine($"  open: {window.GetType().Name}");
    }
}
