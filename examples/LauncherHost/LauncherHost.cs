// Stand-in for the Unity player's part, and no more: it makes the launcher's GameObject, runs frames
// at the target frame rate through the engine stand-in, and turns typed lines into what a person
// would do on the screen, until the launcher quits. End of input closes the window.
//   set NAME TEXT   types TEXT into the text field NAME
//   click NAME      clicks the button NAME
//   toggle NAME     flips the toggle NAME
//   enter           presses Enter
//   print           prints each named element: its text or value, and whether it is shown and enabled
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Ralvalia;
using UnityEngine;
using UnityEngine.UIElements;

static class LauncherHost
{
    static void Main()
    {
        PlayerLoop.Start();
        var launcher = new GameObject("Launcher").AddComponent<LauncherController>();
        var root = launcher.GetComponent<UIDocument>().rootVisualElement;
        var lines = new BlockingCollection<string>();
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        while (!Application.quitting)
        {
            PlayerLoop.Step();
            if (lines.IsCompleted) Application.Quit();
            else if (lines.TryTake(out var line, 1000 / Math.Max(1, Application.targetFrameRate))) Do(root, line.Trim());
        }
        Console.WriteLine("Launcher closed.");
    }

    static void Do(VisualElement root, string line)
    {
        var words = line.Split(new[] { ' ' }, 3);
        var name = words.Length > 1 ? words[1] : null;
        switch (words[0])
        {
            case "set": root.Q<TextField>(name).value = words.Length > 2 ? words[2] : ""; break;
            case "click": root.Q<Button>(name).Click(); break;
            case "toggle": var toggle = root.Q<Toggle>(name); if (toggle.enabledInHierarchy && toggle.visible) toggle.value = !toggle.value; break;
            case "enter": root.SendEvent(new KeyDownEvent { keyCode = KeyCode.Return }); break;
            case "print": Print(root); break;
            case "": break;
            default: Console.WriteLine("? set NAME TEXT | click NAME | toggle NAME | enter | print"); break;
        }
    }

    static void Print(VisualElement root)
    {
        foreach (var element in root.Descendants().Where(e => e.name != null && e != root))
        {
            var value = element switch
            {
                TextElement text => text.text,
                TextField field => field.isPasswordField ? new string('*', field.value.Length) : field.value,
                Toggle toggle => toggle.value ? "[x]" : "[ ]",
                ProgressBar bar => bar.value.ToString("0") + "%",
                _ => element.painter2D != null ? $"painted: {element.painter2D.filled} fills, {element.painter2D.stroked} strokes" : "",
            };
            Console.WriteLine($"{element.name,-14} {(element.visible ? "shown" : "hidden"),-6} {(element.enabledInHierarchy ? "" : "disabled ")}{value.Replace("\n", " / ")}");
        }
        Console.WriteLine();
    }
}
