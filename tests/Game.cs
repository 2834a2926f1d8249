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
        // Without a path each start gets a fresh save; passing the same path lets a second start
        // read what the first wrote.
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
        // The world point goes through the main camera, so the point means whatever the active
        // scene's camera shows there.
        Player.SetMouse(Camera.main.WorldToScreenPoint(new Vector3(x, y)), pressed);
        Player.Frame(Program.FrameTime);
    }

    public static void Click(string name)
    {
        var position = Position(name);
        Program.Click(position.x, position.y);
        // One second of frames lets a scene change started by the click finish before the caller
        // checks it.
        Program.Run(1);
    }

    // Loads a level built by the example from this board (under the given name), then presses Play.
    public static Match3SceneProp Play(Level level, bool play = true)
    {
        // Only here for the load. List.Remove drops the first equal item, the one just put at
        // index 0, so passing a level already in the list leaves the list as it was.
        Scenes.Levels.Insert(0, level);
        try
        {
            SceneManager.LoadSceneAsync(level.Name);
            Program.Run(0.5f);
        }
        finally
        {
            Scenes.Levels.Remove(level);
        }
        // Seeded after the load and before Play, so drops and bonuses come out the same on every
        // run.
        UnityEngine.Random.InitState(1);
        if (play)
        {
            Program.Press("PlayBtn");
        }
        return Match3SceneProp.currentScene;
    }

    public static Match3SceneProp Play(params string[] layout) => Play(new Level { Name = "Level1", Layout = layout });

    public static Match3FigureProp Figure(int x, int y) => Match3SceneProp.currentScene.board.GetFigure(x, y);

    public static void Swap(int x1, int y1, int x2, int y2)
    {
        Program.Click(x1, y1);
        Program.Click(x2, y2);
        Program.Run(3);
    }

    // The hammer booster, bought with a coin, on the figure at that point.
    public static void Hammer(int x, int y)
    {
        // One coin, spent at once on one booster, so the booster count goes to one and back to
        // zero after the click.
        GameController.Instance.BuyHard(1);
        GameController.Instance.BuyBooster(GameController.BonusType.Hammer);
        Program.Press("Hammer");
        Program.Click(x, y);
    }

    public static string[] Achievements()
    {
        string[] ids = null;
        // The result is only filled if the callback runs before LoadAchievements returns;
        // otherwise this gives null.
        Social.LoadAchievements(list => ids = list.Select(item => item.id).ToArray());
        return ids;
    }

    public static void Escape()
    {
        Program.Command(new[] { "key", "escape" });
    }
}
