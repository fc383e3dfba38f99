// Stands in for the Unity player: it builds a scene of the game (a GameObject holding the scene's
// controller, and an object for each of its serialized fields), runs its frames, and takes typed
// commands, one a line: `set FIELD VALUE`, `key KEYCODE...`, `METHOD [ARG]`, `show`. After each
// command it runs the frames until nothing is pending and prints what changed on the screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

static class Player
{
    static readonly Dictionary<string, Type> scenes = new Dictionary<string, Type>
    {
        ["HomeScene"] = typeof(HomeManager),
        ["StoryScene"] = typeof(StoryController),
        ["Test_pelrelio1"] = typeof(Test_pelrelio1),
    };

    // What the scripts look up beside their fields: components, and children by name.
    static readonly Dictionary<string, Type> extraComponents = new Dictionary<string, Type>
    {
        ["settingPanel"] = typeof(Animator), ["mainUI"] = typeof(Animator), ["sign_inPanel"] = typeof(Animator),
        ["forgot_passwordPanel"] = typeof(Animator), ["reset_passwordPanel"] = typeof(Animator),
        ["fade"] = typeof(SpriteRenderer), ["mainUI_blackOut"] = typeof(Image),
    };
    static readonly (string parent, string child, Type type)[] children =
    {
        ("DialogPanel", "Text", typeof(TextMeshProUGUI)), ("signOutButton", "text", typeof(TextMeshProUGUI)),
        ("forgot_passwordPanel", "contents", null), ("forgot_passwordPanel", "contents2", null),
    };
    // The panels that the scripts open with SetActive(true) start hidden.
    static readonly HashSet<string> hidden = new HashSet<string>
    {
        "sign_upPanel", "verificationPanel", "forgot_passwordPanel", "reset_passwordPanel", "mainUI", "songDownloadPanel",
        "playerChartPanel", "updatePanel", "DialogPanel", "forgot_passwordPanel/contents2",
    };

    static MonoBehaviour controller;
    static Dictionary<string, string> screen = new Dictionary<string, string>();

