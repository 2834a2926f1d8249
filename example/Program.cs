/*
 * Runs the game without a window by reading text commands. Main starts a fresh game, then reads
 * standard input line by line and hands each line's words to Command; after an accepted command it
 * prints Screen, and after a rejected one it prints the help line. Command turns words into mouse,
 * key or button input for Player, then runs frames of FrameTime until the game settles. Every
 * change of held input is followed by a Player.Frame call before the next change. Screen reads the
 * active scene through object searches and, in a level, draws the board with Cell and Code.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// The Unity player's part: starts the game, reads commands from standard input, turns them into mouse,
/// key and button events, runs frames and prints what is on the screen.
/// </summary>
public static class Program
{
    /// <summary>
    /// Seconds of game time that each Player.Frame call advances; Run, Click, Drag, Press and the
    /// escape key all step by it.
    /// </summary>
    public const float FrameTime = 0.05f;
    /// <summary>
    /// Pause after each input command: Run(1.5) at 0.05 s a frame is 30 frames, so falls and
    /// animations end before the screen is printed.
    /// </summary>
    private const float SettleTime = 1.5f;
    private const string Help = "commands: click X Y | drag X1 Y1 X2 Y2 | press NAME | key escape | wait SECONDS | quit";

    public static void Main()
    {
        // The prefs file is looked up in the program's own folder, so each run resets to the save
        // found there.
        Start(Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.json"));
        Console.WriteLine(Help);
        Console.Write(Screen());
        string line;
        // ReadLine gives null at the end of input, which ends the session just as quit does.
        while ((line = Console.ReadLine()) != null)
        {
            // Empty entries are dropped, so several spaces count as one and a blank line gives no
            // words.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                continue;
            }
            if (words[0] == "quit")
            {
                break;
            }
            // False means an unknown verb or a wrong argument count; nothing ran, so the screen is
            // not reprinted.
            if (!Command(words))
            {
                Console.WriteLine(Help);
                continue;
            }
            Console.Write(Screen());
        }
    }

    // A new start of the game with the save in that file: the boot scene, then the room.
    public static void Start(string prefsFile)
    {
        // Register drops its handler before adding it, so calling Start again still builds each
        // loaded scene once.
        Player.Reset(prefsFile);
        Scenes.Register();
        // The load is asynchronous; the frames run by Run(SettleTime) give it time to finish.
        SceneManager.LoadSceneAsync(Scenes.LoadScene);
        Run(SettleTime);
    }

    /// <summary>
    /// Parses every word after the verb as a float; if any word is not a number the list is empty.
    /// Press and key do not need numbers, so they still match: "press PlayBtn" gives no numbers but
    /// two words. "click 1 x" falls to default and returns false.
    /// </summary>
    public static bool Command(string[] words)
    {
        float[] numbers;
        try
        {
            // The invariant culture makes "2.5" parse with a dot whatever the machine's locale is.
            numbers = words.Skip(1).Select(word => float.Parse(word, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        }
        catch (FormatException)
        {
            numbers = new float[0];
        }

        switch (words[0])
        {
            // The when guards make a known verb with the wrong argument count fall through to
            // default.
            case "click" when numbers.Length == 2:
                Click(numbers[0], numbers[1]);
                break;
            case "drag" when numbers.Length == 4:
                Drag(numbers[0], numbers[1], numbers[2], numbers[3]);
                break;
            case "press" when words.Length == 2:
                if (!Press(words[1]))
                {
                    Console.WriteLine("no active button " + words[1]);
                }
                break;
            // Escape is held for exactly one frame and released before the settle frames.
            case "key" when words.Length == 2 && words[1] == "escape":
                Player.SetKey(KeyCode.Escape, true);
                Player.Frame(FrameTime);
                Player.SetKey(KeyCode.Escape, false);
                break;
            // Wait runs only the given time, with no settle afterwards; zero or a negative number
            // runs no frames.
            case "wait" when numbers.Length == 1:
                Run(numbers[0]);
                return true;
            default:
                return false;
        }
        // Every other accepted command ends with the settle pause.
        Run(SettleTime);
        return true;
    }

    /// <summary>
    /// Runs one frame per FrameTime step while the elapsed time is below seconds: 0.1 gives 2
    /// frames and 0.07 also gives 2. The 1e-4 margin keeps float rounding in the sum from adding a
    /// frame when seconds is a multiple of FrameTime.
    /// </summary>
    public static void Run(float seconds)
    {
        for (var time = 0f; time < seconds - 1e-4f; time += FrameTime)
        {
            Player.Frame(FrameTime);
        }
    }

    // A press and a release at a world point, seen through the main camera.
    public static void Click(float x, float y)
    {
        // Commands use the world points that Screen prints; the camera turns them into screen
        // pixels for the mouse.
        var screen = Camera.main.WorldToScreenPoint(new Vector3(x, y));
        // Down and up fall in separate frames, so the game sees a press and then a release.
        Player.SetMouse(screen, true);
        Player.Frame(FrameTime);
        Player.SetMouse(screen, false);
        Player.Frame(FrameTime);
    }

    /// <summary>
    /// Holds the button through six points, from the start to the end inclusive, moving one fifth
    /// of the way each frame, then releases at the end in one more frame.
    /// </summary>
    public static void Drag(float x1, float y1, float x2, float y2)
    {
        var from = Camera.main.WorldToScreenPoint(new Vector3(x1, y1));
        var to = Camera.main.WorldToScreenPoint(new Vector3(x2, y2));
        const int steps = 5;
        for (var step = 0; step <= steps; step++)
        {
            Player.SetMouse(from + (to - from) * ((float)step / steps), true);
            Player.Frame(FrameTime);
        }
        Player.SetMouse(to, false);
        Player.Frame(FrameTime);
    }

    public static bool Press(string name)
    {
        // Matches the GameObject name and needs the Button component enabled; with duplicate
        // names, whichever the search returns first is used.
        var button = Object.FindObjectsOfType<Button>().FirstOrDefault(item => item.name == name && item.enabled);
        if (button == null)
        {
            return false;
        }
        // Calls the click listeners directly, with no pointer input, then runs one frame so they
        // take effect before the settle.
        button.onClick.Invoke();
        Player.Frame(FrameTime);
        return true;
    }

    // The active scene, its texts, buttons and 2D colliders and, in a level, the board.
    public static string Screen()
    {
        var text = new System.Text.StringBuilder();
        var camera = Camera.main;
        // Prints 0,0 when there is no main camera, as in the boot scene, which builds none.
        text.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, "== {0} (camera at {1:0.#},{2:0.#})",
            SceneManager.GetActiveScene().name, camera == null ? 0 : camera.transform.position.x, camera == null ? 0 : camera.transform.position.y));
        // Only enabled labels with some text are listed.
        foreach (var label in Object.FindObjectsOfType<Text>().Where(label => label.enabled && label.text.Length > 0))
        {
            text.AppendLine("  " + label.name + ": " + label.text);
        }
        // Buttons are listed whether or not the component is enabled, so a listed name can still
        // make Press fail.
        var buttons = Object.FindObjectsOfType<Button>().Select(button => button.name).ToArray();
        if (buttons.Length > 0)
        {
            text.AppendLine("  buttons: " + string.Join(", ", buttons));
        }
        var images = Object.FindObjectsOfType<Image>().Where(image => image.enabled).Select(image => image.name).ToArray();
        if (images.Length > 0)
        {
            text.AppendLine("  images: " + string.Join(", ", images));
        }
        // Animators on board figures are skipped, since each figure has one.
        foreach (var animator in Object.FindObjectsOfType<Animator>().Where(animator => animator.GetComponent<Match3FigureProp>() == null))
        {
            // Lists the parameters whose GetBool is true, then PlayedState; the line is printed
            // only when one of these is not null, and nulls are left out.
            var state = animator.parameters.Where(parameter => animator.GetBool(parameter.name)).Select(parameter => parameter.name).Append(animator.PlayedState);
            if (state.Any(item => item != null))
            {
                text.AppendLine("  " + animator.name + " animator: " + string.Join(", ", state.Where(item => item != null)));
            }
        }
        // These are the click targets that Scenes.Collider makes; positions are rounded to one
        // decimal place for use with click.
        foreach (var box in Object.FindObjectsOfType<BoxCollider2D>())
        {
            var sprite = box.GetComponent<SpriteRenderer>();
            text.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, "  {0} @ {1:0.#},{2:0.#}{3}", box.name, box.transform.position.x, box.transform.position.y,
                sprite == null || sprite.sprite == null ? string.Empty : " [" + sprite.sprite.name + "]"));
        }
        var scene = Match3SceneProp.currentScene;
        if (scene != null && scene.board != null)
        {
            text.AppendLine("  board (a cell's x,y is its world point):");
            // Rows print from the top, y = Height - 1, down to 0, so the board reads the same way
            // as a level's layout.
            for (var y = scene.Height - 1; y >= 0; y--)
            {
                var row = Enumerable.Range(0, scene.Width).Select(x => Cell(scene.board[x, y]));
                // The prefix "  " plus three digits plus " |" takes seven characters, the same as
                // the "      +" of the footer, so the six-wide column numbers sit under their
                // cells.
                text.AppendLine(string.Format("  {0,3} |{1}", y, string.Concat(row)));
            }
            text.AppendLine("      +" + string.Concat(Enumerable.Range(0, scene.Width).Select(x => string.Format("{0,6}", x))));
        }
        return text.ToString();
    }

    // A figure's code, then ! when it is blocked, and M/m for mud of two/one lives or * for paint under it.
    private static string Cell(Match3BoardCellProp cell)
    {
        // A deleted cell prints # alone, with no figure or mud.
        if (cell.Deleted)
        {
            return "     #";
        }
        var figure = cell.GetFigure();
        var waffer = cell.GetWaffer();
        // A blocked figure_2 over mud with two lives gives "2!M", padded to six characters.
        var code = (figure == null ? "." : Code(figure.name))
            + (figure != null && figure.blockFigure != null ? "!" : string.Empty)
            + (waffer == null ? string.Empty : waffer.IsPaint ? "*" : waffer.LiveCount > 1 ? "M" : "m");
        return string.Format("{0,6}", code);
    }

    // figure_3 -> 3, h_bomb_3 -> h3 (v, c alike), cross_3 -> x3, paint_3 -> p3, secret_3 -> s3, watch_3 -> w3,
    // rocket_3_03 -> k3> (its direction), r_bomb -> r, nut -> n, grass -> g.
    private static string Code(string name)
    {
        var parts = name.Split('_');
        var colour = parts.Last();
        switch (parts[0])
        {
            case "figure": return colour;
            case "cross": return "x" + colour;
            // The direction's two digits halved index "^>v<": 01 is ^, 03 is >, 05 is v and 07 is
            // <.
            case "rocket": return "k" + parts[1] + "^>v<"[int.Parse(parts[2]) / 2];
            case "h":
            case "v":
            case "c":
            case "paint":
            case "secret":
            case "watch":
                return parts[0].Substring(0, 1) + colour;
            // Any other name is reduced to its first letter.
            default: return name.Substring(0, 1);
        }
    }
}
