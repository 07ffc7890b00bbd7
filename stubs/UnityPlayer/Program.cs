// Not Unity: a headless player for the game. It loads the game's assembly on the engine stand-in,
// runs frames of game time at 60 a second with scripted keyboard and mouse input, and prints what
// the game logs and, when asked, the text it draws.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

internal static class Program
{
    private sealed class InputEvent
    {
        internal float Time;
        internal string Kind;
        internal string[] Args;
    }

    private static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        float seconds = 60f;
        int seed = 0, width = 1920, height = 1080;
        var events = new List<InputEvent>();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--seconds": seconds = float.Parse(args[++i]); break;
                case "--seed": seed = int.Parse(args[++i]); break;
                case "--input": events = ReadInput(args[++i]); break;
                case "--screen":
                    string[] size = args[++i].Split('x');
                    width = int.Parse(size[0]);
                    height = int.Parse(size[1]);
                    break;
                default:
                    Console.Error.WriteLine("usage: UnityPlayer [--seconds N] [--input FILE] [--seed N] [--screen WxH]");
                    return 2;
            }
        }

        Host.Start(Assembly.Load("Assembly-CSharp"), seed, width, height);
        int frames = Mathf.RoundToInt(seconds / Host.FrameTime);
        int next = 0;
        for (int frame = 1; frame <= frames; frame++)
        {
            float now = frame * Host.FrameTime;
            bool printGui = false;
            // Events are applied in the first frame whose time reaches theirs.
            for (; next < events.Count && events[next].Time <= now + 1e-4f; next++)
            {
                InputEvent e = events[next];
                switch (e.Kind)
                {
                    case "down": Host.KeyDown(Key(e.Args[0])); break;
                    case "up": Host.KeyUp(Key(e.Args[0])); break;
                    case "tap":
                        Host.KeyDown(Key(e.Args[0]));
                        Host.KeyUp(Key(e.Args[0]));
                        break;
                    case "mouse": Host.SetMouse(float.Parse(e.Args[0]), float.Parse(e.Args[1])); break;
                    case "gui": printGui = true; break;
                }
            }
            Host.Step();
            if (!printGui) continue;
            foreach (KeyValuePair<Rect, string> text in Host.DrawnText)
            {
                Rect r = text.Key;
                Console.WriteLine($"[{now,8:F2}] gui ({r.x:F0}, {r.y:F0}, {r.width:F0}, {r.height:F0}) {text.Value}");
            }
        }
        return 0;
    }

    private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name);

    /// <summary>One event a line: "&lt;t&gt; down|up|tap &lt;KeyCode&gt;", "&lt;t&gt; mouse dx dy" or "&lt;t&gt; gui"; # starts a comment.</summary>
    private static List<InputEvent> ReadInput(string path)
    {
        var events = new List<InputEvent>();
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            events.Add(new InputEvent { Time = float.Parse(parts[0]), Kind = parts[1], Args = parts.Skip(2).ToArray() });
        }
        return events.OrderBy(e => e.Time).ToList();
    }
}
