// Stand-in for the Unity player: builds scene 0, runs the frames and reads the typed commands (see README).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Program
{
    const int Settle = 10;

    public static int Main()
    {
        Scenes.Register();
        EngineHost.LoadFirstScene();
        var interactive = !Console.IsInputRedirected;
        var lines = new System.Collections.Concurrent.BlockingCollection<string>();
        new System.Threading.Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        // Unlike the Unity player, frames wait on input here. Interactively, one frame runs each
        // time no command arrives within about 33 ms. With redirected input, frames run only
        // inside commands (frames, or the settling after an action), and the end of input ends the
        // session.
        while (!EngineHost.QuitRequested)
        {
            string line;
            if (interactive)
            {
                if (lines.IsCompleted)
                    break;
                if (!lines.TryTake(out line, 33))
                {
                    EngineHost.Frame();
                    continue;
                }
            }
            else if (!lines.TryTake(out line, -1))
                break;
            if (!Run(line.Trim()))
                break;
        }
        return 0;
    }

    // One command; false ends the session.
    public static bool Run(string line)
    {
        var parts = Tokens(line);
        if (parts.Count == 0 || parts[0].StartsWith("#"))
            return true;
        var all = line.Substring(line.IndexOf(parts[0]) + parts[0].Length).Trim();
        var arg = parts.Count > 1 ? parts[1] : null;
        var rest = parts.Count > 2 ? string.Join(" ", parts.Skip(2)) : null;
        Console.WriteLine("> " + line);
        switch (parts[0])
        {
            case "quit":
                return false;
            case "frames":
                EngineHost.Frames(int.Parse(arg));
                return true;
            case "screen":
                foreach (var text in ScreenTexts())
                    Console.WriteLine("  " + text);
                return true;
            case "tree":
                foreach (var go in EngineHost.SceneObjects().Where(g => g.transform.parent == null && g.activeSelf).ToList())
                    Tree(go.transform, 1);
                return true;
            case "click":
                Act(all.Trim('"'), go => Click(go));
                break;
            case "type":
                Act(arg, go => Type(go, rest ?? ""));
                break;
            case "send":
                Act(parts.Count > 2 ? arg : null, go => go.SendMessage(parts[2], parts.Count > 3 ? string.Join(" ", parts.Skip(3)) : null));
                break;
            case "tap":
                Act(all.Trim('"'), go =>
                {
                    // A HUD element is held down for a frame, as a finger rests on it.
                    if (go.transform is RectTransform)
                    {
                        Click(go, 1);
                        return;
                    }
                    // The pointer over the level's background, not over the HUD, as a person taps the world.
                    var point = ScreenPoint(go);
                    var background = GameObject.Find("HudCanvas/Background");
                    if (background)
                        ExecuteEvents.Execute(background, new PointerEventData(EventSystem.current) { position = point }, ExecuteEvents.pointerEnterHandler);
                    // The world tap reaches the game as a mouse click at that screen point, after
                    // the pointer-enter event on the background that a real pointer would raise.
                    EngineHost.ClickMouse(point);
                });
                break;
            case "key":
                EngineHost.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), arg, true));
                break;
            case "button":
                EngineHost.PressButton(all.Trim('"'));
                break;
            default:
                Console.WriteLine("  unknown command; use frames N, click NAME, type NAME TEXT, send NAME METHOD [ARG], key KEYCODE, button NAME, tap NAME, screen, tree, quit (a name in double quotes may hold spaces)");
                return true;
        }
        // Each acting command (click, type, send, tap, key, button) is followed by ten frames so
        // its effects show before the next command. Frames, screen, tree, quit and unknown
        // commands return before this.
        EngineHost.Frames(Settle);
        return true;
    }

    // Words split at spaces; a "quoted name" keeps its spaces.
    static List<string> Tokens(string line)
    {
        var tokens = new List<string>();
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == ' ')
                continue;
            var quoted = line[i] == '"';
            var end = quoted ? line.IndexOf('"', i + 1) : line.IndexOf(' ', i);
            if (end < 0)
                end = line.Length;
            tokens.Add(line.Substring(quoted ? i + 1 : i, end - (quoted ? i + 1 : i)));
            i = end;
        }
        return tokens;
    }

    static void Act(string name, Action<GameObject> action)
    {
        var go = name == null ? null : GameObject.Find(name);
        if (go)
            action(go);
        else
            Console.WriteLine("  no active object " + name);
    }

    static PointerEventData Pointer(GameObject go) => new PointerEventData(EventSystem.current) { position = ScreenPoint(go), button = PointerEventData.InputButton.Left };

    // A press and release on the object, as the event system routes them to its handlers (or its parents'); the press held for the frames given.
    public static void Click(GameObject go, int held = 0)
    {
        var data = Pointer(go);
        ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerDownHandler);
        EngineHost.Frames(held);
        ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerUpHandler);
        ExecuteEvents.ExecuteHierarchy(go, data, ExecuteEvents.pointerClickHandler);
    }

    // Typing into an input field: it is clicked, the keys fill it, a click elsewhere ends the edit.
    static void Type(GameObject go, string text)
    {
        var field = go.GetComponent<InputField>();
        if (!field)
        {
            Console.WriteLine("  " + go.name + " is not an input field");
            return;
        }
        Click(go);
        EngineHost.Frame();
        field.text = text;
        EngineHost.Frame();
        if (EventSystem.current && EventSystem.current.currentSelectedGameObject == go)
            EventSystem.current.SetSelectedGameObject(null);
        else
            field.DeactivateInputField();
    }

    // The screen point of an object: a UI element's rect centre, a world object's (collider) centre seen by the game's camera.
    public static Vector3 ScreenPoint(GameObject go)
    {
        if (go.transform is RectTransform)
            return new Vector3(go.transform.position.x, go.transform.position.y, 0);
        var collider = go.GetComponentInChildren<Collider>();
        var point = collider ? collider.bounds.center : go.transform.position;
        var groupControls = UnityEngine.Object.FindObjectOfType<GroupControls>();
        var camera = groupControls && groupControls.PerspectiveCamera ? groupControls.PerspectiveCamera
            : UnityEngine.Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        if (!camera)
            return Vector3.zero;
        var local = Quaternion.Inverse(camera.transform.rotation) * (point - camera.transform.position);
        if (camera.orthographic)
            return new Vector3((local.x / (camera.orthographicSize * camera.aspect) + 1) / 2 * camera.pixelWidth, (local.y / camera.orthographicSize + 1) / 2 * camera.pixelHeight, local.z);
        var t = (float)Math.Tan(camera.fieldOfView * 0.5 * Math.PI / 180);
        return new Vector3((local.x / (local.z * t * camera.aspect) + 1) / 2 * camera.pixelWidth, (local.y / (local.z * t) + 1) / 2 * camera.pixelHeight, local.z);
    }

    // What a person reads: the shown texts not covered by an opaque full-screen image drawn later, top to bottom, left to right.
    public static List<string> ScreenTexts()
    {
        var shown = new List<KeyValuePair<Graphic, long>>();
        foreach (var root in UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.GetComponentsInParent<Canvas>(true).Length == 1))
        {
            var index = 0;
            var layer = Scenes.CanvasOrder.TryGetValue(root.name, out var order) ? order : 40;
            foreach (var graphic in root.GetComponentsInChildren<Graphic>())
                if (graphic.enabled && graphic.GetComponentsInParent<Canvas>(true).All(c => c.enabled))
                    shown.Add(new KeyValuePair<Graphic, long>(graphic, layer * 100000L + index++));
        }
        // Cover is the largest order key of an opaque image spanning the screen (within a pixel),
        // or -1. Keys are canvas layer times 100000 plus draw index, so texts on a later canvas,
        // or drawn later in the same one, stay readable.
        var cover = shown.Where(g => g.Key is Image && g.Key.color.a >= 0.99f && Covers(g.Key.rectTransform)).Select(g => g.Value).DefaultIfEmpty(-1).Max();
        return shown.Where(g => g.Value > cover && g.Key is Text text && text.color.a > 0.01f && !string.IsNullOrEmpty(text.text))
            .Select(g => (Text)g.Key)
            .OrderByDescending(t => Math.Round(t.rectTransform.position.y)).ThenBy(t => t.rectTransform.position.x)
            .Select(t => t.text.Replace("\r", "").Replace("\n", " / ")).ToList();
    }

    static bool Covers(RectTransform rect)
    {
        var r = rect.rect;
        var p = rect.position;
        var s = rect.lossyScale;
        return p.x + r.xMin * s.x <= 1 && p.y + r.yMin * s.y <= 1 && p.x + r.xMax * s.x >= UnityEngine.Screen.width - 1 && p.y + r.yMax * s.y >= UnityEngine.Screen.height - 1;
    }

    static void Tree(Transform t, int depth)
    {
        if (!t.gameObject.activeSelf || ((t.hideFlags | t.gameObject.hideFlags) & HideFlags.HideInHierarchy) != 0)
            return;
        var components = t.GetComponents<Component>().Where(c => !(c is Transform)).Select(c => c.GetType().Name + (c is Behaviour b && !b.enabled ? "(off)" : ""));
        Console.WriteLine(new string(' ', depth * 2) + t.name + (components.Any() ? " [" + string.Join(", ", components) + "]" : ""));
        foreach (Transform child in t)
            Tree(child, depth + 1);
    }
}
