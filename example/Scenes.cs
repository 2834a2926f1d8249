/*
 * Builds each scene of the game in code when Unity reports it loaded, and holds the level data.
 * Register hooks OnSceneLoaded, which clears the list of roots, picks a builder by scene name and
 * finally activates every root it collected. Root makes inactive top-level objects and records
 * them; Make nests children under them, so the whole scene wakes together with its fields already
 * set. Level boards are read from token layouts by PlaceFigure and FigureName, which copy figure
 * prefabs that BuildPrefabs makes once, on first use, under a holder that survives scene loads.
 * Private fields that the components expect from a scene are filled by reflection through Set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// A level of the example: its board (rows from the top, a token a cell) and its settings.
/// Tokens: 0-5 a figure of that colour; h, v, c, x, p, s, w and a colour a row bomb, column bomb, bomb,
/// cross, paint jar, secret figure or watch; k, a colour and a direction (01 up, 03 right, 05 down, 07 left)
/// a rocket; r a rainbow; n a figure to bring down; g grass; . an empty cell; # a deleted cell.
/// "+m" puts mud under the figure, "+b" blocks it.
/// </summary>
public class Level
{
    /// <summary>
    /// Scene name that loads this level; OnSceneLoaded matches it, and GameController.LevelList
    /// lists it in the order of Levels.
    /// </summary>
    public string Name;
    /// <summary>
    /// Rows are listed top first with space-separated tokens; the width comes from the first row,
    /// so every row needs at least that many tokens.
    /// </summary>
    public string[] Layout;
    public Match3SceneProp.RuleType Rule = Match3SceneProp.RuleType.Score;
    /// <summary>
    /// Level6 sets this to 0 and uses Seconds with the countdown rule instead.
    /// </summary>
    public int Turns = 20;
    public int Seconds;
    /// <summary>
    /// Score thresholds for one, two and three stars, copied to StarsAwardValues.
    /// </summary>
    public int[] Stars = { 300, 600, 900 };
    /// <summary>
    /// The board drops figure_0 up to figure_(Colors - 1); BuildPrefabs makes colours 0 to 5 only,
    /// so Colors can be at most 6.
    /// </summary>
    public int Colors = 5;
    /// <summary>
    /// Runs after BuildLevel has filled its defaults on the scene, so it can replace the goal list
    /// and the secret list.
    /// </summary>
    public Action<Match3SceneProp> Setup;
}

/// <summary>
/// The scenes of the game, built in code as Unity's scene loading would: the objects are made inactive,
/// their fields set, then they are activated. Art is blank placeholders.
/// </summary>
public static class Scenes
{
    public const string LoadScene = "LoadScene";
    public const string RoomScene = "RoomScene";
    public const string ShopScene = "IAPScene";
    /// <summary>
    /// A chapter's index here is the number BuildChapter receives, and it also sets how many music
    /// clips the boot scene makes.
    /// </summary>
    public static readonly string[] Chapters = { "Chapter1", "Chapter2" };

    /// <summary>
    /// A level's place in this list is its LevelIndex, and it decides which chapter map shows it.
    /// </summary>
    public static readonly List<Level> Levels = new List<Level>
    {
        new Level
        {
            Name = "Level1",
            Turns = 10,
            Stars = new[] { 30, 60, 120 },
            Layout = new[]
            {
                "0 1 2 3 4 0 1",
                "2 3 4 0 1 2 3",
                "4 0 2 2 3 4 0",
                "2 2 3 1 1 4 2",
                "3 1 1 0 1 3 4",
                "0 1 2 3 4 1 1",
                "2 3 4 0 1 2 3",
            },
        },
        new Level
        {
            Name = "Level2",
            Turns = 2,
            Stars = new[] { 30, 60, 90 },
            Layout = new[]
            {
                "# 1 2 3 0 0 #",
                "2 3 4 0 1 2 3",
                "4 0 2 2 3 4 0",
                "2 2 3 1 1 4 2",
                "3 1 1 0 1 3 4",
                "0 1 2 3 4 1 1",
                "# 3 4 0 1 2 #",
            },
        },
        new Level
        {
            Name = "Level3",
            Rule = Match3SceneProp.RuleType.DeleteListFigure,
            Turns = 25,
            Stars = new[] { 100, 200, 300 },
            Layout = new[] { "0 3 1 0 2 2", "2 4 2+m 3 4 3", "2 3 4 2+b 1 1", "1 0 4 4 1+m 2", "2 s3 0 4 3 0", "g 2 2 3 3 1" },
            Setup = scene =>
            {
                // Replaces the empty goal list that BuildLevel set; the rule types are prefabs
                // from the shared holder, not copies.
                scene.DeleteListFigureRule = new[] { Rule("figure_2", 6), Rule("mud_2", 0) };
                scene.secretPrefabList = new List<Match3FigureProp> { Figure("c_bomb_1"), Figure("cross_3") };
                scene.totalSecretDrop = 2;
            },
        },
        new Level
        {
            Name = "Level4",
            Rule = Match3SceneProp.RuleType.DownListFigure,
            Turns = 25,
            Stars = new[] { 100, 200, 300 },
            Layout = new[] { "1 0 n 2 3 0", "2 1 2 1 0 4", "1 4 0 4 1 3", "k103 2 3 2 3 4", "3 2 4 2 1 3" },
            Setup = scene => scene.DeleteListFigureRule = new[] { Rule("nut", 2) },
        },
        new Level
        {
            Name = "Level5",
            Rule = Match3SceneProp.RuleType.PaintCells,
            Turns = 40,
            Stars = new[] { 100, 200, 300 },
            Layout = new[] { "3 3 4 1 4", "1 0 4 0 4", "4 1 p1 3 2", "4 1 1 4 3", "3 4 3 3 4" },
            Setup = scene =>
            {
                // Matches the colour of the p1 jar in this layout, whose prefab gets ID 1.
                scene.paintJarID = 1;
                scene.totalPaintJar = 6;
            },
        },
        new Level
        {
            Name = "Level6",
            Rule = Match3SceneProp.RuleType.CountDown,
            Turns = 0,
            Seconds = 90,
            Stars = new[] { 100, 200, 300 },
            Layout = new[] { "0 2 0 1 2 0", "2 3 4 3 4 1", "1 2 2 4 0 4", "4 0 2 w0 4 1", "4 2 0 3 4 0", "3 2 2 0 0 1" },
            Setup = scene => scene.DeleteListFigureRule = new[] { Rule("figure_3", 6) },
        },
    };

    /// <summary>
    /// World units between islands on a chapter map; the next-chapter icon and maxHeight are
    /// measured in the same steps.
    /// </summary>
    private const float IslandStep = 4;
    /// <summary>
    /// Every figure prefab's animator gets these parameters, with names only.
    /// </summary>
    private static readonly string[] FigureParameters = { "Delete", "Selected", "Hint", "RainbowFactor", "SwapFactor", "RocketLaunch", "BoardFactor" };
    /// <summary>
    /// Roots of the scene being built; cleared at each load and activated at its end.
    /// </summary>
    private static readonly List<GameObject> built = new List<GameObject>();
    /// <summary>
    /// Inactive parent of all prefabs, kept across loads.
    /// </summary>
    private static GameObject holder;
    /// <summary>
    /// Prefabs by object name; a later prefab with the same name replaces the earlier one.
    /// </summary>
    private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

    public static void Register()
    {
        // Removing first keeps a repeated Register from adding the handler twice.
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        built.Clear();
        var level = Levels.FirstOrDefault(item => item.Name == scene.name);
        if (scene.name == LoadScene)
        {
            BuildLoadScene();
        }
        else if (scene.name == RoomScene)
        {
            BuildRoom();
        }
        else if (scene.name == ShopScene)
        {
            BuildShop();
        }
        else if (Chapters.Contains(scene.name))
        {
            BuildChapter(Array.IndexOf(Chapters, scene.name));
        }
        else if (level != null)
        {
            BuildLevel(level);
        }
        else
        {
            // An unknown scene builds nothing, so the activation below has no roots to wake.
            Debug.LogErrorFormat("No scene {0}", scene.name);
        }
        // Activation comes last, so components wake only after their fields are set; a child left
        // inactive stays inactive.
        built.ForEach(root => root.SetActive(true));
    }

    /// <summary>
    /// The boot scene has only the game controller root and no camera; GameController takes the
    /// level and chapter lists from here.
    /// </summary>
    private static void BuildLoadScene()
    {
        var root = Root("GameController");
        var game = root.AddComponent<GameController>();
        // LevelList keeps the order of Levels, so entry i is level index i.
        game.LevelList = Levels.Select(level => level.Name).ToArray();
        game.ChapterList = Chapters;
        game.Purchase = root.AddComponent<IAPPurchaser>();
        game.GooglePlay = root.AddComponent<GooglePlayController>();
        game.RewardAds = root.AddComponent<AdsController>();
        root.AddComponent<AudioSource>();
        // One clip per chapter plus one more; each clip is a single mono sample at 44100 Hz, just
        // enough to exist.
        root.AddComponent<MusicController>().clipList = Enumerable.Range(0, Chapters.Length + 1)
            .Select(index => AudioClip.Create("music" + index, 1, 1, 44100, false))
            .ToArray();
    }

    /// <summary>
    /// Room with a cat, a map and a chest as 2x2 click targets, and a chat button above the cat.
    /// </summary>
    private static void BuildRoom()
    {
        MakeCamera(0, 0, 5);
        Root("Room").AddComponent<RoomController>();
        var chat = Make(Root("Canvas"), "CatChat", 0, 1);
        chat.AddComponent<Button>();
        Label(chat, "CatText", string.Empty);
        var cat = Root("Cat", 0, -2);
        // Screen prints IsSmile on the cat's animator line whenever it is true.
        cat.AddComponent<Animator>().parameters = Parameters("IsSmile");
        Collider(cat, 2, 2);
        // CatChat is filled by reflection, so the field may be private; it must carry this exact
        // name.
        Set(cat.AddComponent<CatController>(), "CatChat", chat.GetComponent<Button>());
        Collider(Root("Map", -2, 3), 2, 2);
        Collider(Root("Chest", 2, 3), 2, 2);
    }

    /// <summary>
    /// Chapter c starts at level index c * levelInChapter and takes at most levelInChapter levels,
    /// never fewer than zero; if levelInChapter were 4, chapter 1 of six levels would get indices 4
    /// and 5.
    /// </summary>
    private static void BuildChapter(int chapter)
    {
        MakeCamera(0, 0, 5);
        var map = Root("ChapterMap");
        var controller = map.AddComponent<ChapterController>();
        Collider(Make(map, "House", 0, -3), 2, 2);
        var first = chapter * GameController.levelInChapter;
        var count = Math.Max(0, Math.Min(Levels.Count - first, GameController.levelInChapter));
        var islands = new List<IslandController>();
        for (var i = 0; i < count; i++)
        {
            // Islands stack upwards IslandStep apart; icons alternate, even ones one unit left and
            // odd ones one unit right.
            var island = Make(map, "Island" + (i + 1), 0, IslandStep * i);
            islands.Add(island.AddComponent<IslandController>());
            // The icon's name counts from 1, while LevelIndex counts from 0.
            var icon = Make(island, "Level" + (first + i + 1), i % 2 == 0 ? -1 : 1, 0);
            Collider(icon, 1.5f, 1.5f);
            icon.AddComponent<Animation>();
            var levelIcon = icon.AddComponent<LevelIconController>();
            levelIcon.LevelIndex = first + i;
            levelIcon.icon = icon.AddComponent<SpriteRenderer>();
            levelIcon.spriteList = Sprites("locked", "open", "three stars");
            levelIcon.arrow = Make(icon, "Arrow", 0, 1);
            levelIcon.arrow.SetActive(false);
        }
        // Every chapter but the last gets an icon one step above its last island, leading to the
        // next chapter; its LevelIndex is that chapter's first level.
        if (chapter + 1 < Chapters.Length)
        {
            var icon = Make(map, "Chapter" + (chapter + 2), 0, IslandStep * islands.Count);
            Collider(icon, 1.5f, 1.5f);
            var chapterIcon = icon.AddComponent<ChapterIconController>();
            chapterIcon.LevelIndex = (chapter + 1) * GameController.levelInChapter;
            chapterIcon.icon = icon.AddComponent<SpriteRenderer>();
            chapterIcon.spriteList = Sprites("locked", "open", "three stars");
        }
        controller.islandList = islands.ToArray();
        controller.maxHeight = IslandStep * islands.Count;
    }

    /// <summary>
    /// Shop with five products on a three-column grid: x = 2 * (i % 3) - 2 gives -2, 0, 2 and y = 1
    /// - 2 * (i / 3) gives 1, then -1, so item 4 sits at (0, -1).
    /// </summary>
    private static void BuildShop()
    {
        MakeCamera(0, 0, 5);
        var shop = Root("Shop");
        var sheepChat = Make(shop, "SheepChat", 0, 3);
        Label(sheepChat, "SheepText", string.Empty);
        var flowers = Make(shop, "FlowerButton", 3, -4);
        Label(flowers, "FlowerText", "Цветы");
        var products = new[] { IAPPurchaser.MinPurchase, "coin_base", "coin_max", "coin_start", "coin_sale" };
        var prices = new[] { IAPPurchaser.MinHardPrice, 50, 150, 30, 100 };
        for (var i = 0; i < products.Length; i++)
        {
            var itemObject = Make(shop, products[i], 2 * (i % 3) - 2, 1 - 2 * (i / 3));
            Collider(itemObject, 1.5f, 1.5f);
            var item = itemObject.AddComponent<IAPItem>();
            item.iapGoogleKey = products[i];
            item.hardPrice = prices[i];
            item.priceText = Label(itemObject, products[i] + "_price", string.Empty);
            // Only the coin_start and coin_sale items get these flags.
            item.startOnly = products[i] == "coin_start";
            item.saleOnly = products[i] == "coin_sale";
        }
        Collider(Root("ShopSheep", 0, -4), 2, 2);
        var controller = shop.AddComponent<IAPController>();
        // Button components are added to objects that already carry their labels.
        controller.SheepChat = sheepChat.AddComponent<Button>();
        controller.FlowerButton = flowers.AddComponent<Button>();
        controller.StarText = Label(shop, "Coins", string.Empty);
    }

    private static void BuildLevel(Level level)
    {
        var height = level.Layout.Length;
        // The width comes from the first row only.
        var width = level.Layout[0].Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        // Centres the camera on the board; the size is the larger of half the height plus 2 and
        // half the width plus 0.5, scaled by the screen's height to width. A 7x7 board on a
        // 1920x1080 screen gives max(5.5, 4 * 0.5625) = 5.5.
        MakeCamera((width - 1) / 2f, (height - 1) / 2f, Math.Max(height / 2f + 2, (width / 2f + 0.5f) * Screen.height / Screen.width));

        var background = Root("BackGround", (width - 1) / 2f, (height - 1) / 2f);
        // At 100 pixels a unit, the background is width + 2 by height + 4 units, centred on the
        // board.
        background.AddComponent<SpriteRenderer>().sprite = Blank("background", (width + 2) * 100, (height + 4) * 100);

        var sceneObject = Root("Match3Scene");
        var scene = sceneObject.AddComponent<Match3SceneProp>();
        Make(sceneObject, "Player").AddComponent<PlayerControlerMatch3>();
        var cellEven = Blank("cell_even");
        var cellOdd = Blank("cell_odd");
        for (var y = 0; y < height; y++)
        {
            // Layout lists the top row first, so board row y reads line height - 1 - y, and y = 0
            // is the bottom row.
            var tokens = level.Layout[height - 1 - y].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (var x = 0; x < width; x++)
            {
                // The scene object sits at the origin, so cell (x, y) is at world point (x, y), as
                // Screen's board heading states.
                var cellObject = Make(sceneObject, "Cell_" + x + "_" + y, x, y);
                cellObject.AddComponent<SpriteRenderer>().sprite = (x + y) % 2 == 0 ? cellEven : cellOdd;
                var cell = cellObject.AddComponent<Match3BoardCellProp>();
                cell.X = x;
                cell.Y = y;
                // FigureName returns null for #, so a deleted cell gets no figure.
                cell.Deleted = tokens[x] == "#";
                PlaceFigure(cell, tokens[x]);
            }
        }

        scene.Title = level.Name;
        scene.Width = width;
        scene.Height = height;
        scene.rule_type = level.Rule;
        scene.StandartRuleTurnsNeed = level.Turns;
        scene.StandartRuleTimeNeed = level.Seconds;
        scene.StarsAwardValues = level.Stars;
        scene.boardCellBackEven = cellEven;
        scene.boardCellBackOdd = cellOdd;
        scene.figureCollectionPrefab = Prefab("Match3FigureCollection");
        scene.borderPrefab = Prefab("border").GetComponent<Match3Border>();
        // Drops are the prefabs themselves, not copies.
        scene.dropPrefabList = Enumerable.Range(0, level.Colors).Select(id => Prefab("figure_" + id).GetComponent<Match3FigureProp>()).ToList();
        // Empty defaults that a level's Setup may replace.
        scene.secretPrefabList = new List<Match3FigureProp>();
        scene.DeleteListFigureRule = new DeleteFigureCountRule[0];
        var compliment = Root("Compliment").AddComponent<Animator>();
        compliment.parameters = new AnimatorControllerParameter[0];
        // The compliment animator goes into a private field by reflection; it has no parameters,
        // so Screen shows only its PlayedState.
        Set(scene, "_complimentAnimator", compliment);
        var comboFX = Root("ComboFX");
        comboFX.AddComponent<Animator>();
        Set(scene, "animatorCreateComboFX", comboFX.AddComponent<Match3AnimatorCombo>());
        // Setup runs after every default above, so its values win.
        level.Setup?.Invoke(scene);

        var particles = Root("Particles");
        particles.AddComponent<ParticlesRenderChanger>();
        var sparks = Make(particles, "Sparks");
        sparks.AddComponent<ParticleSystem>();
        sparks.AddComponent<ParticleSystemRenderer>();

        var sound = Root("LevelSound");
        sound.AddComponent<AudioSource>();
        var levelSound = sound.AddComponent<LevelSound>();
        // Every public AudioClip field of LevelSound gets a one-sample clip named after the field,
        // so a newly added clip field is filled with no change here.
        foreach (var field in typeof(LevelSound).GetFields().Where(field => field.FieldType == typeof(AudioClip)))
        {
            field.SetValue(levelSound, AudioClip.Create(field.Name, 1, 1, 44100, false));
        }

        BuildLevelGUI();
    }

    /// <summary>
    /// Level interface: turn and score labels, three task slots, one bonus button per BonusType
    /// value, and bonus, intro and lose dialogs that start hidden.
    /// </summary>
    private static void BuildLevelGUI()
    {
        var canvas = Root("LevelGUI");
        var gui = canvas.AddComponent<LevelGUI>();
        gui.TurnText = Label(canvas, "Turns", string.Empty);
        gui.ScoreText = Label(canvas, "Score", string.Empty);
        gui.TaskList = Enumerable.Range(1, 3).Select(index =>
        {
            var taskObject = Make(canvas, "Task" + index);
            var task = taskObject.AddComponent<Match3TaskGUI>();
            task.image = Make(taskObject, "Task" + index + "Icon").AddComponent<Image>();
            task.count = Label(taskObject, "Task" + index + "Count", string.Empty);
            task.check = Make(taskObject, "Task" + index + "Check").AddComponent<Image>();
            task.check.gameObject.SetActive(false);
            return task;
        }).ToArray();

        // Each bonus object and its children are named after the enum value, which is the name
        // that Press and Screen see.
        foreach (GameController.BonusType index in Enum.GetValues(typeof(GameController.BonusType)))
        {
            var bonusObject = Make(canvas, index.ToString());
            var bonus = bonusObject.AddComponent<BonusButtonController>();
            bonus.index = index;
            Set(bonus, "BonusBtn", bonusObject.AddComponent<Button>());
            Set(bonus, "CountText", Label(bonusObject, index + "Count", string.Empty));
            Set(bonus, "BoosterImage", Make(bonusObject, index + "Icon").AddComponent<Image>());
            Set(bonus, "CooldownImage", Make(bonusObject, index + "Cooldown").AddComponent<Image>());
        }

        // The dialog is built inactive and shows only when the game activates it.
        var dialogObject = Make(canvas, "BonusDialog");
        dialogObject.SetActive(false);
        var dialog = dialogObject.AddComponent<BonusDialogController>();
        Set(dialog, "MessageText", Label(dialogObject, "BonusMessage", string.Empty));
        Set(dialog, "DailyBoostBtn", MakeButton(dialogObject, "BuyBoosterBtn"));
        Set(dialog, "AdsBoostBtn", MakeButton(dialogObject, "AdsBoosterBtn"));
        Set(dialog, "CountText", Label(dialogObject, "BonusCoins", string.Empty));
        Set(dialog, "DailyBoostImage", Make(dialogObject, "BuyBoosterIcon").AddComponent<Image>());
        Set(dialog, "AdsBoostImage", Make(dialogObject, "AdsBoosterIcon").AddComponent<Image>());
        Set(dialog, "BoostList", Sprites("hammer", "chest", "resort"));
        dialog.CloseBtn = MakeButton(dialogObject, "CloseBonusBtn", "Закрыть");
        gui.BonusDialog = dialog;

        var introObject = Make(canvas, "IntroDialog");
        introObject.SetActive(false);
        var intro = introObject.AddComponent<IntroDialogController>();
        intro.MainText = Label(introObject, "IntroTitle", string.Empty);
        intro.QuestText = Label(introObject, "IntroSubtitle", string.Empty);
        intro.ScoreText = Label(introObject, "IntroScore", string.Empty);
        intro.starList = Enumerable.Range(1, 3).Select(index => Make(introObject, "Star" + index).AddComponent<Image>()).ToArray();
        gui.IntroDialog = intro;
        gui.PlayBtn = MakeButton(introObject, "PlayBtn", "Играть");
        // Prefab name prefixes for the two boosters; each gets colours 0 to 5, the six that
        // BuildPrefabs makes.
        var boosterFigures = new[] { "h_bomb_", "c_bomb_" };
        for (var i = 0; i < boosterFigures.Length; i++)
        {
            var boosterObject = Make(introObject, "Booster" + (i + 1));
            var booster = boosterObject.AddComponent<Match3BoosterButton>();
            // The button's click calls Select, so "press Booster1" selects the first booster.
            boosterObject.AddComponent<Button>().onClick.AddListener(booster.Select);
            booster.selectImage = Make(boosterObject, "Booster" + (i + 1) + "Select").AddComponent<Image>();
            booster.selectImage.gameObject.SetActive(false);
            booster.checkImage = Make(boosterObject, "Booster" + (i + 1) + "Check").AddComponent<Image>();
            booster.checkImage.gameObject.SetActive(false);
            booster.iconImage = Make(boosterObject, "Booster" + (i + 1) + "Icon").AddComponent<Image>();
            booster.buyImage = Make(boosterObject, "Booster" + (i + 1) + "Buy").AddComponent<Image>();
            booster.buyImage.gameObject.SetActive(false);
            booster.disableImage = Make(boosterObject, "Booster" + (i + 1) + "Disable").AddComponent<Image>();
            booster.disableImage.gameObject.SetActive(false);
            booster.countImage = Make(boosterObject, "Booster" + (i + 1) + "CountImage").AddComponent<Image>();
            booster.countText = Label(booster.countImage.gameObject, "Booster" + (i + 1) + "Count", "3");
            // ToArray runs the lambda at once, so i is still this iteration's value.
            booster.figurePrefabList = Enumerable.Range(0, 6).Select(id => Prefab(boosterFigures[i] + id).GetComponent<Match3FigureProp>()).ToArray();
        }

        // Hidden until the game shows it; its two buttons are stored on the interface.
        gui.LoseDialog = Make(canvas, "LoseDialog");
        gui.LoseDialog.SetActive(false);
        Label(gui.LoseDialog, "LoseText", "Ходы закончились");
        gui.BuyTurnBtn = MakeButton(gui.LoseDialog, "BuyTurnsBtn", "Ещё ходы за 1 монету");
        gui.LeaveBtn = MakeButton(gui.LoseDialog, "LeaveBtn", "В комнату");
    }

    /// <summary>
    /// A token is the figure part, then optional "+m" and "+b" flags. "2+m" places mud_2 and then
    /// figure_2, both children of the cell; "2+b" places figure_2 with an ice child as its block.
    /// </summary>
    private static void PlaceFigure(Match3BoardCellProp cell, string token)
    {
        var parts = token.Split('+');
        if (parts.Contains("m"))
        {
            Place(cell, "mud_2");
        }

        var name = FigureName(parts[0]);
        // "." and "#" place no figure; mud from "+m" is still placed, so ".+m" gives mud under an
        // empty cell.
        if (name == null)
        {
            return;
        }

        var figure = Place(cell, name);
        if (parts.Contains("b"))
        {
            // The ice is copied directly rather than through Place, so it gets no parentCell and
            // is not taken as the cell's waffer.
            var block = Object.Instantiate(Prefab("ice"));
            block.name = "ice";
            // As a child of the figure it sits over the figure and moves with it.
            block.transform.SetParent(figure.transform);
            block.transform.localPosition = Vector3.zero;
            figure.blockFigure = block.GetComponent<Match3FigureProp>();
        }
    }

    /// <summary>
    /// The first character picks the kind and the rest is the colour: "s3" gives secret_3, "k103"
    /// gives rocket_1_03 and "0" gives figure_0.
    /// </summary>
    private static string FigureName(string token)
    {
        var colour = token.Substring(1);
        switch (token[0])
        {
            case '.':
            case '#':
                return null;
            case 'r': return "r_bomb";
            case 'n': return "nut";
            case 'g': return "grass";
            case 'h': return "h_bomb_" + colour;
            case 'v': return "v_bomb_" + colour;
            case 'c': return "c_bomb_" + colour;
            case 'x': return "cross_" + colour;
            case 'p': return "paint_" + colour;
            case 's': return "secret_" + colour;
            case 'w': return "watch_" + colour;
            // A rocket token's second character is a one-digit colour; everything after it is the
            // direction.
            case 'k': return "rocket_" + token[1] + "_" + token.Substring(2);
            // Any other token is taken as a plain figure colour.
            default: return "figure_" + token;
        }
    }

    /// <summary>
    /// Copies a prefab under a cell. The copy is active, since the holder's inactivity is not
    /// copied, but it waits under its still inactive scene root.
    /// </summary>
    private static Match3FigureProp Place(Match3BoardCellProp cell, string name)
    {
        var figureObject = Object.Instantiate(Prefab(name));
        figureObject.name = name;
        // Parenting first and then zeroing the local position centres the figure on its cell.
        figureObject.transform.SetParent(cell.transform);
        figureObject.transform.localPosition = Vector3.zero;
        var figure = figureObject.GetComponent<Match3FigureProp>();
        figure.parentCell = cell;
        // A waffer is recorded on the cell, which is where Cell in Program reads mud and paint.
        if (figure.IsWaffer)
        {
            cell.wafferFigure = figure;
        }
        return figure;
    }

    /// <summary>
    /// Returns the prefab's own component, not a copy, for use in rules and secret lists.
    /// </summary>
    public static Match3FigureProp Figure(string name) => Prefab(name).GetComponent<Match3FigureProp>();

    public static DeleteFigureCountRule Rule(string name, int count) => new DeleteFigureCountRule { Type = Figure(name), Count = count };

    private static GameObject Prefab(string name)
    {
        // Unity's null check also counts a destroyed holder as missing, so the prefabs are built
        // again.
        if (!holder)
        {
            BuildPrefabs();
        }

        // An unknown name throws KeyNotFoundException.
        return prefabs[name];
    }

    // The prefabs sit under an inactive holder kept across scene loads, so that their copies are active.
    private static void BuildPrefabs()
    {
        // Clearing matters on a rebuild, where the old entries refer to destroyed objects.
        prefabs.Clear();
        holder = new GameObject("Prefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);

        // Generator links: each colour's paint jar points to paint_waffer_a, and paint_waffer_a
        // points to paint_waffer_b.
        var paintSecond = FigurePrefab("paint_waffer_b", -1, -1, Match3FigureProp.wafferTagStr);
        var paintFirst = FigurePrefab("paint_waffer_a", -1, -1, Match3FigureProp.wafferTagStr);
        paintFirst.GeneratorCreatedPrefab = paintSecond.gameObject;
        paintFirst.IsCantDelete = paintSecond.IsCantDelete = true;
        var standart = new List<GameObject>();
        var super = new List<GameObject>();
        var special = new List<GameObject>();
        for (var id = 0; id < 6; id++)
        {
            // For each of the six colours: figure_, plain figures; -1 means no explosion and
            // CountCreate 0. The row and column bombs get 4 and the c_bomb gets 5. Cross and
            // rockets pass 0, so they explode with CountCreate 0. Secret, watch and paint pass -1.
            standart.Add(FigurePrefab("figure_" + id, id).gameObject);
            super.Add(FigurePrefab("h_bomb_" + id, id, 4).gameObject);
            super.Add(FigurePrefab("v_bomb_" + id, id, 4).gameObject);
            super.Add(FigurePrefab("c_bomb_" + id, id, 5).gameObject);
            special.Add(FigurePrefab("cross_" + id, id, 0).gameObject);
            special.Add(FigurePrefab("secret_" + id, id).gameObject);
            special.Add(FigurePrefab("watch_" + id, id).gameObject);
            var paint = FigurePrefab("paint_" + id, id);
            paint.GeneratorCreatedPrefab = paintFirst.gameObject;
            special.Add(paint.gameObject);
            // a rocket turns a quarter after each turn
            var rockets = new[] { "01", "03", "05", "07" }.Select(direction => FigurePrefab("rocket_" + id + "_" + direction, id, 0)).ToArray();
            for (var i = 0; i < rockets.Length; i++)
            {
                // The links form a cycle: 01 to 03, 05, 07 and back to 01.
                rockets[i].GeneratorCreatedPrefab = rockets[(i + 1) % rockets.Length].gameObject;
            }
            special.AddRange(rockets.Select(rocket => rocket.gameObject));
        }
        // The rainbow bomb has ID -1, so it belongs to no colour.
        super.Add(FigurePrefab("r_bomb", -1, 5).gameObject);

        // Nut, grass, mud and ice stay out of the collection lists, so only a layout places them.
        var nut = FigurePrefab("nut", -1);
        nut.IsNeedDownToWin = true;
        nut.IsCantDelete = true;
        var grass = FigurePrefab("grass", -1);
        grass.IsCanMove = false;
        grass.IsGenerator = true;
        grass.LiveCount = 1;
        // Grass names itself as the figure it generates.
        grass.GeneratorCreatedPrefab = grass.gameObject;
        var mudLast = FigurePrefab("mud_1", -1, -1, Match3FigureProp.wafferTagStr);
        mudLast.LiveCount = 1;
        // Mud with two lives leads to mud_1 with one, which is the M and m that Cell prints.
        var mud = FigurePrefab("mud_2", -1, -1, Match3FigureProp.wafferTagStr);
        mud.LiveCount = 2;
        mud.GeneratorCreatedPrefab = mudLast.gameObject;
        // Only the block tag puts a sprite on the block sorting layer; ice also gets no collider
        // and cannot move.
        FigurePrefab("ice", -1, -1, Match3FigureProp.blockTagStr);

        // The lists hold 6 standard figures, 19 super figures (three bombs per colour plus the
        // rainbow) and 48 specials (cross, secret, watch, paint and four rockets per colour).
        var collectionObject = Make(holder, "Match3FigureCollection");
        var collection = collectionObject.AddComponent<Match3FigureCollection>();
        collection.StandartFigureObject = standart.ToArray();
        collection.SuperFigure = super.ToArray();
        collection.SpecialFigure = special.ToArray();
        prefabs[collectionObject.name] = collectionObject;

        var border = Make(holder, "border");
        border.AddComponent<SpriteRenderer>();
        // The border prefab has 24 blank sprites.
        border.AddComponent<Match3Border>().spriteList = Enumerable.Range(0, 24).Select(index => Blank("border" + index)).ToArray();
        prefabs[border.name] = border;
    }

    // A figure's prefab: the colour, a collider for clicks, an animator with the figure's parameters, a sprite.
    // A bomb explodes when deleted (countCreate: the combination that makes it); waffers and blocks stay put.
    private static Match3FigureProp FigurePrefab(string name, int id, int countCreate = -1, string tag = "Untagged")
    {
        // The object's name is the key in prefabs and the name that Code in Program decodes.
        var figureObject = Make(holder, name);
        figureObject.tag = tag;
        var figure = figureObject.AddComponent<Match3FigureProp>();
        figure.ID = id;
        // Only untagged figures move and get a 3D BoxCollider, so Screen's 2D collider list never
        // shows board figures.
        figure.IsCanMove = tag == "Untagged";
        figure.IsBoomWhenDelete = countCreate >= 0;
        figure.CountCreate = Math.Max(countCreate, 0);
        if (figure.IsCanMove)
        {
            figureObject.AddComponent<BoxCollider>();
        }
        figureObject.AddComponent<Animator>().parameters = Parameters(FigureParameters);
        var sprite = Make(figureObject, "sprite").AddComponent<SpriteRenderer>();
        sprite.sprite = Blank(name);
        // Block-tagged prefabs draw on the block layer, all others on the content layer.
        sprite.sortingLayerName = tag == Match3FigureProp.blockTagStr ? Match3FigureProp.blockSortLayerStr : Match3FigureProp.contentSortLayerStr;
        prefabs[name] = figureObject;
        return figure;
    }

    /// <summary>
    /// Top-level object, created inactive and recorded so that OnSceneLoaded activates it.
    /// </summary>
    private static GameObject Root(string name, float x = 0, float y = 0)
    {
        var gameObject = new GameObject(name);
        gameObject.SetActive(false);
        gameObject.transform.position = new Vector3(x, y);
        // Anything not reached from a recorded root stays inactive.
        built.Add(gameObject);
        return gameObject;
    }

    /// <summary>
    /// A child keeps its own active flag but wakes only when its root is activated; it is not
    /// recorded in built.
    /// </summary>
    private static GameObject Make(GameObject parent, string name, float x = 0, float y = 0)
    {
        var gameObject = new GameObject(name);
        gameObject.transform.SetParent(parent.transform);
        gameObject.transform.localPosition = new Vector3(x, y);
        return gameObject;
    }

    /// <summary>
    /// The camera is a root, so it wakes with the scene.
    /// </summary>
    private static void MakeCamera(float x, float y, float size)
    {
        var camera = Root("Main Camera", x, y).AddComponent<Camera>();
        // Setting z to -10 puts the camera behind the z = 0 plane that the board and props use.
        camera.transform.position = new Vector3(x, y, -10);
        camera.orthographicSize = size;
    }

    /// <summary>
    /// Adds a Text on a new child and returns it, so a caller can store it in a component field.
    /// </summary>
    private static Text Label(GameObject parent, string name, string text)
    {
        var label = Make(parent, name).AddComponent<Text>();
        label.text = text;
        return label;
    }

    /// <summary>
    /// The button's label is a child named after the button with "Text" added.
    /// </summary>
    private static Button MakeButton(GameObject parent, string name, string text = "")
    {
        var button = Make(parent, name).AddComponent<Button>();
        Label(button.gameObject, name + "Text", text);
        return button;
    }

    /// <summary>
    /// These 2D colliders are the click targets that Screen lists.
    /// </summary>
    private static void Collider(GameObject gameObject, float width, float height)
    {
        gameObject.AddComponent<BoxCollider2D>().size = new Vector2(width, height);
    }

    /// <summary>
    /// Only names are given; the type of each parameter is left at its default.
    /// </summary>
    private static AnimatorControllerParameter[] Parameters(params string[] names) =>
        names.Select(name => new AnimatorControllerParameter { name = name }).ToArray();

    /// <summary>
    /// The pivot is at the centre and the scale is 100 pixels a unit, so the default sprite covers
    /// one unit.
    /// </summary>
    private static Sprite Blank(string name, int width = 100, int height = 100) =>
        Sprite.Create(new Texture2D(width, height) { name = name }, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), 100);

    private static Sprite[] Sprites(params string[] names) => names.Select(name => Blank(name)).ToArray();

    // A field that Unity would fill from the scene, private ones included.
    private static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
}