    static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Engine.onSceneLoad = LoadScene;
        LoadScene(args.Length > 0 ? args[0] : "HomeScene");
        RunFrames();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line == "") continue;
            if (Console.IsInputRedirected) Console.WriteLine("> " + line);
            if (line == "show")
            {
                screen.Clear();
                PrintChanges();
                continue;
            }
            Engine.Guard(() => { Command(line); return null; });
            RunFrames();
        }
        return 0;
    }

    static void Command(string line)
    {
        string[] words = line.Split(' ', 2);
        string rest = words.Length > 1 ? words[1] : "";
        if (words[0] == "set")
        {
            string[] parts = rest.Split(' ', 2);
            string value = parts.Length > 1 ? parts[1] : "";
            GameObject target = Engine.Objects.FirstOrDefault(o => Path(o) == parts[0]);
            if (target == null) { Console.WriteLine("no such field: " + parts[0]); return; }
            if (target.GetComponent<TMP_InputField>() is TMP_InputField input) input.text = value;
            else if (target.GetComponent<Slider>() is Slider slider) slider.value = float.Parse(value);
            else if (target.GetComponent<Toggle>() is Toggle toggle) toggle.isOn = bool.Parse(value);
            else Console.WriteLine(parts[0] + " takes no value");
        }
        else if (words[0] == "key")
        {
            // Several keys are quick presses, one a frame.
            foreach (string key in rest.Split(' '))
            {
                Engine.Press(Enum.Parse<KeyCode>(key));
                Engine.Frame();
            }
        }
        else
        {
            MethodInfo method = controller.GetType().GetMethod(words[0], BindingFlags.Instance | BindingFlags.Public);
            if (method == null) { Console.WriteLine("unknown command: " + line); return; }
            object[] arguments = method.GetParameters()
                .Select(p => Convert.ChangeType(rest, p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            method.Invoke(controller, arguments);
        }
    }

    static void RunFrames()
    {
        // Frames run only after each command, until nothing is pending, and the clock moves only
        // with them, whereas Unity runs frames continuously.
        do Engine.Frame(); while (Engine.Busy);
        PrintChanges();
    }

    static void LoadScene(string name)
    {
        PrintChanges();
        Engine.Clear();
        screen.Clear();
        Console.WriteLine("== scene loaded: " + name);
        if (!scenes.TryGetValue(name, out Type type))
        {
            Console.WriteLine(name + " is not in this project: the game ends here (GameData.chart: "
                + GameData.chart?.songID + ", difficulty: " + GameData.difficulty + ").");
            // A name outside the table ends the program, whereas Unity would log an error and keep
            // the current scene.
            Environment.Exit(0);
        }
        var root = new GameObject(type.Name);
        controller = (MonoBehaviour)root.AddComponent(type);
        if (type == typeof(StoryController)) root.AddComponent<VideoPlayer>();
        foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
            if (field.FieldType.IsArray && IsSceneObject(field.FieldType.GetElementType()))
            {
                // An array field keeps the length it is initialized with, or zero when it is null,
                // and each slot gets a new object; in Unity the scene sets both the length and the
                // objects.
                var array = (Array)field.GetValue(controller) ?? Array.CreateInstance(field.FieldType.GetElementType(), 0);
                for (int i = 0; i < array.Length; i++)
                    array.SetValue(Build(field.Name + "[" + i + "]", field.FieldType.GetElementType()), i);
                field.SetValue(controller, array);
            }
            else if (IsSceneObject(field.FieldType))
            {
                field.SetValue(controller, Build(field.Name, field.FieldType));
            }
        }
        foreach (var (parent, child, childType) in children)
        {
            GameObject parentObject = Engine.Objects.FirstOrDefault(o => o.name == parent);
            if (parentObject == null) continue;
            var childObject = new GameObject(child);
            childObject.transform.SetParent(parentObject.transform);
            if (childType != null) childObject.AddComponent(childType);
        }
        // Which objects start hidden comes from the table above, whereas in Unity each object's
        // active flag is stored in the scene.
        foreach (GameObject o in Engine.Objects)
            if (hidden.Contains(Path(o))) o.SetActive(false);
    }

    static bool IsSceneObject(Type type) => type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type);

    static object Build(string name, Type type)
    {
        var o = new GameObject(name);
        // Each field gets its own new object, whereas a Unity scene can point several fields at
        // the same object.
        if (extraComponents.TryGetValue(name, out Type extra)) o.AddComponent(extra);
        return type == typeof(GameObject) ? o : o.AddComponent(type);
    }

    static string Path(GameObject o) => o.transform.parent == null ? o.name : Path(o.transform.parent.gameObject) + "/" + o.name;

    /// <summary>Prints each object whose state on the screen differs from what was printed last.</summary>
    static void PrintChanges()
    {
        foreach (GameObject o in Engine.Objects)
        {
            string state = Describe(o);
            if (state == "" || (screen.TryGetValue(Path(o), out string last) && last == state)) continue;
            screen[Path(o)] = state;
            Console.WriteLine("  " + Path(o) + ": " + state);
        }
    }

    static string Describe(GameObject o)
    {
        var parts = new List<string> { o.activeSelf ? "shown" : "hidden" };
        foreach (Component c in o.GetComponents())
        {
            switch (c)
            {
                case TMP_Text t: parts.Add("\"" + t.text + "\""); break;
                case TMP_InputField t: parts.Add("input \"" + t.text + "\""); break;
                case Slider s: parts.Add("value " + s.value); break;
                case Toggle t: parts.Add(t.isOn ? "on" : "off"); break;
                case Image i:
                    parts.Add("fill " + i.fillAmount);
                    if (i.sprite != null) parts.Add("sprite " + i.sprite.rect.width + "x" + i.sprite.rect.height);
                    break;
                case CanvasGroup g: parts.Add("alpha " + g.alpha); break;
                case SpriteRenderer r: parts.Add("alpha " + r.color.a); break;
                case Animator a: parts.AddRange(a.parameters.Select(p => p.Key + "=" + p.Value)); break;
                case MonoBehaviour or VideoPlayer: return "";
            }
            if (c is Selectable { interactable: false }) parts.Add("not interactable");
        }
        return string.Join(", ", parts);
    }
}
