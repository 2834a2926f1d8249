/*
 * Connects a Match3SceneProp to the level screen. Load gives each booster button the scene and a
 * way to open the booster dialog, and hooks the dialog, play, buy and leave buttons. It also
 * routes the scene's turn, timer, score, task and lose callbacks to handlers that rewrite texts
 * and task slots or show the lose dialog, then opens the intro. Every handler reads _scene, so
 * Load has to run first.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Интерфейс уровня: ходы, очки, задания, вступительный диалог, диалог бустеров и диалог проигрыша
/// </summary>
public class LevelGUI : MonoBehaviour
{
    public Text TurnText;
    public Text ScoreText;
    public Match3TaskGUI[] TaskList;

    public IntroDialogController IntroDialog;
    public Button PlayBtn;

    public BonusDialogController BonusDialog;

    public GameObject LoseDialog;
    public Button BuyTurnBtn;
    public Button LeaveBtn;

    private Match3SceneProp _scene;
    private bool _hasMud;

    public void Load(Match3SceneProp scene)
    {
        _scene = scene;
        // Decides whether TaskSprites reserves a slot for the mud icon.
        _hasMud = scene.mudWafferNeed > 0;

        foreach (var button in GetComponentsInChildren<BonusButtonController>(true))
        {
            button.controller = scene;
            // The index the button passes is ignored; the button itself goes to the dialog so that
            // it knows which booster is meant.
            button.OpenDialog = index => OpenBoosterDialog(button);
            button.UpdateSate();
        }

        BonusDialog.CloseBtn.onClick.AddListener(CloseBoosterDialog);
        PlayBtn.onClick.AddListener(Play);
        BuyTurnBtn.onClick.AddListener(BuyTurns);
        LeaveBtn.onClick.AddListener(Leave);

        scene.OnTurn = ShowTurns;
        // The timer writes to the same text as the turns, so in time mode this text shows the time
        // left.
        scene.OnTimer = ShowTurns;
        scene.OnScore = ShowScore;
        scene.OnTask = ShowTask;
        scene.OnLose = ShowLose;
        // Sets the starting value before any callback fires: the time goal in time mode, otherwise
        // the turn limit.
        ShowTurns(scene.IsTimeMode ? scene.StandartRuleTimeNeed : scene.StandartRuleTurnsNeed);
        ShowScore(0);

        IntroDialog.gameObject.SetActive(true);
        IntroDialog.Load();
    }

    public void CloseBoosterDialog()
    {
        BonusDialog.OnClose();
        BonusDialog.gameObject.SetActive(false);
        _scene.dialogVisible = false;
    }

    private void OpenBoosterDialog(BonusButtonController button)
    {
        BonusDialog.gameObject.SetActive(true);
        BonusDialog.OnOpen(button);
        _scene.dialogVisible = true;
    }

    private void Play()
    {
        IntroDialog.gameObject.SetActive(false);
        // Passing true includes inactive buttons; UseBooster gives null for a booster that was not
        // chosen, and those are skipped.
        foreach (var boosterButton in GetComponentsInChildren<Match3BoosterButton>(true))
        {
            var booster = boosterButton.UseBooster();
            if (booster != null)
            {
                _scene.AddBooster(booster);
            }
        }

        _scene.dialogVisible = false;
    }

    private void ShowTurns(int count)
    {
        TurnText.text = count.ToString();
    }

    private void ShowScore(int score)
    {
        ScoreText.text = score.ToString();
    }

    private void ShowTask()
    {
        // checks is read at the same index as numbers, so RuleCheck must yield at least as many
        // items as RuleNumber; task slots beyond the numbers are switched off.
        var numbers = _scene.RuleNumber().ToArray();
        var checks = _scene.RuleCheck().ToArray();
        var sprites = TaskSprites(numbers.Length);
        for (var i = 0; i < TaskList.Length; i++)
        {
            if (i < numbers.Length)
            {
                TaskList[i].UpdateState(sprites[i], numbers[i], checks[i]);
            }
            else
            {
                TaskList[i].TurnOff();
            }
        }
    }

    // Иконки в порядке RuleNumber: краска, грязь, комбинации (без иконки), фишки из правил уровня
    private Sprite[] TaskSprites(int count)
    {
        var figureSprites = _scene.DeleteListFigureRule
            .Where(rule => !rule.Type.IsMud)
            .Select(rule => rule.Type.FigureSprite)
            .ToList();

        var sprites = new List<Sprite>(count);
        if (_scene.rule_type == Match3SceneProp.RuleType.PaintCells)
        {
            var paint = Match3FigureCollection.allFigureList.GetPaintByColor(_scene.paintJarID);
            sprites.Add(paint.GetComponent<Match3FigureProp>().FigureSprite);
        }

        if (_hasMud)
        {
            var mudRule = _scene.DeleteListFigureRule.FirstOrDefault(rule => rule.Type.IsMud);
            // A level that needs mud but has no mud rule gets an empty icon in that slot.
            sprites.Add(mudRule == null ? null : mudRule.Type.FigureSprite);
        }

        // Pads with null icons so that the figure icons fill the last slots. Example: count 4, a
        // paint level, no mud, 2 figure rules gives [paint], padded to [paint, null], then the 2
        // figure sprites make 4.
        while (sprites.Count < count - figureSprites.Count)
        {
            sprites.Add(null);
        }

        sprites.AddRange(figureSprites);
        return sprites.ToArray();
    }

    private void ShowLose()
    {
        LoseDialog.SetActive(true);
    }

    private void BuyTurns()
    {
        // Without a GameController, or when the purchase is refused, the lose dialog stays open
        // and no turns are added.
        if (GameController.Instance == null || !GameController.Instance.BuyFreeTurn())
        {
            return;
        }

        LoseDialog.SetActive(false);
        _scene.BuyTurns();
    }

    private void Leave()
    {
        // The scene's optional leave callback runs before the room scene loads.
        _scene.OnLoadScene?.Invoke();
        RoomController.LoadRoomScene();
    }
}
