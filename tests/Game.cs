using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// Starts the game as a new process would, through the example's scenes and input.
public static class Game
{
    public static string NewSave() => Path.Combine(Path.GetTempPath(), "match3-test-" + Guid.NewGuid() + ".json");

    public static GameController Start(string save = null)
    {
        // A new process: the scripts' own statics start empty.
        typeof(CatController).GetField("data", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        typeof(PlayerControlerMatch3).GetField("down", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
        Program.Start(save ?? NewSave());
        return GameController.Instance;
    }

    public static string Scene => SceneManager.GetActiveScene().name;

    public static T Find<T>(string name) where T : Component => Object.FindObjectsOfType<T>().FirstOrDefault(item => item.name == name);

    public static string Text(string name) => Find<Text>(name).text;

    public static Vector3 Position(string name) => Find<Transform>(name).position;

    // The mouse at a world point, pressed or not, for one frame.
    public static void Mouse(float x, float y, bool pressed)
    {
        Player.SetMouse(Camera.main.WorldToScreenPoint(new Vector3(x, y)), pressed);
        Player.Frame(Program.FrameTime);
    }

    public static void Click(string name)
    {
        var position = Position(name);
        Program.Click(position.x, position.y);
        Program.Run(1);
    }

    public static void Escape()
    {
        Program.Command(new[] { "key", "escape" });
    }
}
