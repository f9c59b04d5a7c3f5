// The host's part and no more: the smallest world the plug-in needs, the plug-in started as BepInEx starts it,
// and frames. Each line on standard input is a key name (as in the config: G, H, J ...) pressed for one frame,
// or "click <label>": the first visible button with that label clicked as the mouse does.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using GuineaPigsAndTreats;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
GameHost.BuildWorld();
var loader = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(loader);
loader.AddComponent<Plugin>();
for (int i = 0; i < 90; i++) Engine.Frame();

string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.StartsWith("click ", StringComparison.OrdinalIgnoreCase))
    {
        string label = line.Substring(6).Trim();
        Button button = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.InstanceID)
            .FirstOrDefault(b => b.GetComponentInChildren<TMP_Text>()?.text == label);
        if (button == null)
        {
            Console.WriteLine($"  no button {label}");
        }
        else
        {
            // The pointer over the button's centre, the left button down for one frame.
            var corners = new Vector3[4];
            ((RectTransform)button.transform).GetWorldCorners(corners);
            Console.WriteLine($"> click {label}");
            Mouse.current.SetPosition((corners[0] + corners[2]) * 0.5f);
            Mouse.current.Press(0);
        }
    }
    else if (Enum.TryParse(line.Trim(), true, out Key key) && key != Key.None)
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
