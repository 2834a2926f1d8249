/*
 * Runs one match-3 level: Start builds the logical board from scene cells named Cell_x_y, counts
 * grass, rockets and mud lives, and reports the starting turn or time budget through the
 * callbacks. Each frame, Update advances the countdown and refills empty top cells of each column.
 * Figures call back into it as they move, land and get deleted, and three shared counters
 * (movingStage, deletingStage, resortingStage) gate player input, refilling and the end-of-turn
 * checks. When a figure lands, FinishCombo turns a special swap or a colour line into a deletion
 * list that the DeleteByList coroutine works through. Once the whole board has settled,
 * AfterFigureDown checks for a win or loss, spreads grass, advances rockets and reshuffles if no
 * move is left. A win starts celebration mode, which detonates the special figures and converts
 * leftover turns or seconds into line bombs, then saves the stars and loads the room scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Match3SceneProp : MonoBehaviour
{
    /// <summary>
    /// Delays in seconds, passed to WaitForSeconds by the deletion and celebration coroutines.
    /// </summary>
    const float delayBeforeDetonate         = 0;
    const float delayRainbowReplace         = 0.3f;
    const float delayShowCompliment5        = 2;
    const float delayShowGameWin            = 1;
    const float delayAfterDetonate          = 0;
    const float delayAfterRainbowDetonate   = 0.24f;

    /// <summary>
    /// In time mode, every 3 colour combos inside one turn make the next refill drop a watch;
    /// GetWatchPrefab subtracts 3 from countColorCombo for each watch it hands out.
    /// </summary>
    const int addWatchEveryColorCombo = 3;
    const int watchTimeBonus = 5;       // бонус за часики - сколько секунд добавлять

    /// <summary>
    /// Default board side used for Width and Height; pixelPerUnit converts sprite pixels to world
    /// units, so a 100-pixel cell sprite gives a cell 1 unit wide.
    /// </summary>
    const int usuallyBoardSize = 9;
    const float pixelPerUnit = 100;

    /// <summary>
    /// Chain bonus per deleted figure, paid from the second combo of a turn onward: a second combo
    /// that deletes 4 figures adds 240 points.
    /// </summary>
    const int bonusScoreComboChain = 60;

    const int bonusScoreRuleFugure = 100;       // очков за удаление фигуры указанной в правилах лвл
    const int bonusScoreRuleSuperFugure = 1000; // очков за удаление фишки с эффектом
    const int bonusScoreRuleCombo = 5000;       // очков за спец комбо указанной в правилах лвл

    // какое количество фишек надо удалить, чтобы получить комплимент
    const int delCountComplimentBravo = 12;
    /// <summary>
    /// Thresholds on figures deleted in one turn; ShowComboChain plays the compliment for the band
    /// the running total falls in, at most once per band per turn.
    /// </summary>
    const int delCountComplimentAmazing = 24;
    const int delCountComplimentIncredibly = 36;
    const int delCountComplimentGodlike = 52;

    /// <summary>
    /// Only the celebration loops check this: once gameScore reaches it, the remaining turns or
    /// seconds are no longer turned into bonus line bombs.
    /// </summary>
    const int maxScoreBonusMode = 50000;    // после набора указанных очков уровень завершается с удалением эффектных секретных фишек

    public string Title;                    // заголовок, отображается в диалоге при проигрыше или победе
    public string SubTitle;                 // подзаголовок, для триальной версии, отображается только при проигрыше

    /// <summary>
    /// Start takes the cell size from the odd sprite if it is set, otherwise from the even one;
    /// with neither set, cellWidth and cellHeight stay 0.
    /// </summary>
    public Sprite boardCellBackEven;
    public Sprite boardCellBackOdd;

    /// <summary>
    /// Set in Start only after the board exists, and cleared on destroy or quit; DropNewFigures,
    /// CreateSecret, DetonatePaint and CheckSwapFigures do nothing while it is null.
    /// </summary>
    public static Match3SceneProp currentScene;
    /// <summary>
    /// A value of 0 turns the limit off: CheckEndGame ignores a zero turn limit and CheckCountDown
    /// ignores a zero time limit, and BuyTurns relies on this.
    /// </summary>
    public int StandartRuleTurnsNeed;       // Количество ходов по умолчанию
    public int StandartRuleTimeNeed;        // количество секунд по умолчанию

    public int totalPaintJar;       // сколько джидов краски должно быть на уровне
    /// <summary>
    /// GetSecretPrefab spreads this many secret drops over roughly three refills per allowed turn;
    /// with 0 it never drops one and never divides by it.
    /// </summary>
    public int totalSecretDrop;     // сколько секретных фишек должно быть на уровне

    /// <summary>
    /// Instantiated in Start only when the static Match3FigureCollection.allFigureList is still
    /// null, so the collection is shared by every later scene.
    /// </summary>
    public GameObject figureCollectionPrefab;
    /// <summary>
    /// Refill picks from this list uniformly at random; if it is empty, DropNewFigures logs an
    /// error and stops refilling for that frame.
    /// </summary>
    public List<Match3FigureProp> dropPrefabList;
    public List<Match3FigureProp> secretPrefabList;     // список секретных фишек, которые могут упасть

    /// <summary>
    /// A target above zero makes the task part of RuleNumber and RuleCheck, and most matching
    /// combos then add bonusScoreRuleCombo; zero leaves the task out.
    /// </summary>
    public int winLineCombination;          // задание = собрать простую линию
    public int winBombCombination;          // задание = собрать бомбу
    public int winRainbowCombination;       // задание = собрать восьмицветную бомбу
    public int winDoubleLineCombination;    // задание = сделать две полосатые линии
    public int winLineBombCombination;      // задание = сделать полосатую линию и бомбу
    public int winLineRainbowCombination;   // задание = сделать полосатую линию и восьмицветную бомбу
    public int winDoubleBombCombination;    // задание = сделать 2 бомбы
    public int winBombRainbowCombination;   // задание = сделать бомбу и восьмицветную бомбу
    public int winDoubleRainbowCombination; // задание = сделать 2 восьмицветных бомбы

    /// <summary>
    /// Progress counters go up on every matching combo, whether or not the matching win target is
    /// set.
    /// </summary>
    private int lineCombination;            // сколько простых линий сделано
    private int bombCombination;            // сколько бомб сделано
    private int rainbowCombination;         // сколько восьмицветных бомб сделано
    private int doubleLineCombination;      // сколько раз сделали две полосатые линии
    private int lineBombCombination;        // сколько раз сделали полосатую линию и бомбу
    private int lineRainbowCombination;     // сколько раз сделали полосатую линию и восьмицветную бомбу
    private int doubleBombCombination;      // сколько раз сделали 2 бомбы
    private int bombRainbowCombination;     // сколько раз сделали бомбу и восьмицветную бомбу
    private int doubleRainbowCombination;   // сколько раз сделали 2 восьмицветных бомбы

    /// <summary>
    /// Summed in CreateBoard from the LiveCount of every mud waffer, then lowered by DecreaseMud,
    /// which never takes it below 0.
    /// </summary>
    public int mudWafferNeed;
    /// <summary>
    /// Fixed when the board is built: true if the level started with any mud, so the mud task stays
    /// listed after all mud is cleared.
    /// </summary>
    private bool isWafferNeed;

    public Match3Border borderPrefab;   // префаб для границы

    /// <summary>
    /// OnTurn receives remaining turns, OnTimer remaining seconds and OnScore the running total;
    /// OnTask fires at start and on every score change. If OnLose is set, it replaces the default
    /// return to the room scene.
    /// </summary>
    public System.Action<int> OnTurn;
    public System.Action<int> OnTimer;
    public System.Action OnTask;
    public System.Action<int> OnScore;
    public System.Action OnLose;
    public System.Action OnCelebration;
    public System.Action OnLoadScene;

    [HideInInspector]
    public Match3SceneBoard board;      // логическое представление доски

    /// <summary>
    /// The scene must contain one object named Cell_x_y for every x below Width and y below Height;
    /// CreateBoard and CellCount look the cells up by those names.
    /// </summary>
    public int Width = usuallyBoardSize;
    public int Height = usuallyBoardSize;
    /// <summary>
    /// Score wins at the third star threshold; every other type wins when all RuleCheck entries are
    /// met, and CountDown also switches the level to a time limit instead of a turn limit.
    /// </summary>
    public enum RuleType
    {
        Score,
        DeleteListFigure,
        DownListFigure,
        PaintCells,
        CountDown,
    }
    public RuleType rule_type;
    /// <summary>
    /// Per-figure targets, matched to deleted figures by name in CheckDeleteListFigureRule;
    /// CreateBoard resets their progress and replaces a mud rule's Count with mudWafferNeed.
    /// </summary>
    public DeleteFigureCountRule[] DeleteListFigureRule;

    private int countPaintJar;
    /// <summary>
    /// Counts every figure DropFigure creates; paint jar and secret drops are spaced by this
    /// number.
    /// </summary>
    private int countDrop;
    [HideInInspector]
    public int countChange;
    private int countGrass;
    /// <summary>
    /// One-settle cooldown for grass spreading: GrowGrass only sets it to 1 the first time, and
    /// deleting any grass puts it back to 0.
    /// </summary>
    private int countNewGrass;
    /// <summary>
    /// Fixed at board creation: rockets can only be dropped on levels that started with at least
    /// one rocket.
    /// </summary>
    private bool isSpawnRocket;
    /// <summary>
    /// Consumed by the first GetRocketPrefab call after each RocketTurn, so at most one rocket
    /// drops per player turn.
    /// </summary>
    private bool alreadyDropRocket;
    /// <summary>
    /// Set by OnMakeTurn and cleared by RocketTurn, so rockets advance once per player move and not
    /// on every cascade settle.
    /// </summary>
    private bool isRocketTurn;
    private int countRocket;
    /// <summary>
    /// Colour combos in the current turn; drives the chain bonus and, in time mode, watch drops,
    /// and is reset by OnMakeTurn.
    /// </summary>
    private int countColorCombo;
    private int countDeleteByTurn;
    /// <summary>
    /// Highest compliment threshold already shown this turn, so each band plays at most once.
    /// </summary>
    private int lastCompliment;

    public bool IsTimeMode { get { return rule_type == RuleType.CountDown; } }

    /// <summary>
    /// World size of one cell; GetOutOfBoard scales grid offsets by it, and new figures start one
    /// cellHeight above their top cell.
    /// </summary>
    private float cellWidth;
    private float cellHeight;

    private int gameTurns;
    private int gameScore;
    private int countSecretDrop;
    /// <summary>
    /// Elapsed level time, not time left; watches subtract from it to give seconds back.
    /// </summary>
    private TimeSpan gameTime;

    [HideInInspector]
    public bool dialogVisible;

    /// <summary>
    /// Set when the end-of-turn checks run or a deletion starts, so further landings in the same
    /// settle do not repeat them; cleared when a move starts, a turn starts or the last running
    /// deletion finishes.
    /// </summary>
    private bool needCheckResorting;
    [HideInInspector]
    public int resortingStage;
    [HideInInspector]
    public int deletingStage;
    [HideInInspector]
    public int movingStage;
    /// <summary>
    /// Set once celebration begins; it blocks player input, the countdown loss, compliments and
    /// match sounds, and makes later settles restart the celebration.
    /// </summary>
    private bool isAlreadyWin;

    /// <summary>
    /// Ascending score thresholds for 1 to 3 stars; with {1000, 2000, 3000} a score of 2500 gives 2
    /// stars, and index 2 is the Score rule's win target.
    /// </summary>
    public int[] StarsAwardValues = new int[3];
    /// <summary>
    /// Colour of the paint jars to drop; a negative value turns paint jar drops off.
    /// </summary>
    public int paintJarID = Match3FigureProp.UnColorID;

    private readonly List<Match3Booster> boosterList = new List<Match3Booster>(1);
    /// <summary>
    /// True only when nothing is moving, deleting or being reshuffled and the level is not yet won.
    /// </summary>
    public bool IsPlayerStage
    {
        get
        {
            return deletingStage == 0 && movingStage == 0 && resortingStage == 0 && !isAlreadyWin;
        }
    }

    /// <summary>
    /// Plays the states Show1 to Show5; when it is missing Start logs an error, and every use
    /// checks for null.
    /// </summary>
    [SerializeField]
    private Animator _complimentAnimator;

    [SerializeField]
    private Match3AnimatorCombo animatorCreateComboFX;

    public List<Vector3> ruleLandungPos = new List<Vector3>(4);

    /// <summary>
    /// Holds figures that rules require to be dropped again, per column, and which columns are
    /// locked for them.
    /// </summary>
    private readonly DropDownPull dropPull = new DropDownPull();

    private GameController Game
    {
        get { return GameController.Instance; }
    }

    /// <summary>
    /// The order matters: the cell size and figure collection are needed by CreateBoard, and
    /// currentScene is published only after the board exists.
    /// </summary>
    private void Start()
    {
        if (boardCellBackEven != null || boardCellBackOdd != null)
        {
            // The odd sprite wins when both are set; its pixel rect is divided by pixelPerUnit to
            // get world units.
            Sprite cellSprite = boardCellBackOdd ?? boardCellBackEven;
            cellWidth = cellSprite.rect.width / pixelPerUnit;
            cellHeight = cellSprite.rect.height / pixelPerUnit;
        }

        if(Match3FigureCollection.allFigureList == null)
        {
            GameObject collectionObject = Instantiate(figureCollectionPrefab);
            if (null == collectionObject)
            {
                Debug.LogError("Match3SceneProp.Start: Can't instantiate figureCollectionPrefab");
                return;
            }
            Match3FigureCollection.allFigureList = collectionObject.GetComponent<Match3FigureCollection>();
        }

        gameTurns = 0;
        // Reports the full starting budget before the board is built, as seconds in time mode and
        // as turns otherwise.
        if (IsTimeMode)
        {
            if(OnTimer!=null)
            {
                OnTimer(StandartRuleTimeNeed);
            }
        }
        else
        {
            if (OnTurn != null)
            {
                OnTurn(StandartRuleTurnsNeed);
            }
        }

        CreateBoard();
        currentScene = this;
        board.HasPossibleCombo();

        gameTime = new TimeSpan();
        // Flags every movable figure so FinishCombo treats it as a candidate when figures land.
        CheckComboAtStart();
        CropBackgroundOverAndFrontCell();

        // With a level GUI present, the level starts paused behind its dialog, and Update stays
        // idle until dialogVisible is cleared.
        LevelGUI gui = FindObjectOfType<LevelGUI>();
        if(gui != null)
        {
            gui.Load(this);
            dialogVisible = true;
        }
        if(_complimentAnimator == null)
        {
            Debug.LogError("Can't find scene animator (for compliment messages)");
        }

        if (OnTask != null)
        {
            OnTask();
        }
    }

    /// <summary>
    /// Nothing runs until Start has built the board; an open dialog pauses both the countdown and
    /// refilling.
    /// </summary>
    private void Update()
    {
        if (board == null)
        {
            return;
        }
        
        if(!dialogVisible)
        {
            CheckCountDown();
            DropNewFigures();
        }
    }

    private void OnApplicationQuit()
    {
        currentScene = null;
    }

    private void OnDestroy()
    {
        currentScene = null;
    }

    /// <summary>
    /// GameObject.Find returns null for a missing Cell_x_y name, and the GetComponent call on it
    /// then throws, so the scene layout must match Width and Height.
    /// </summary>
    private void CreateBoard()
    {
        board = new Match3SceneBoard(Width, Height);
        // Copies the serialized rules into a new array of the same rule objects, so a null array
        // becomes an empty one while the progress reset below still changes the original rule
        // objects.
        List<DeleteFigureCountRule> JobList = new List<DeleteFigureCountRule>();
        if (DeleteListFigureRule != null)
        {
            JobList.AddRange(DeleteListFigureRule);
        }

        for (int x = 0; x < Width; x++)
        {
            for (int y = 0; y < Height; y++)
            {
                GameObject cellObject = GameObject.Find("Cell_" + x + "_" + y);
                board[x, y] = cellObject.GetComponent<Match3BoardCellProp>();

                Match3FigureProp cellFigure = board.GetFigure(x, y);
                if (cellFigure != null)
                {
                    if (cellFigure.IsGrass)
                    {
                        countGrass++;
                    }
                    if(cellFigure.IsRocket)
                    {
                        countRocket++;
                    }
                }

                Match3FigureProp cellWafer = board[x, y].wafferFigure;
                if (cellWafer != null && cellWafer.IsMud)
                {
                    mudWafferNeed += cellWafer.LiveCount;
                }
            }
        }
        isWafferNeed = mudWafferNeed > 0;
        isSpawnRocket = countRocket > 0;

        DeleteListFigureRule = JobList.ToArray();
        if (DeleteListFigureRule != null)
        {
            foreach (DeleteFigureCountRule item in DeleteListFigureRule)
            {
                item.already_find = 0;

                // A mud rule's target becomes the total of mud lives: three mud waffers with 2
                // lives each give a Count of 6.
                if (item.Type.IsMud)
                {
                    item.Count = mudWafferNeed;
                }
            }
        }
    }

    private void CheckComboAtStart()
    {
        foreach (Match3FigureProp figure in board.GetEveryFigure())
        {
            if (!figure.IsFixed)
            {
                figure.needCheckCombo = true;
            }
        }
    }

    /// <summary>
    /// Crops the top row's sprites against the object named BackGround, crops deleted cells in
    /// front of it, and gives each cell a border when borderPrefab is set.
    /// </summary>
    private void CropBackgroundOverAndFrontCell()
    {
        GameObject background = GameObject.Find("BackGround");
        for (int x = 0; x < Width; x++)
        {
            board[x, Height - 1].CropSpriteOver(background);
        }

        for (int x = 0; x < Width; x++)
        {
            for (int y = 0; y < Height; y++)
            {
                Match3BoardCellProp boardCell = board[x, y];
                if (boardCell.Deleted)
                {
                    boardCell.CropSpriteFront(background);
                }

                if (borderPrefab != null)
                {
                    boardCell.SetBorder(board, borderPrefab);
                }
            }
        }
    }

    /// <summary>
    /// Also returns early when the limit is 0, which BuyTurns uses to stop the clock.
    /// </summary>
    private void CheckCountDown()
    {
        if (!IsTimeMode)
        {
            return;
        }
        if(dialogVisible)
        {
            return;
        }
        if(isAlreadyWin)
        {
            return;
        }

        if(StandartRuleTimeNeed <= 0)
        {
            return;
        }

        // Frame time is converted to TimeSpan ticks; OnTimer fires only when the whole-second
        // count changes, so going from 4.98 s to 5.01 s with a 60 s limit reports 55.
        long deltaTicks = (long)(Time.deltaTime * (double)TimeSpan.TicksPerSecond);
        int oldSeconds = (int)gameTime.TotalSeconds;
        gameTime = gameTime.Add(new TimeSpan(deltaTicks));
        int curSeconds = (int)gameTime.TotalSeconds;
        if(OnTimer !=null && oldSeconds< curSeconds)
        {
            OnTimer(StandartRuleTimeNeed - curSeconds);
        }

        // The clock keeps running during cascades, but the loss is decided only once the board is
        // idle, so a running cascade can still finish.
        if (!IsPlayerStage)
        {
            return;
        }

        if (gameTime.TotalSeconds >= StandartRuleTimeNeed)
        {
            Debug.Log(string.Format("Время вышло: {0}/{1}", gameTime.TotalSeconds, StandartRuleTimeNeed));
            ShowGameLose(true);
            return;
        }
    }

    /// <summary>
    /// Checks for a win before the turn limit, so a win reached on the last allowed turn is a win
    /// and not a loss.
    /// </summary>
    private void CheckEndGame()
    {
        switch (rule_type)
        {
            case RuleType.Score:
                // Score levels end as soon as the score reaches the third star threshold.
                if (gameScore >= StarsAwardValues[2])
                {
                    Debug.Log(string.Format("Набрано очков: {0}/{1}", gameScore, StarsAwardValues[2]));
                    StartCelebrationMode();
                    return;
                }
                break;

            case RuleType.DownListFigure:
            case RuleType.DeleteListFigure:
            case RuleType.PaintCells:
            case RuleType.CountDown:
                if (CheckNeedDeleteRules())
                {
                    Debug.Log("Вся необходимые фигуры удалены!");
                    StartCelebrationMode();
                    return;
                }
                break;

            default:
                Debug.LogErrorFormat("CheckEndGame {0}", rule_type);
                break;
        }

        // A zero turn limit never ends the game; in time mode gameTurns still grows, so this check
        // needs StandartRuleTurnsNeed to be 0 there.
        if (StandartRuleTurnsNeed > 0
            && StandartRuleTurnsNeed <= gameTurns)
        {
            Debug.Log(string.Format("Ходы закончились: {0}/{1}", gameTurns, StandartRuleTurnsNeed));
            ShowGameLose(true);
        }
    }

    /// <summary>
    /// Yields what is left of each active task in a fixed order that must stay the same as
    /// RuleCheck's, because the two sequences are read side by side. Values go negative when a
    /// target is exceeded: target 2 with 3 done yields -1.
    /// </summary>
    public IEnumerable<int> RuleNumber()
    {
        if (rule_type == RuleType.PaintCells)
        {
            yield return PaintCellsNeed;
        }
        if (isWafferNeed)
        {
            yield return mudWafferNeed;
        }

        if (winLineCombination>0)
        {
            yield return winLineCombination - lineCombination;
        }
        if (winBombCombination > 0)
        {
            yield return winBombCombination - bombCombination;
        }
        if (winRainbowCombination > 0)
        {
            yield return winRainbowCombination - rainbowCombination;
        }
        if (winDoubleLineCombination > 0)
        {
            yield return winDoubleLineCombination - doubleLineCombination;
        }
        if (winLineBombCombination > 0)
        {
            yield return winLineBombCombination - lineBombCombination;
        }
        if (winLineRainbowCombination > 0)
        {
            yield return winLineRainbowCombination - lineRainbowCombination;
        }
        if (winDoubleBombCombination > 0)
        {
            yield return winDoubleBombCombination - doubleBombCombination;
        }
        if (winBombRainbowCombination > 0)
        {
            yield return winBombRainbowCombination - bombRainbowCombination;
        }
        if (winDoubleRainbowCombination > 0)
        {
            yield return winDoubleRainbowCombination - doubleRainbowCombination;
        }

        if (DeleteListFigureRule!=null)
        {
            foreach (DeleteFigureCountRule rule in DeleteListFigureRule)
            {
                // Waffer rules whose type still has lives are left out here and in RuleCheck; mud
                // progress comes from mudWafferNeed instead.
                if(rule.Type.IsWaffer 
                    && rule.Type.LiveCount>0)
                { }
                else
                {
                    yield return rule.Count - rule.already_find;
                }
            }
        }
    }

    /// <summary>
    /// Yields one met-or-not flag per active task, in the same order as RuleNumber.
    /// </summary>
    public IEnumerable<bool> RuleCheck()
    {
        if (rule_type == RuleType.PaintCells)
        {
            yield return PaintCellsNeed == 0;
        }
        if (isWafferNeed)
        {
            yield return mudWafferNeed <= 0;
        }

        if (winLineCombination > 0)
        {
            yield return winLineCombination <= lineCombination;
        }
        if (winBombCombination > 0)
        {
            yield return winBombCombination <= bombCombination;
        }
        if (winRainbowCombination > 0)
        {
            yield return winRainbowCombination <= rainbowCombination;
        }
        if (winDoubleLineCombination > 0)
        {
            yield return winDoubleLineCombination <= doubleLineCombination;
        }
        if (winLineBombCombination > 0)
        {
            yield return winLineBombCombination <= lineBombCombination;
        }
        if (winLineRainbowCombination > 0)
        {
            yield return winLineRainbowCombination <= lineRainbowCombination;
        }
        if (winDoubleBombCombination > 0)
        {
            yield return winDoubleBombCombination <= doubleBombCombination;
        }
        if (winBombRainbowCombination > 0)
        {
            yield return winBombRainbowCombination <= bombRainbowCombination;
        }
        if (winDoubleRainbowCombination > 0)
        {
            yield return winDoubleRainbowCombination <= doubleRainbowCombination;
        }

        if (DeleteListFigureRule != null)
        {
            foreach (DeleteFigureCountRule rule in DeleteListFigureRule)
            {
                if (rule.Type.IsWaffer
                    && rule.Type.LiveCount>0)
                { }
                else
                {
                    yield return rule.Count <= rule.already_find;
                }
            }
        }
    }

    /// <summary>
    /// Can run more than once: AfterFigureDown calls it again after every settle once the level is
    /// won, and the isAlreadyWin check keeps the win sound to the first call.
    /// </summary>
    private void StartCelebrationMode()
    {
        if (LevelSound.instance != null && !isAlreadyWin)
        {
            LevelSound.instance.GameWin();
        }
        StartCoroutine(DetonateAllSuperFigures());
    }

    /// <summary>
    /// Each run detonates the special figures that are on the board; the resulting cascade calls
    /// StartCelebrationMode again, so the rounds repeat until no specials and no turns or seconds
    /// remain, and only then is the win shown.
    /// </summary>
    private IEnumerator DetonateAllSuperFigures()
    {
        // Only the first run fires OnCelebration and waits out the Show5 compliment.
        bool isFirstWin = !isAlreadyWin;
        isAlreadyWin = true;
        if (OnCelebration != null && isFirstWin)
        {
            OnCelebration();
        }

        if (_complimentAnimator != null && isFirstWin)
        {
            _complimentAnimator.Play("Show5", 0);
            yield return new WaitForSeconds(delayShowCompliment5);
        }

        List<Match3FigureProp> deleteList = new List<Match3FigureProp>(Width * Height);
        foreach (Match3FigureProp figure in board.GetEveryFigure())
        {
            if(figure.IsBoomWhenDelete)
            {
                deleteList.Add(figure);
            }
        }

        // если конец по условиям уровня, но нет раскрученных специальных фишек - взрываем случайные
        if (deleteList.Count == 0)
        {
            bool isVerticalBomb = true;
            // With no specials left, each turn or slice of time still left becomes one random line
            // bomb, alternating vertical and horizontal; three turns left give up to three line
            // bombs.
            if (IsTimeMode)
            {
                while (gameTime.TotalSeconds < StandartRuleTimeNeed && gameScore < maxScoreBonusMode)
                {
                    // Takes up to watchTimeBonus seconds per step, so 12 seconds left are used as
                    // 5, 5 and 2.
                    gameTime += new TimeSpan(0, 0, Mathf.Min(watchTimeBonus, StandartRuleTimeNeed - (int)gameTime.TotalSeconds));
                    if(OnTimer!=null)
                    {
                        OnTimer(StandartRuleTimeNeed - (int)gameTime.TotalSeconds);
                    }

                    Match3FigureProp replaceFigure = ReplaceRandomCol(isVerticalBomb);
                    // A failed replacement still uses up the turn or seconds, and the loop goes on
                    // without waiting.
                    if (replaceFigure != null)
                    {
                        deleteList.Add(replaceFigure);
                        isVerticalBomb = !isVerticalBomb;
                        yield return new WaitForSeconds(delayAfterRainbowDetonate);
                    }
                }
            }
            else
            {
                while (gameTurns < StandartRuleTurnsNeed && gameScore < maxScoreBonusMode)
                {
                    gameTurns++;
                    if (OnTurn != null)
                    {
                        OnTurn(StandartRuleTurnsNeed - gameTurns);
                    }

                    Match3FigureProp replaceFigure = ReplaceRandomCol(isVerticalBomb);
                    if (replaceFigure != null)
                    {
                        deleteList.Add(replaceFigure);
                        isVerticalBomb = !isVerticalBomb;
                        yield return new WaitForSeconds(delayAfterRainbowDetonate);
                    }
                }
            }
        }

        // Nothing left to detonate and no turns or time left to convert, so the level ends after a
        // short pause.
        if (deleteList.Count == 0)
        {
            yield return new WaitForSeconds(delayShowGameWin);
            ShowGameWin();
        }
        else
        {
            StartDeleting(deleteList, null, delayBeforeDetonate, delayAfterDetonate);
        }
    }

    /// <summary>
    /// Takes a random figure and replaces it with the first super prefab of its colour that clears
    /// a column (or, for false, a row); returns null when that colour has no such prefab.
    /// </summary>
    private Match3FigureProp ReplaceRandomCol(bool isVerticalBomb)
    {
        Match3FigureProp figure = board.GetRandomFigure();

        // берём суперфишки
        foreach (Match3FigureProp superPrefab in Match3FigureCollection.allFigureList.GetSuperByColor(figure))
        {
            // если это вертикальная полосатая или кросс
            if (isVerticalBomb)
            {
                if (!superPrefab.IsColLineBomb)
                {
                    continue;
                }
            }
            else // если это горизонтальная полосатая или кросс
            {
                if (!superPrefab.IsRowLineBomb)
                {
                    continue;
                }
            }
            return figure.ReplaceOnBoard(superPrefab, true);
        }
        return null;
    }

    /// <summary>
    /// Counts the highest star threshold reached, saves it with the score under the active scene
    /// name, then loads the room scene.
    /// </summary>
    private void ShowGameWin()
    {
        dialogVisible = true;

        // отоброжаемое количество звёздочек не обязательно должно соответствовать
        // коду, которым открывается доступ к следующим левелам
        int stars = 0;
        for (int i = 0; i < 3; i++)
        {
            if (gameScore >= StarsAwardValues[i])
            {
                stars = i + 1;
            }
        }
        Debug.LogFormat("GAME WIN {0} star {1}", gameScore, stars);

        string key = SceneManager.GetActiveScene().name;
        if(Game!=null)
        {
            Game.SaveProgress(key, stars, gameScore);
        }

        OnLoadScene?.Invoke();
        RoomController.LoadRoomScene();
    }

    /// <summary>
    /// The flag is only logged; timeouts, turn limits and failed reshuffles all lose the same way.
    /// </summary>
    private void ShowGameLose(bool turns)
    {
        Debug.Log(string.Format("GAME LOSE: turns {0}", turns));
        dialogVisible = true;
        if (LevelSound.instance != null)
        {
            LevelSound.instance.GameLose();
        }
        if (OnLose != null)
        {
            OnLose();
        }
        else
        {
            OnLoadScene?.Invoke();
            RoomController.LoadRoomScene();
        }
    }

    /// <summary>
    /// Zeroing both limits turns off the turn limit and the countdown, so play continues without an
    /// end, and clearing dialogVisible lets Update resume.
    /// </summary>
    public void BuyTurns()
    {
        StandartRuleTimeNeed = 0;
        StandartRuleTurnsNeed = 0;
        dialogVisible = false;
    }

    public void AddBooster(Match3Booster booster)
    {
        boosterList.Add(booster);
    }

    /// <summary>
    /// Keeps the grass and rocket counts in step with figures created during play.
    /// </summary>
    public void AfterCreateSpecial(Match3FigureProp newFigure)
    {
        if (newFigure.IsGrass)
        {
            countGrass++;
        }
        if(newFigure.IsRocket)
        {
            countRocket++;
        }
    }

    /// <summary>
    /// Type-specific bookkeeping, then rule progress and score, then a delete stage is opened. That
    /// stage must be closed with FinishDeletingStage, or refilling and the end-of-turn checks stay
    /// blocked.
    /// </summary>
    public void BeforeDelete(Match3FigureProp deletingFigure)
    {
        if(deletingFigure.IsMud)
        {
            DecreaseMud();
        }
        else
        if (deletingFigure.IsGrass)
        {
            countGrass--;
            // Deleting any grass restarts the cooldown, so grass skips spreading on the next
            // settle.
            countNewGrass = 0;
        }
        else
        if (deletingFigure.IsRocket)
        {
            countRocket--;
        }
        else
        if (deletingFigure.IsWatch)
        {
            // A watch lowers elapsed time, which gives watchTimeBonus seconds back on the
            // countdown.
            gameTime -= new TimeSpan(0, 0, watchTimeBonus);
            int curSeconds = (int)gameTime.TotalSeconds;
            if (OnTimer != null)
            {
                OnTimer(StandartRuleTimeNeed - curSeconds);
            }
        }

        CheckDeleteListFigureRule(deletingFigure);

        StartDeletingStage(deletingFigure.ToString(), "BeforeDelete");
    }

    /// <summary>
    /// Starts a player turn: per-turn combo, compliment and rocket state is reset and the remaining
    /// turns are reported.
    /// </summary>
    public void OnMakeTurn()
    {
        gameTurns++;
        isRocketTurn = true;
        countColorCombo = 0;
        countDeleteByTurn = 0;
        lastCompliment = 0;
        needCheckResorting = false;

        if (!IsTimeMode && OnTurn != null)
        {
            OnTurn(StandartRuleTurnsNeed - gameTurns);
        }
    }

    /// <summary>
    /// Adds to the total and notifies listeners; the match sound pitch follows countColorCombo, and
    /// the sound stops after the win.
    /// </summary>
    public void OnAddScore(int addScore, Match3BoardCellProp cell, int colorID, string comment)
    {
        gameScore += addScore;
        if(OnTask!=null)
        {
            OnTask();
        }

        if (OnScore != null)
        {
            OnScore(gameScore);
        }

        if (LevelSound.instance != null && !isAlreadyWin)
        {
            LevelSound.instance.Match(countColorCombo);
        }
    }

    /// <summary>
    /// Runs every frame and fills at most one figure per column into its top cell, and only while
    /// no deletion or reshuffle is running.
    /// </summary>
    private void DropNewFigures()
    {
        if (currentScene == null)
        {
            return;
        }

        // не роняем новые фишки если есть удаление или ресорт
        if (deletingStage > 0 || resortingStage > 0)
        {
            return;
        }

        for (int x = 0; x < Width; x++)
        {
            Match3BoardCellProp topCell = board.GetTopCell(x);
            if (topCell == null)
            {
                continue;
            }

            Match3FigureProp figure = topCell.GetFigure();
            if (figure != null)
            {
                // A column reserved for a rule drop is freed once the figure in its top cell can
                // fall no further.
                if (!dropPull.IsFreeColumn(x))
                {
                    if (board.GetCellToFall(figure) == null)
                    {
                        dropPull.FreeColumn(topCell);
                    }
                }
            }
            else
            {
                // Drop priority: a queued rule figure for this column, then a paint jar, then a
                // random colour figure that may be upgraded to a watch, a booster drop, a rocket
                // or a secret, in that order.
                GameObject prefab = dropPull.GetNextDrop(x);
                if (prefab == null)
                {
                    prefab = GetPaintPrefab();
                }
                if (prefab == null)
                {
                    if (dropPrefabList.Count == 0)
                    {
                        Debug.LogError("В правилах сцены не задан дроп фишек!");
                        return;
                    }

                    prefab = dropPrefabList[UnityEngine.Random.Range(0, dropPrefabList.Count)].gameObject;

                    GameObject watchPrefab = GetWatchPrefab(prefab);
                    foreach (Match3Booster booster in boosterList)
                    {
                        if (watchPrefab == null)
                        {
                            if (IsTimeMode)
                            {
                                watchPrefab = booster.DropBuster(prefab, (int)gameTime.TotalSeconds, StandartRuleTimeNeed);
                            }
                            else
                            {
                                watchPrefab = booster.DropBuster(prefab, gameTurns, StandartRuleTurnsNeed);
                            }
                        }
                    }

                    if(watchPrefab == null)
                    {
                        watchPrefab = GetRocketPrefab(prefab);
                    }
                    if (watchPrefab == null)
                    {
                        // GetSecretPrefab returns the colour prefab when no secret is due, so the
                        // random pick below is only replaced by a different figure.
                        watchPrefab = GetSecretPrefab(prefab);
                    }
                    if (watchPrefab != null)
                    {
                        prefab = watchPrefab;
                    }
                }

                DropFigure(prefab, topCell);
            }
        }
    }

    /// <summary>
    /// Creates the figure one cell height above the top cell and animates it into place; it returns
    /// null without dropping when the cell is taken or creation fails.
    /// </summary>
    private Match3FigureProp DropFigure(GameObject prefab, Match3BoardCellProp topCell)
    {
        if (prefab == null)
        {
            return null;
        }

        if (topCell == null
            || topCell.GetFigure() != null)
        {
            return null;
        }

        Match3FigureProp newFigure = Match3FigureProp.CreateFigure(topCell, prefab);
        if (newFigure == null)
        {
            return null;
        }
        countDrop++;

        newFigure.transform.localPosition = new Vector3(0, cellHeight);
        newFigure.MoveFigureTo(topCell);

        // Only a figure that comes to rest in the top cell is flagged for a combo check here.
        newFigure.needCheckCombo = !topCell.CanMoveDown();
        return newFigure;
    }

    /// <summary>
    /// Each call must be matched by OnFinishMoveFigure; movingStage above zero holds off combo
    /// resolution and the end-of-turn checks.
    /// </summary>
    public void OnStartMoveFigure()
    {
        movingStage++;
        countChange++;
        needCheckResorting = false;
    }

    public void OnFinishMoveFigure()
    {
        movingStage--;
        if (resortingStage > 0)
        {
            resortingStage--;
        }
    }

    /// <summary>
    /// Resolves the landed figure's own combo first, then runs the end-of-turn logic exactly once
    /// per settle: only when nothing else is pending and every figure has finished falling.
    /// </summary>
    public void AfterFigureDown(Match3FigureProp movingFigure)
    {
        FinishCombo(movingFigure);

        if (movingFigure.needCheckCombo)
        {
            return;
        }

        if (dialogVisible)
        {
            return;
        }
        if (movingStage > 0)
        {
            return;
        }
        if (deletingStage > 0)
        {
            return;
        }
        if (needCheckResorting)
        {
            return;
        }
        if (!board.AllFinishToFall())
        {
            return;
        }
        if (!isAlreadyWin)
        {
            // Set before the checks so that other landings in the same settle skip them.
            needCheckResorting = true;
            CheckEndGame();
            GrowGrass();
            RocketTurn();
            // The reshuffle runs only when no possible combo is left.
            if (board.HasPossibleCombo())
            {
                return;
            }
            ResortingCoroutine();
        }
        else
        {
            StartCelebrationMode();
        }
    }

    /// <summary>
    /// Not a coroutine: runs at once and loses the game if no colour has three figures or if the
    /// board cannot be reshuffled into any combo.
    /// </summary>
    private void ResortingCoroutine()
    {
        ColorCollection colorCollection = new ColorCollection(board);
        if (!colorCollection.HasPotencialCombo())
        {
            Debug.Log("Game Over: на доске нет 3х фишек одного цвета. :(");
            ShowGameLose(false);
            return;
        }

        if (board.ReSortingBoard(colorCollection) == 0)
        {
            Debug.Log("Game Over: на доске не получается составить ни одной комбинации. :(");
            ShowGameLose(false);
            return;
        }

        if (LevelSound.instance != null)
        {
            LevelSound.instance.Resorting();
        }
    }

    /// <summary>
    /// With an animator, deletion happens in its completion callback while the sound plays at once;
    /// returns false only for figures that cannot be deleted.
    /// </summary>
    public bool DestroyFigureByBonus(Match3FigureProp figure)
    {
        if (figure.IsCantDelete)
        {
            return false;
        }

        if (animatorCreateComboFX != null)
        {
            animatorCreateComboFX.DestroyFigureByBonus(figure, () =>
            {
                Debug.LogFormat("finish DestroyFigureByBonus");
                figure.DeleteFromBoard(Match3FigureProp.UnColorID);
            });
        }
        else
        {
            figure.DeleteFromBoard(Match3FigureProp.UnColorID);
        }

        if (LevelSound.instance != null)
        {
            LevelSound.instance.Hammer();
        }
        return true;
    }

    /// <summary>
    /// Turns a coloured figure into the cross figure of the same colour; colourless or undeletable
    /// figures are refused.
    /// </summary>
    public bool ReplaseFigureByBonus(Match3FigureProp figure)
    {
        if (figure.IsCantDelete)
        {
            return false;
        }
        if (!figure.HasColor)
        {
            return false;
        }

        GameObject crossPrefab = Match3FigureCollection.allFigureList.GetCross(figure.gameObject);

        if (animatorCreateComboFX != null)
        {
            animatorCreateComboFX.ReplaceFigureByBonus(figure, () =>
            {
                Debug.LogFormat("finish ReplaseFigureByBonus");
                figure.ReplaceOnBoard(crossPrefab.GetComponent<Match3FigureProp>(), false);
            });
        }
        else
        {
            figure.ReplaceOnBoard(crossPrefab.GetComponent<Match3FigureProp>(), false);
        }

        if (LevelSound.instance != null)
        {
            LevelSound.instance.AddCross();
        }
        return true;
    }

    /// <summary>
    /// The clicked figure only needs to be deletable and coloured; it marks where the effect plays,
    /// and the reshuffle covers the whole board.
    /// </summary>
    public bool ResortByBonus(Match3FigureProp clickedFigure)
    {
        if (clickedFigure.IsCantDelete)
        {
            return false;
        }
        if (!clickedFigure.HasColor)
        {
            return false;
        }

        if (animatorCreateComboFX != null)
        {
            animatorCreateComboFX.ResortingByBonus(clickedFigure, () =>
            {
                Debug.LogFormat("finish ResortingByBonus");
                ResortingCoroutine();
            });
        }
        else
        {
            ResortingCoroutine();
        }

        return true;
    }

    /// <summary>
    /// After the one-settle cooldown, each settle turns one figure next to grass into the grass
    /// prefab produced by an adjacent interacted grass figure.
    /// </summary>
    private void GrowGrass()
    {
        if (countGrass <= 0)
        {
            return;
        }

        if (countNewGrass == 0)
        {
            countNewGrass++;
            return;
        }

        Match3FigureProp grassFigure = board.GetGrassNeighbor();

        if (grassFigure == null)
        {
            return;
        }

        Match3FigureProp newGrassFigure = null;
        foreach (Match3FigureProp item in board.GetNeighbors(grassFigure.parentCell))
        {
            if (item.IsInteracted && item.IsGrass)
            {
                newGrassFigure = item.GeneratorCreatedPrefab.GetComponent<Match3FigureProp>();
                if (newGrassFigure != null)
                {
                    break;
                }
            }
        }

        if (newGrassFigure == null)
        {
            return;
        }

        grassFigure.ReplaceOnBoard(newGrassFigure, false);
    }

    /// <summary>
    /// Each interacted, unblocked rocket with a generator prefab is replaced by that prefab once
    /// per player turn; resetting alreadyDropRocket allows one new rocket to drop.
    /// </summary>
    private void RocketTurn()
    {
        // только после хода игрока ракеты взрываются
        if (!isRocketTurn)
        {
            return;
        }
        if (countRocket <= 0)
        {
            return;
        }

        foreach (Match3FigureProp figure in board.GetEveryFigure())
        {
            if (figure.IsInteracted
                && figure.IsRocket
                && figure.GeneratorCreatedPrefab != null
                && !figure.blockFigure)
            {
                figure.ReplaceOnBoard(figure.GeneratorCreatedPrefab.GetComponent<Match3FigureProp>(), false);
            }
        }
        alreadyDropRocket = false;
        isRocketTurn = false;
    }

    /// <summary>
    /// Jars are spaced by total drops: a new jar needs countDrop at least three times the jars
    /// dropped so far, so with countPaintJar 2 it needs 6 drops. Once the quota is met, a jar can
    /// still drop whenever countDrop is a multiple of 6.
    /// </summary>
    private GameObject GetPaintPrefab()
    {
        if (paintJarID < 0)
        {
            return null;
        }
        if (totalPaintJar <= 0)
        {
            return null;
        }
        if (countPaintJar >= totalPaintJar
            && countDrop % 6 != 0)
        {
            return null;
        }
        if (countDrop < (countPaintJar * 3))
        {
            return null;
        }
        countPaintJar++;
        return Match3FigureCollection.allFigureList.GetPaintByColor(paintJarID);
    }

    /// <summary>
    /// The flag is consumed even on levels without rockets, and only RocketTurn clears it.
    /// </summary>
    private GameObject GetRocketPrefab(GameObject colorPrefab)
    {
        if(alreadyDropRocket)
        {
            return null;
        }
        alreadyDropRocket = true;

        if (!isSpawnRocket)
        {
            return null;
        }

        return Match3FigureCollection.allFigureList.GetRocket(colorPrefab);
    }

    /// <summary>
    /// Returns the colour prefab itself, not null, when no secret is due or none exists for that
    /// colour.
    /// </summary>
    private GameObject GetSecretPrefab(GameObject colorPrefab)
    {
        if (colorPrefab == null)
        {
            return null;
        }

        if (countSecretDrop >= totalSecretDrop)
        {
            return colorPrefab;
        }

        // The n-th secret is due once countDrop reaches n × turns × 3 / totalSecretDrop in integer
        // arithmetic: with 20 turns and 4 secrets, after 15 drops, then after 30.
        if ((countSecretDrop + 1) * StandartRuleTurnsNeed * 3 / totalSecretDrop <= countDrop)
        {
            GameObject secretPrefab = Match3FigureCollection.allFigureList.GetSecret(colorPrefab);
            if (secretPrefab != null)
            {
                countSecretDrop++;
                return secretPrefab;
            }
        }

        return colorPrefab;
    }

    /// <summary>
    /// Time mode only; once three colour combos have built up this turn, three are spent and a
    /// watch of the same colour is returned.
    /// </summary>
    private GameObject GetWatchPrefab(GameObject colorPrefab)
    {
        if (colorPrefab == null)
        {
            return null;
        }

        if (!IsTimeMode)
        {
            return null;
        }

        if (countColorCombo < addWatchEveryColorCombo)
        {
            return null;
        }

        GameObject lastPrefab = Match3FigureCollection.allFigureList.GetWatch(colorPrefab);
        Debug.Log(string.Format("Watch add: {0}->{1} countColorCombo {2}",
            colorPrefab.GetComponent<Match3FigureProp>(), lastPrefab.name, countColorCombo));

        countColorCombo -= addWatchEveryColorCombo;

        return lastPrefab;
    }

    /// <summary>
    /// Picks a random secret prefab; if it is a blocking one, a movable non-blocking prefab is
    /// picked for the cell and the block is placed as a child behind it. Returns null when the list
    /// is empty or has no usable prefab.
    /// </summary>
    public Match3FigureProp CreateSecret(Match3BoardCellProp dropCell)
    {
        if (currentScene == null)
        {
            return null;
        }

        if (secretPrefabList.Count <= 0)
        {
            Debug.LogError("Не задан дроп для секретных фишек!");
            return null;
        }

        Match3FigureProp newPrefab = secretPrefabList[UnityEngine.Random.Range(0, secretPrefabList.Count)];
        Match3FigureProp blockPrefab = null;
        if (newPrefab.IsBlock)
        {
            blockPrefab = newPrefab;

            List<Match3FigureProp> candidateList = new List<Match3FigureProp>(secretPrefabList);
            // если выбрана была блокирующая фишка, то выбираем "правильную"
            newPrefab = candidateList[UnityEngine.Random.Range(0, candidateList.Count)];
            // Rejected candidates are removed from a copy, so the loop ends after at most one pass
            // over the list.
            while ((newPrefab.IsBlock || !newPrefab.IsCanMove)
                && candidateList.Count > 0)
            {
                candidateList.Remove(newPrefab);
                if (candidateList.Count == 0)
                {
                    break;
                }
                newPrefab = candidateList[UnityEngine.Random.Range(0, candidateList.Count)];
            }
            if (candidateList.Count == 0)
            {
                Debug.LogError("CreateSecert: secretPrefabList - только блокирующие фишки");
                return null;
            }
        }

        Match3FigureProp newFigure = Match3FigureProp.CreateFigure(dropCell, newPrefab.gameObject);
        if (blockPrefab != null)
        {
            GameObject backFigureObj = Instantiate(blockPrefab.gameObject);
            backFigureObj.transform.SetParent(newFigure.transform);
            backFigureObj.transform.localPosition = Vector3.zero;
        }
        return newFigure;
    }

    /// <summary>
    /// True when every RuleCheck entry holds; a level with no active tasks counts as complete.
    /// </summary>
    private bool CheckNeedDeleteRules()
    {
        foreach (bool item in RuleCheck())
        {
            if (!item)
            {
                return false;
            }
        }
        return true;
    }

    public void DecreaseMud()
    {
        if (mudWafferNeed <= 0)
        {
            return;
        }
        mudWafferNeed--;
    }

    /// <summary>
    /// Counts cells that are not deleted, looking each one up by name on every call.
    /// </summary>
    public int CellCount
    {
        get
        {
            int totalCount = 0;
            for (int x = 0; x < Width; x++)
            {
                for (int y = 0; y < Height; y++)
                {
                    Match3BoardCellProp cellProp = GameObject.Find("Cell_" + x + "_" + y).GetComponent<Match3BoardCellProp>();
                    if (cellProp != null
                        && !cellProp.Deleted)
                    {
                        totalCount++;
                    }
                }
            }
            return totalCount;
        }
    }

    /// <summary>
    /// Live total of the lives left on every waffer of every non-deleted cell, read from the board
    /// and not from mudWafferNeed.
    /// </summary>
    public int MudCount
    {
        get {
            if (board == null)
            {
                return 0;
            }

            int totalCount = 0;
            foreach (Match3BoardCellProp cell in board.GetEveryCell())
            {
                if (cell == null || cell.Deleted)
                {
                    continue;
                }
                Match3FigureProp waffer = cell.GetWaffer();
                if (waffer != null)
                {
                    totalCount += waffer.LiveCount;
                }
            }
            return totalCount;
        }
    }

    /// <summary>
    /// Cells with no paint waffer yet; PaintCells levels are complete when this reaches 0.
    /// </summary>
    private int PaintCellsNeed
    {
        get
        {
            int total = 0;
            foreach (Match3BoardCellProp cell in board.GetEveryCell())
            {
                if (cell.wafferFigure == null
                    || !cell.wafferFigure.IsPaint)
                {
                    total++;
                }
            }
            return total;
        }
    }

    /// <summary>
    /// Converts a grid offset from firstCell into world space: with 0.8-unit cells, an offset of
    /// (2, -1) moves by +1.6 and -0.8.
    /// </summary>
    public Vector3 GetOutOfBoard(Match3BoardCellProp firstCell, Vector2 cellCoord)
    {
        Vector3 result = firstCell.transform.position;
        result.x += cellCoord.x * cellWidth;
        result.y += cellCoord.y * cellHeight;
        return result;
    }

    /// <summary>
    /// True when some board cell lies in the same direction from firstCell on both axes and at
    /// least as far; a zero component only matches cells in the same row or column, so (1, 0) needs
    /// a cell at least one column to the right in the same row.
    /// </summary>
    public bool InsideBoard(Match3BoardCellProp firstCell, Vector3 localPosition)
    {
        foreach (Match3BoardCellProp cell in board.GetEveryCell())
        {
            int deltaX = cell.X - firstCell.X;
            int deltaY = cell.Y - firstCell.Y;

            if (Math.Sign(localPosition.x) == Math.Sign(deltaX)
                && Math.Sign(localPosition.y) == Math.Sign(deltaY)
                && Math.Abs(localPosition.x) <= Math.Abs(deltaX)
                && Math.Abs(localPosition.y) <= Math.Abs(deltaY))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Static check for input code: true when moving first into second's cell would form at least
    /// one combo on the current scene's board.
    /// </summary>
    public static bool CheckSwapFigures(Match3FigureProp first, Match3FigureProp second)
    {
        if (first == null)
        {
            return false;
        }
        if (second == null)
        {
            return false;
        }

        if (currentScene == null)
        {
            return false;
        }

        return currentScene.board.CheckComboAfterMove(first, second.parentCell) > 0;
    }

    /// <summary>
    /// Scores the figure's destroy value plus any rule bonus, updates the first rule whose type has
    /// the same name, counts line, bomb and rainbow tasks, then reports the total once.
    /// </summary>
    public void CheckDeleteListFigureRule(Match3FigureProp deletingFigure)
    {
        int bonusDelete = deletingFigure.ScoreForDestroy;
        string bonusComment = string.Format("{0}: ", deletingFigure);

        if (DeleteListFigureRule != null)
        {
            foreach (DeleteFigureCountRule rule in DeleteListFigureRule)
            {
                if (rule.Type && deletingFigure.name.Equals(rule.Type.name))
                {
                    rule.already_find++;

                    // Rule figures that explode on deletion give 1000 points instead of 100.
                    int addingScore = deletingFigure.IsBoomWhenDelete
                        ? bonusScoreRuleSuperFugure
                        : bonusScoreRuleFugure;
                    bonusDelete += addingScore;
                    bonusComment += string.Format("Rule Bonus Delete {0} {1}/{2}",
                        rule.Type, rule.already_find, rule.Count);

                    if (!rule.Type.IsNeedDownToWin)
                    {
                        break;
                    }
                    // A figure that must reach the bottom locks its column and is queued to drop
                    // there again until its target count is reached, after which its pending drops
                    // are removed.
                    dropPull.LockColumn(deletingFigure.parentCell.X);

                    Debug.Log(string.Format("IsNeedDownToWin del {0}: dropItem {1} ({2}/{3})",
                        deletingFigure,
                        rule.Type,
                        rule.already_find,
                        rule.Count));
                    if (rule.already_find >= rule.Count)
                    {
                        dropPull.Remove(rule.Type);
                    }
                    else
                    {
                        dropPull.Add(rule.Type, deletingFigure.parentCell.X);
                    }
                    break;
                }
            }
        }

        // выполнение условий карты
        if (deletingFigure.IsLineBomb)
        {
            // Only one of line bomb, bomb or rainbow is counted, in that order.
            if (winLineCombination > 0)
            {
                bonusDelete += bonusScoreRuleCombo;
                bonusComment += "Bonus winLineCombination";
            }
            lineCombination++;
        }
        else
        if (deletingFigure.IsBomb)
        {
            if (winBombCombination > 0)
            {
                bonusDelete += bonusScoreRuleCombo;
                bonusComment += "Bonus winBombCombination";
            }
            bombCombination++;
        }
        else
        if (deletingFigure.IsRainbow)
        {
            if (winRainbowCombination > 0)
            {
                bonusDelete += bonusScoreRuleCombo;
                bonusComment += "Bonus winRainbowCombination";
            }
            rainbowCombination++;
        }

        // The score is placed at the combo's cell when there is one, otherwise at the figure's own
        // cell.
        OnAddScore(bonusDelete,
            deletingFigure.comboCell ? deletingFigure.comboCell : deletingFigure.parentCell,
            deletingFigure.ID, bonusComment);
    }

    /// <summary>
    /// Clears the figure's check flag. A swap tries the special pairs in a fixed order before an
    /// ordinary colour combo; each attempt calls SetSwapFactor on both figures before its own test.
    /// </summary>
    private bool FinishCombo(Match3FigureProp movingFigure)
    {
        if (!movingFigure.needCheckCombo)
        {
            return false;
        }
        movingFigure.needCheckCombo = false;

        Match3FigureProp secondSwapFigure = movingFigure.secondSwapFigure;
        // добиваем свапнутые фигуры
        movingFigure.secondSwapFigure = null;
        if (secondSwapFigure != null)
        {
            if (SwapDoubleRainbow(movingFigure, secondSwapFigure))
            {
                return true;
            }
            if (SwapDoubleBomb(movingFigure, secondSwapFigure))
            {
                return true;
            }
            if (SwapRainbowWithColor(movingFigure, secondSwapFigure))
            {
                return true;
            }
            if (SwapBombStrippedCombo(movingFigure, secondSwapFigure))
            {
                return true;
            }
            if (SwapDoubleStripped(movingFigure, secondSwapFigure))
            {
                return true;
            }
            if (SwapCrossStrippedCombo(movingFigure, secondSwapFigure))
            {
                return true;
            }
            return FinishColorCombo(movingFigure, secondSwapFigure);
        }

        // Number of combos formed where the figure now stands; 0 means it landed without matching.
        int maxCombo = board.CheckComboAfterMove(movingFigure, movingFigure.parentCell);
        if (maxCombo == 0)
        {
            return false;
        }

        // если двигающаяся фигура всё ещё двигается в данный момент
        // то разрешаем другие варианты комбинаций как более приоритетные
        if (movingStage > 0)
        {
            // The flag is put back so a later landing, after all moves have stopped, tries this
            // figure again.
            movingFigure.needCheckCombo = true;
            return false;
        }

        // Among all flagged figures of the same colour, the one whose position forms the most
        // combos is resolved, so a longer line wins over a shorter one found first.
        Match3FigureProp maxComboFigure = movingFigure;
        foreach (Match3FigureProp figure in board.GetEveryFigure())
        {
            if (!figure.needCheckCombo)
            {
                continue;
            }
            if (figure.ID != movingFigure.ID)
            {
                continue;
            }
            int count = board.CheckComboAfterMove(figure, figure.parentCell);
            if (count > maxCombo)
            {
                maxCombo = count;
                maxComboFigure = figure;
            }
        }

        // FinishColorCombo перетирает признак needCheckCombo
        // кидаем туда фигурку с наибольшим количеством комбинаций
        if (maxCombo > 0)
        {
            if(movingFigure!=maxComboFigure)
            {
                // The landed figure stays flagged when a different figure was chosen, because only
                // the chosen figure's flag is cleared.
                movingFigure.needCheckCombo = true;
            }
            return FinishColorCombo(maxComboFigure, null);
        }
        return false;
    }

    private bool FinishColorCombo(Match3FigureProp movingFigure, Match3FigureProp secondSwapFigure)
    {
        List<Match3FigureProp> deleteList = board.FindComboAfterMove(movingFigure);
        if (deleteList.Count <= 0)
        {
            return false;
        }
            
        // When the line is long enough for a special figure, its creation score is paid now and
        // the moving figure is set to become that figure after it is deleted.
        Match3FigureProp specialFigure = Match3FigureCollection.allFigureList.GetComboCreatePrefab(movingFigure, secondSwapFigure, deleteList);
        if (specialFigure != null)
        {
            OnAddScore(specialFigure.ScoreForCreate, movingFigure.parentCell, movingFigure.ID, string.Format("Create {0}", specialFigure));
            // если создаётся особая фишка, то добавляем её в список удаляемых,
            // но при этом запоминаем, что она не должна удалиться

            // заменяем префаб, который будет создан на месте фигуры после ее удаления
            // на особую фигуру, которая получается в результате комбинации
            movingFigure.prefubAfterDestroy = specialFigure;
            movingFigure.isCreateColorCombo = true;
        }

        // если есть авто-удаляемые фишки, то учитываем их тоже
        deleteList.AddRange(board.GetComboNeighborList(deleteList));

        // The combo chain count includes the neighbouring figures added to the list.
        StartDeleting(deleteList, movingFigure, 0, 0);
        ShowComboChain(deleteList.Count, movingFigure.parentCell);
        return true;
    }

    public void HintPossibleCombo(Match3FigureProp[] hintList)
    {
        foreach (Match3FigureProp figure in hintList)
        {
            figure.ShowHint();
        }
    }

    /// <summary>
    /// From the second combo of a turn, each combo adds 60 points per deleted figure, so 5 figures
    /// add 300. Compliments go by band: if the running total jumps from 10 to 30, only the Amazing
    /// one plays and Bravo is skipped.
    /// </summary>
    private void ShowComboChain(int delCount, Match3BoardCellProp cell)
    {
        countColorCombo++;

        if (countColorCombo > 1)
        {
            OnAddScore(bonusScoreComboChain * delCount, cell, Match3FigureProp.UnColorID, string.Format("Combo chain {0}+{1} / {2}",
                countDeleteByTurn, delCount, countColorCombo));
        }

        countDeleteByTurn += delCount;

        // если набрана победа, в выводе комплиментов нет смысла
        if(isAlreadyWin)
        {
            return;
        }

        if (countDeleteByTurn >= delCountComplimentBravo
            && countDeleteByTurn < delCountComplimentAmazing
            && lastCompliment < delCountComplimentBravo)
        {
            lastCompliment = delCountComplimentBravo;
            if (_complimentAnimator != null)
            {
                _complimentAnimator.Play("Show1", 0);
            }
        }
        else if (countDeleteByTurn >= delCountComplimentAmazing
            && countDeleteByTurn < delCountComplimentIncredibly
            && lastCompliment < delCountComplimentAmazing)
        {
            lastCompliment = delCountComplimentAmazing;
            if (_complimentAnimator != null)
            {
                _complimentAnimator.Play("Show2", 0);
            }
        }
        else if (countDeleteByTurn >= delCountComplimentIncredibly
            && countDeleteByTurn < delCountComplimentGodlike
            && lastCompliment < delCountComplimentIncredibly)
        {
            lastCompliment = delCountComplimentIncredibly;
            if (_complimentAnimator != null)
            {
                _complimentAnimator.Play("Show3", 0);
            }
        }
        else if (countDeleteByTurn >= delCountComplimentGodlike
            && lastCompliment < delCountComplimentGodlike)
        {
            lastCompliment = delCountComplimentGodlike;
            if (_complimentAnimator != null)
            {
                _complimentAnimator.Play("Show4", 0);
            }
        }
    }

    /// <summary>
    /// Both stripes are removed at once; the cross-shaped clearing around the selected stripe
    /// starts in the animation's completion callback.
    /// </summary>
    private bool SwapDoubleStripped(Match3FigureProp selectedLineBomb, Match3FigureProp secondLineBomb)
    {
        selectedLineBomb.SetSwapFactor();
        secondLineBomb.SetSwapFactor();

        if (!Match3FigureProp.CheckDoubleStripped(selectedLineBomb, secondLineBomb))
        {
            return false;
        }

        if (winDoubleLineCombination > 0)
        {
            OnAddScore(bonusScoreRuleCombo, selectedLineBomb.parentCell, selectedLineBomb.ID,
                string.Format("winDoubleLineCombination {0}:{1}", selectedLineBomb, secondLineBomb));
        }
        doubleLineCombination++;

        selectedLineBomb.StrongDeleteFromBoard(true);
        secondLineBomb.StrongDeleteFromBoard(true);

        if (LevelSound.instance != null)
        {
            LevelSound.instance.DoubleStripped();
        }

        if (animatorCreateComboFX != null)
        {
            animatorCreateComboFX.DoubleStripped(
              selectedLineBomb.parentCell,
            () =>
            {
                Debug.LogFormat("finish SwapDoubleStripped");
                Match3BoardCellProp lastClickCell = selectedLineBomb.parentCell;
                IEnumerable<Match3FigureProp> deleteList = board.GetCross(lastClickCell);
                StartDeleting(deleteList, selectedLineBomb, 0, 0);
            });
        }
        return true;
    }

    /// <summary>
    /// The figure the player selected is the centre: a horizontal stripe clears three rows, a
    /// vertical one three columns, and a cross uses GetCross3.
    /// </summary>
    private bool SwapBombStrippedCombo(Match3FigureProp bomb, Match3FigureProp stripped)
    {
        bomb.SetSwapFactor();
        stripped.SetSwapFactor();

        if (!Match3FigureProp.CheckBombAndStripped(bomb, stripped))
        {
            return false;
        }

        if (winLineBombCombination > 0)
        {
            OnAddScore(bonusScoreRuleCombo, bomb.parentCell, bomb.ID,
                string.Format("winLineBombCombination {0}:{1}", bomb, stripped));
        }
        lineBombCombination++;

        // Chosen before the strong deletes, so the centre stays the figure the player moved.
        Match3FigureProp selectItem = bomb.isSelectedByPlayer ? bomb : stripped;
        bomb.StrongDeleteFromBoard(true);
        stripped.StrongDeleteFromBoard(true);

        if (LevelSound.instance != null)
        {
            LevelSound.instance.DoubleStripped();
        }

        if (stripped.IsRowLineBomb)
        {
            if (animatorCreateComboFX != null)
            {
                animatorCreateComboFX.BombHorisontalStripped(selectItem.parentCell, () =>
                {
                    Debug.LogFormat("finish BombHorisontalStripped");
                    IEnumerable<Match3FigureProp> deleteList = board.GetTripleRow(selectItem.parentCell);
                    StartDeleting(deleteList, selectItem, 0, 0);
                });
            }
            return true;
        }
        else if (stripped.IsColLineBomb)
        {
            if (animatorCreateComboFX != null)
            {
                animatorCreateComboFX.BombVerticalStripped(selectItem.parentCell, () =>
                {
                    Debug.LogFormat("finish BombVerticalStripped");
                    IEnumerable<Match3FigureProp> deleteList = board.GetTripleCol(selectItem.parentCell);
                    StartDeleting(deleteList, selectItem, 0, 0);
                });
            }
            return true;
        }
        else if (stripped.IsCrossBomb)
        {
            if (animatorCreateComboFX != null)
            {
                animatorCreateComboFX.BombCrossStripped(selectItem.parentCell, () =>
                {
                    Debug.LogFormat("finish BombCrossStripped");
                    IEnumerable<Match3FigureProp> deleteList = board.GetCross3(selectItem.parentCell);
                    StartDeleting(deleteList, selectItem, 0, 0);
                });
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same layout as the bomb pairing, but it clears three-wide cross rows, cross columns or
    /// diagonals, and no task counter is kept for it.
    /// </summary>
    private bool SwapCrossStrippedCombo(Match3FigureProp cross, Match3FigureProp stripped)
    {
        cross.SetSwapFactor();
        stripped.SetSwapFactor();

        if (!Match3FigureProp.CheckCrossAndStripped(cross, stripped))
        {
            return false;
        }

        Match3FigureProp selectItem = cross.isSelectedByPlayer ? cross : stripped;
        cross.StrongDeleteFromBoard(true);
        stripped.StrongDeleteFromBoard(true);

        if (stripped.IsRowLineBomb)
        {
            if (animatorCreateComboFX != null)
            {
                animatorCreateComboFX.CrossHorisontalStripped(selectItem.parentCell, () =>
                {
                    Debug.LogFormat("finish CrossHorisontalStripped");
                    IEnumerable<Match3FigureProp> deleteList = board.GetCross3Row(selectItem.parentCell);
                    StartDeleting(deleteList, selectItem, 0, 0);
                });
            }
            return true;
        }
        else if (stripped.IsColLineBomb)
        {
            if (animatorCreateComboFX != null)
            {
                animatorCreateComboFX.CrossVerticalStripped(selectItem.parentCell, () =>
                {
                    Debug.LogFormat("finish CrossVerticalStripped");
                    IEnumerable<Match3FigureProp> deleteList = board.GetCross3Col(selectItem.parentCell);
                    StartDeleting(deleteList, selectItem, 0, 0);
                });
            }
            return true;
        }
        else if (stripped.IsCrossBomb)
        {
            if (animatorCreateComboFX != null)
            {
                animatorCreateComboFX.DoubleCross(selectItem.parentCell, () =>
                {
                    Debug.LogFormat("finish DoubleCross");
                    IEnumerable<Match3FigureProp> deleteList = board.GetCrossDiagonal(selectItem.parentCell);
                    StartDeleting(deleteList, selectItem, 0, 0);
                });
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Clears the area around the selected bomb in the animation callback and reports the combo to
    /// the platform's Google Play service.
    /// </summary>
    private bool SwapDoubleBomb(Match3FigureProp selectedBomb, Match3FigureProp secondBomb)
    {
        selectedBomb.SetSwapFactor();
        secondBomb.SetSwapFactor();

        if (!Match3FigureProp.CheckDoubleBomb(selectedBomb, secondBomb))
        {
            return false;
        }
        doubleBombCombination++;

        if (LevelSound.instance != null)
        {
            LevelSound.instance.DoubleBomb();
        }

        if (animatorCreateComboFX != null)
        {
            animatorCreateComboFX.DoubleBomb(selectedBomb.parentCell, ()=>
            {
                Debug.LogFormat("finish DoubleBomb");
                IEnumerable<Match3FigureProp> deleteList = board.GetAround(selectedBomb.parentCell);
                StartDeleting(deleteList, selectedBomb, 0, 0);
            });
        }

        if (Game != null)
        {
            Game.GooglePlay.SetDoubleBombCombo();
        }
        return true;
    }

    /// <summary>
    /// Targets every figure of the partner's colour, plus the rainbow's own colour if it has one.
    /// If the partner is special, each target is first replaced by a special of the same kind in
    /// its colour and then detonated, with delays so the replacements show first.
    /// </summary>
    private bool SwapRainbowWithColor(Match3FigureProp rainbowBomb, Match3FigureProp colorFigure)
    {
        rainbowBomb.SetSwapFactor();
        colorFigure.SetSwapFactor();

        if (!Match3FigureProp.CheckRainbowAndColor(rainbowBomb, colorFigure))
        {
            return false;
        }

        if (colorFigure.IsLineBomb)
        {
            if (winLineRainbowCombination > 0)
            {
                OnAddScore(bonusScoreRuleCombo, rainbowBomb.parentCell, rainbowBomb.ID,
                    string.Format("winLineRainbowCombination {0}:{1}", rainbowBomb, colorFigure));
            }
            lineRainbowCombination++;
        }
        else if (colorFigure.IsBomb)
        {
            if (winBombRainbowCombination > 0)
            {
                OnAddScore(bonusScoreRuleCombo, rainbowBomb.parentCell, rainbowBomb.ID,
                    string.Format("winBombRainbowCombination {0}:{1}", rainbowBomb, colorFigure));
            }
            bombRainbowCombination++;
        }

        List<Match3FigureProp> lineBombCollection = new List<Match3FigureProp>(2);
        List<Match3FigureProp> sameColorCollection = new List<Match3FigureProp>(2);
        // Collects the special prefabs matching the partner's kind, one list for the partner's
        // colour and one for the rainbow's colour; line bombs of either direction count as the
        // same kind.
        if (colorFigure.IsBomb || colorFigure.IsLineBomb || colorFigure.IsCrossBomb)
        {
            foreach (Match3FigureProp prefab in Match3FigureCollection.allFigureList.AnyPrefab())
            {
                if (colorFigure.ID == prefab.ID)
                {
                    if (colorFigure.IsLineBomb)
                    {
                        if (prefab.IsLineBomb)
                        {
                            lineBombCollection.Add(prefab);
                        }
                    }
                    else
                    if (colorFigure.EqualByColor(prefab))
                    {
                        lineBombCollection.Add(prefab);
                    }
                }
                else
                if (rainbowBomb.HasColor
                    && prefab.ID == rainbowBomb.ID)
                {
                    if (colorFigure.IsLineBomb)
                    {
                        if (prefab.IsLineBomb)
                        {
                            sameColorCollection.Add(prefab);
                        }
                    }
                    else
                    if (colorFigure.EqualByColor(prefab))
                    {
                        sameColorCollection.Add(prefab);
                    }
                }
            }
            if (lineBombCollection.Count == 0)
            {
                Debug.LogError(string.Format("Can't find '{0}' in FigureCanCreate", colorFigure.name));
            }
        }

        List<Match3FigureProp> deleteList = new List<Match3FigureProp>(Width * Height);
        deleteList.AddRange(board.GetEveryFigureByColor(colorFigure.ID));
        if (rainbowBomb.HasColor)
        {
            deleteList.AddRange(board.GetEveryFigureByColor(rainbowBomb.ID));
        }
        deleteList.Remove(rainbowBomb);
        rainbowBomb.StrongDeleteFromBoard(true);

        foreach (Match3FigureProp figure in deleteList)
        {
            figure.SetRainbowFactor();
        }

        if (lineBombCollection.Count > 0)
        {
            deleteList.Remove(colorFigure);
            colorFigure.StrongDeleteFromBoard(true);

            int cnt = 0;
            // если передали две вертикального цвета бомбы, то нужно чередовать вертикальные и гризонтальные полосы
            if (lineBombCollection.Count > 1)
            {
                // With more than one variant, replacements take the variants in turn, starting
                // from the second entry when the partner is a vertical stripe.
                if (colorFigure.IsColLineBomb)
                {
                    cnt = 1;
                }
            }

            List<Match3FigureProp> replaceList = new List<Match3FigureProp>(Width * Height);
            foreach (Match3FigureProp colorPrefab in deleteList)
            {
                // Targets of the partner's colour get the partner-colour special; the others get
                // the rainbow-colour special at the same index.
                Match3FigureProp figure = colorPrefab.ID == colorFigure.ID
                    ? lineBombCollection[cnt]
                    : sameColorCollection[cnt];

                Match3FigureProp newFigure = colorPrefab.ReplaceOnBoard(figure, true);
                if (newFigure != null)
                {
                    replaceList.Add(newFigure);

                    if (lineBombCollection.Count > 1)
                    {
                        cnt++;
                        if (cnt >= lineBombCollection.Count)
                        {
                            cnt = 0;
                        }
                    }
                }
            }
            deleteList = replaceList;
        }

        deleteList.AddRange(board.GetComboNeighborList(deleteList));

        if (LevelSound.instance != null)
        {
            if (lineBombCollection.Count > 0)
            {
                LevelSound.instance.SuperRainbow();
            }
        }

        if (animatorCreateComboFX != null)
        {
            animatorCreateComboFX.RainbowWithColor(rainbowBomb.parentCell, () =>
            {
                Debug.LogFormat("finish RainbowWithColor");
            });
        }
        // Without replacements there is no delay; with them, the wait before and between
        // detonations lets the new specials appear.
        StartDeleting(deleteList, colorFigure,
          lineBombCollection.Count > 0
          ? delayRainbowReplace
          : 0,
          lineBombCollection.Count > 0
          ? delayAfterRainbowDetonate
          : 0);
        return true;
    }

    /// <summary>
    /// Clears every figure on the board in the animation callback and reports the combo to Google
    /// Play.
    /// </summary>
    private bool SwapDoubleRainbow(Match3FigureProp selectedRainbow, Match3FigureProp secondRainbow)
    {
        selectedRainbow.SetSwapFactor();
        secondRainbow.SetSwapFactor();

        if (!Match3FigureProp.CheckDoubleRainbow(selectedRainbow, secondRainbow))
        {
            return false;
        }

        if (winDoubleRainbowCombination > 0)
        {
            OnAddScore(bonusScoreRuleCombo, selectedRainbow.parentCell, selectedRainbow.ID,
                string.Format("winDoubleRainbowCombination {0}:{1}", selectedRainbow, secondRainbow));
        }
        doubleRainbowCombination++;


        if (LevelSound.instance != null)
        {
            LevelSound.instance.DoubleRainbow();
        }

        if (animatorCreateComboFX != null)
        {
            animatorCreateComboFX.DoubleRainbow(selectedRainbow.parentCell, () =>
            {
                Debug.LogFormat("finish DoubleRainbow");
                IEnumerable<Match3FigureProp> deleteList = board.GetEveryFigure();
                StartDeleting(deleteList, selectedRainbow, 0, 0);
            });
        }

        if (Game != null)
        {
            Game.GooglePlay.SetDoubleRainbowCombo();
        }
        return true;
    }

    /// <summary>
    /// Builds the blast area for an exploding special figure and deletes it: a rainbow takes every
    /// figure of the combo colour and of its own ID, a bomb its square, a cross, column or row
    /// stripe its lines, and a rocket the cells in its direction.
    /// </summary>
    public void DetonateSuperFigure(Match3FigureProp figure, int comboColorID)
    {
        if (!figure.IsBoomWhenDelete)
        {
            return;
        }
        List<Match3FigureProp> deleteList = new List<Match3FigureProp>(Width * Height);
        if(figure.IsRainbow)
        {
            List<Match3FigureProp> areaList = new List<Match3FigureProp>(board.GetEveryFigureByColor(comboColorID, figure.ID));
            foreach (Match3FigureProp prop in areaList)
            {
                prop.SetRainbowFactor();
            }
            deleteList.AddRange(areaList);
        }
        else
        if (figure.IsBomb)
        {
            foreach (Match3BoardCellProp cell in board.GetSquare(figure.parentCell))
            {
                Match3FigureProp neighborFigure = cell.GetFigure();
                if (neighborFigure != null)
                {
                    deleteList.Add(neighborFigure);
                }
            }
        }
        else
        if (figure.IsCrossBomb)
        {
            deleteList.AddRange(board.GetCross(figure.parentCell));
        }
        else
        if (figure.IsColLineBomb)
        {
            deleteList.AddRange(board.GetSingleCol(figure.parentCell));
        }
        else
        if (figure.IsRowLineBomb)
        {
            deleteList.AddRange(board.GetSingleRow(figure.parentCell));
        }
        else
        if (figure.IsRocket)
        {
            var areaList = board.GetByDirection(figure.parentCell, figure.RocketDirection).ToArray();
            Debug.LogFormat("Rocket {0} dir {1}", figure, figure.RocketDirection);
            foreach (var item in areaList)
            {
                Debug.LogFormat("del {0}", item);
            }
            deleteList.AddRange(areaList);
        }
        else
        {
            Debug.LogErrorFormat("can't detonete super figure {0}", figure.name);
        }

        StartDeleting(deleteList, figure, 0, 0);
    }

    /// <summary>
    /// The paint figure's generator prefab gives the first paint and that prefab's generator the
    /// second, falling back to the first. Each cell of the square gets them in a checkerboard by (X
    /// + Y) parity, and cells whose waffer cannot be deleted are skipped.
    /// </summary>
    internal void DetonatePaint(Match3FigureProp paintFigure)
    {
        if (currentScene == null)
        {
            return;
        }
        Match3FigureProp searchPrefab = paintFigure.GeneratorCreatedPrefab != null ? paintFigure.GeneratorCreatedPrefab.GetComponent<Match3FigureProp>() : null;
        if (searchPrefab == null)
        {
            return;
        }

        Match3FigureProp paintPrefab = searchPrefab.GeneratorCreatedPrefab != null ? searchPrefab.GeneratorCreatedPrefab.GetComponent<Match3FigureProp>() : null;
        if (paintPrefab == null)
        {
            paintPrefab = searchPrefab;
        }

        foreach (Match3BoardCellProp boardCell in board.GetSquare(paintFigure.parentCell))
        {
            if (boardCell.wafferFigure != null)
            {
                if (boardCell.wafferFigure.IsCantDelete)
                {
                    continue;
                }
                boardCell.wafferFigure.StrongDeleteFromBoard(false);
            }
            Match3FigureProp prefab = (boardCell.X + boardCell.Y) % 2 == 0
                        ? searchPrefab
                        : paintPrefab;

            Match3FigureProp.CreateFigure(boardCell, prefab.gameObject);
            // Creation score is paid for every painted cell.
            OnAddScore(searchPrefab.ScoreForCreate, paintFigure.parentCell, paintFigure.ID, string.Format("DetonatePaint {0}", prefab));
        }
    }

    /// <summary>
    /// Copies the sequence first so later board changes cannot alter which figures are deleted; an
    /// empty list opens no stage.
    /// </summary>
    private void StartDeleting(IEnumerable<Match3FigureProp> deleteList, Match3FigureProp movingFigure, float delayBefore, float delayAfter)
    {
        List<Match3FigureProp> deleteListCopy = new List<Match3FigureProp>(Width * Height);
        deleteListCopy.AddRange(deleteList);
        if (deleteListCopy.Count == 0)
        {
            return;
        }
        needCheckResorting = true;

        foreach (Match3FigureProp item in deleteListCopy)
        {
            item.needCheckCombo = false;
            item.markForDelete = true;
            if (movingFigure != null)
            {
                // Records the combo cell so each deletion's score is shown where the combo
                // happened.
                item.comboCell = movingFigure.parentCell;
            }
        }

        StartCoroutine(DeleteByList(deleteListCopy, movingFigure == null ? Match3FigureProp.UnColorID : movingFigure.ID, delayBefore, delayAfter));
    }

    /// <summary>
    /// Keeps deletingStage raised for its whole run; a successful deletion of an exploding figure
    /// pauses for delayAfter, which spaces the chain of detonations.
    /// </summary>
    private IEnumerator DeleteByList(IEnumerable<Match3FigureProp> itemList, int comboColorID, float delayBefore, float delayAfter)
    {
        deletingStage++;

        yield return new WaitForSeconds(delayBefore);

        foreach (Match3FigureProp figure in itemList)
        {
            if (figure.DeleteFromBoard(comboColorID))
            {
                if (figure.IsBoomWhenDelete)
                {
                    yield return new WaitForSeconds(delayAfter);
                }
            }
        }

        // A final wait keeps the stage open briefly after the last deletion.
        yield return new WaitForSeconds(delayRainbowReplace);

        deletingStage--;
        // needCheckResorting is cleared only when the last of several overlapping deletions
        // finishes.
        if (deletingStage == 0)
        {
            needCheckResorting = false;
        }
    }

    /// <summary>
    /// Opened by BeforeDelete for each figure and closed with FinishDeletingStage; the name and
    /// source arguments are not used.
    /// </summary>
    public void StartDeletingStage(string figureName, string source)
    {
        deletingStage++;
        countChange++;
    }

    public void FinishDeletingStage(string figureName, string source)
    {
        deletingStage--;
    }

    public void DebugLogStage(Match3FigureProp clickedFigure)
    {
        Debug.LogError(string.Format("ClickedFigure {0} DeletingStage {1} movingStage {2}",
            clickedFigure, deletingStage, movingStage));
    }

    /// <summary>
    /// Finds the object named Match3Scene and reads the collection straight from its
    /// figureCollectionPrefab without instantiating it; returns null when that object is not in the
    /// scene.
    /// </summary>
    public static Match3FigureCollection GetEditorFigureCollection()
    {
        GameObject scene = GameObject.Find("Match3Scene");
        if (scene != null)
        {
            return scene.GetComponent<Match3SceneProp>().figureCollectionPrefab.GetComponent<Match3FigureCollection>();
        }
        return null;
    }
}
