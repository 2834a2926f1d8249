/*
 * End-to-end level tests. Each starts the game, loads a level through Game.Play, and drives it
 * with swaps, clicks, button presses and Program.Run time steps. The asserts check UI texts, board
 * figures, played clips, animator states, saved progress and the active scene. Boards are rows of
 * figure codes read top first, as the traces below show.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Bonus = GameController.BonusType;
using Object = UnityEngine.Object;

public class LevelTests
{
    /// <summary>
    /// The test that uses this board asserts that it offers no combo.
    /// </summary>
    private static readonly string[] NoMoveBoard = { "0 1 2 3", "2 3 0 1", "0 1 2 3", "2 3 0 1" };

    /// <summary>
    /// Names of the clips that the level's AudioSource has played, in order.
    /// </summary>
    private static string[] Sounds => LevelSound.instance.GetComponent<AudioSource>().Played.Select(clip => clip.name).ToArray();

    /// <summary>
    /// Tests use "an object with this name is found" to mean that the dialog or star is showing.
    /// </summary>
    private static bool Shown(string name) => Game.Find<Transform>(name) != null;

    /// <summary>
    /// Replaces the level's drops with one figure, so every refilled cell gets that colour.
    /// </summary>
    private static Level DropsOnly(string name, int colour, params string[] layout) => new Level
    {
        Name = name,
        Layout = layout,
        Setup = scene => scene.dropPrefabList = new List<Match3FigureProp> { Scenes.Figure("figure_" + colour) },
    };

    [Fact]
    public void IntroShowsTheLevelAndHandsTheChosenBoosterToThePlay()
    {
        var game = Game.Start();
        // Progress saved before the level loads is what the intro shows: 2 stars and 450 points.
        game.SaveProgress("Level1", 2, 450);
        var scene = Game.Play(Scenes.Levels[0], false);

        Assert.Equal("Уровень 1", Game.Text("IntroTitle"));
        Assert.Equal("Набери очки", Game.Text("IntroSubtitle"));
        Assert.Equal("450", Game.Text("IntroScore"));
        Assert.True(Shown("Star2"));
        Assert.False(Shown("Star3"));
        // A swap while the intro is open spends no turn, so Turns stays at 10.
        Game.Swap(2, 3, 2, 4);
        Assert.Equal("10", Game.Text("Turns"));

        Program.Press("Booster1");
        Program.Press("PlayBtn");
        Assert.False(Shown("IntroDialog"));
        Game.Swap(2, 3, 2, 4);
        Assert.Equal("9", Game.Text("Turns"));
        Assert.Contains(scene.board.GetEveryFigure(), figure => figure.IsRowLineBomb);
    }

    [Fact]
    public void ASwapThatMakesARowOfThreeDeletesItAndTheFiguresFall()
    {
        Game.Start();
        Game.Play(Scenes.Levels[0]);
        // The figure above the cleared cell at (0,3) is expected to fall into that cell.
        var above = Game.Figure(0, 4);

        Game.Swap(2, 3, 2, 4);

        Assert.Equal("9", Game.Text("Turns"));
        Assert.Equal("30", Game.Text("Score"));
        Assert.Same(above, Game.Figure(0, 3));
        // Every column of the top row (y = 6) is refilled.
        Assert.All(Enumerable.Range(0, 7), x => Assert.NotNull(Game.Figure(x, 6)));
        Assert.Contains("matchClip", Sounds);
    }

    [Fact]
    public void ADraggedSwapWithoutAMatchGoesBackAndAnIdleBoardHints()
    {
        Game.Start();
        var scene = Game.Play(Scenes.Levels[0]);
        var figure = Game.Figure(0, 0);

        // A drag with no match sends the figure back and does not count as a turn.
        Program.Drag(0, 0, 1, 0);
        Program.Run(2);
        Assert.Same(figure, Game.Figure(0, 0));
        Assert.Equal("10", Game.Text("Turns"));

        Game.Swap(2, 3, 2, 4);
        var hinted = false;
        // Steps one frame at a time for up to delayBeforeHint + 1 seconds and stops at the first
        // figure whose Hint bool is set.
        for (var time = 0f; time < Match3FigureProp.delayBeforeHint + 1 && !hinted; time += Program.FrameTime)
        {
            Program.Run(Program.FrameTime);
            hinted = scene.board.GetEveryFigure().Any(item => item.GetComponent<Animator>().GetBool("Hint"));
        }
        Assert.True(hinted);
    }

    [Fact]
    public void ABoardWithoutAMoveIsResorted()
    {
        Game.Start();
        var scene = Game.Play(DropsOnly("Level1", 5, NoMoveBoard));
        Assert.False(scene.board.HasPossibleCombo());

        // Hammering a figure changes the board; with single-colour refills the level must resort
        // it to get a combo back.
        Game.Hammer(0, 3);
        Program.Run(3);

        Assert.True(scene.board.HasPossibleCombo());
        Assert.Contains("resortingClip", Sounds);
    }

    [Fact]
    public void ABoardWhereNoCombinationCanBeMadeIsLost()
    {
        Game.Start();
        // On a 2 by 2 board no line of three fits, so the level has to end in a loss.
        Game.Play(DropsOnly("Level1", 5, "0 1", "2 3"));

        Game.Hammer(0, 1);
        Program.Run(3);

        Assert.True(Shown("LoseDialog"));
    }

    [Theory]
    [InlineData(2, 2, "1 1 0 1 4", "v_bomb_1")]
    [InlineData(2, 2, "1 1 0 1 1", "r_bomb")]
    [InlineData(3, 1, "1 1 0 1 4", "c_bomb_1")]
    public void FourFiveAndLShapedMatchesMakeALineBombARainbowAndABomb(int fromX, int fromY, string row, string special)
    {
        Game.Start();
        // Trace: swapping (2,2), which holds 1, into (2,1) gives row y = 1 of 1 1 1 1 4, a four,
        // or 1 1 1 1 1, a five. From (3,1), the 1 gives a row three at x 0..2 plus 1s at (2,2) and
        // (2,3), an L shape.
        var column = fromX == 3 ? "1" : "4";
        Game.Play("3 4 2 3 4", "2 3 " + column + " 2 3", "4 2 1 4 2", row, "2 3 4 2 3");

        Game.Swap(fromX, fromY, 2, 1);

        Assert.Equal(special, Game.Figure(2, 1).name);
    }

    [Theory]
    [InlineData("v1", 1, 0)]
    [InlineData("h1", 4, 2)]
    [InlineData("c1", 0, 1)]
    [InlineData("x1", 1, 4)]
    public void AMatchedSpecialFigureDetonatesItsArea(string special, int x, int y)
    {
        Game.Start();
        // Swapping (3,3) and (3,2) brings a 1 into (3,2), lining it up with the 1 at (2,2) and the
        // special at (1,2). The chosen cell lies in that special's area, while (4,0) lies outside
        // it.
        Game.Play("3 4 2 3 4", "2 3 4 1 3", "4 " + special + " 1 0 2", "3 4 2 3 4", "2 3 4 2 3");
        var inArea = Game.Figure(x, y);
        var outside = Game.Figure(4, 0);

        Game.Swap(3, 3, 3, 2);

        // A deleted figure is expected to compare equal to null, while a living one tests as true.
        Assert.True(inArea == null);
        Assert.True(outside);
    }

    [Theory]
    [InlineData("r", "r", "DoubleRainbow", 6, 6, -1, -1)]
    [InlineData("c0", "c1", "DoubleBomb", 3, 6, 0, 0)]
    [InlineData("r", "1", "RainbowWithColor", 6, 5, 5, 5)]
    [InlineData("c0", "h1", "BombHorisontalStripped", 6, 4, 6, 5)]
    [InlineData("h0", "v1", "DoubleStripped", 3, 6, 2, 5)]
    [InlineData("x0", "h1", "CrossHorisontalStripped", 0, 2, 2, 5)]
    public void ASwapOfTwoSpecialFiguresPlaysItsComboAndDeletesItsArea(string first, string second, string effect, int x, int y, int outX, int outY)
    {
        Game.Start();
        var scene = Game.Play(
            "3 4 2 3 4 2 3",
            "2 3 4 2 3 4 1",
            "4 2 3 4 2 3 4",
            "3 4 " + first + " " + second + " 4 2 3",
            "2 3 4 2 3 4 2",
            "4 2 3 4 2 3 4",
            "3 4 2 3 4 2 3");
        var inArea = Game.Figure(x, y);
        // An outX of -1 means no outside cell is checked, as for two rainbows.
        var outside = outX < 0 ? null : Game.Figure(outX, outY);

        // The two special figures sit side by side at (2,3) and (3,3) of the middle row.
        Game.Swap(2, 3, 3, 3);

        // The combo is identified by the state that the combo animator was asked to play.
        Assert.Equal(effect, Object.FindObjectOfType<Match3AnimatorCombo>().GetComponent<Animator>().PlayedState);
        Assert.True(inArea == null);
        Assert.True(outside || outX < 0);
    }

    [Fact]
    public void ALongChainInOneTurnPlaysACompliment()
    {
        Game.Start();
        Game.Play(
            "0 3 4 0 3 4 0 3",
            "3 4 0 1 2 0 3 4",
            "4 0 3 1 2 3 4 0",
            "0 1 1 2 1 2 2 3",
            "3 4 0 1 2 0 3 4",
            "4 0 3 1 2 3 4 0",
            "0 3 4 0 3 4 0 3");

        Game.Swap(4, 3, 3, 3);

        Assert.Equal("Show1", Game.Find<Animator>("Compliment").PlayedState);
    }

    [Fact]
    public void WinningTurnsTheRemainingTurnsIntoLineBombsThenSavesAndOpensTheRoom()
    {
        var game = Game.Start();
        Game.Play(new Level { Name = "Level1", Turns = 3, Stars = new[] { 10, 20, 30 }, Layout = Scenes.Levels[0].Layout });

        // With 3 turns and low star goals, one swap is expected to reach the goal; the turns left
        // then run down to 0 as they are spent.
        Game.Swap(2, 3, 2, 4);
        Program.Run(2.5f);
        Assert.Equal("0", Game.Text("Turns"));
        // Enough time for the win to save 3 stars, the score, the completed count and the
        // first-level achievement, then to move to the room.
        Program.Run(10);

        Assert.Equal("RoomScene", Game.Scene);
        Assert.Equal(3, game.LoadStar("Level1"));
        Assert.True(game.LoadScore("Level1") > 30);
        Assert.Equal(1, game.CompleteCount);
        Assert.Contains("achievement_first_level", Game.Achievements());
    }

    [Fact]
    public void LosingOffersMoreTurnsForACoinOrTheWayToTheRoom()
    {
        var game = Game.Start();
        Game.Play(new Level { Name = "Level1", Turns = 1, Layout = Scenes.Levels[0].Layout });
        Game.Swap(2, 3, 2, 4);
        Assert.True(Shown("LoseDialog"));
        Assert.Contains("gameLoseClip", Sounds);

        // With no coin, buying turns leaves the lose dialog open.
        Program.Press("BuyTurnsBtn");
        Assert.True(Shown("LoseDialog"));
        Program.Press("LeaveBtn");
        Program.Run(1);
        Assert.Equal("RoomScene", Game.Scene);
    }

    [Fact]
    public void ACoinBuysUnlimitedTurnsAfterALose()
    {
        var game = Game.Start();
        var scene = Game.Play(new Level { Name = "Level1", Turns = 1, Layout = Scenes.Levels[0].Layout });
        Game.Swap(2, 3, 2, 4);
        game.BuyHard(1);

        Program.Press("BuyTurnsBtn");

        Assert.False(Shown("LoseDialog"));
        Assert.Equal(0, game.TotalHard);
        // The test takes a StandartRuleTurnsNeed of 0 as the unlimited state named in its title.
        Assert.Equal(0, scene.StandartRuleTurnsNeed);
        Assert.False(scene.dialogVisible);
    }

    [Fact]
    public void TheHammerDeletesAFigureWithABoosterAndOpensTheDialogWithout()
    {
        var game = Game.Start();
        var scene = Game.Play(Scenes.Levels[0]);
        var figure = Game.Figure(0, 0);

        Game.Hammer(0, 0);
        Assert.Contains("hammerClip", Sounds);
        Program.Run(3);
        Assert.True(figure == null);
        Assert.Equal(0, game.GetBooster(Bonus.Hammer));

        // With no hammer left, pressing it opens the booster dialog and sets dialogVisible.
        Program.Press("Hammer");
        Assert.True(Shown("BonusDialog"));
        Assert.True(scene.dialogVisible);
        // With no coin left, the buy button still closes the dialog and clears dialogVisible.
        Program.Press("BuyBoosterBtn");
        Assert.False(Shown("BonusDialog"));
        Assert.False(scene.dialogVisible);
    }

    [Fact]
    public void TheBoosterDialogSellsOneForACoinAndGivesOneForAnAd()
    {
        var game = Game.Start();
        var scene = Game.Play(Scenes.Levels[0]);
        game.BuyHard(1);
        var hammered = Game.Figure(0, 0);
        var crossed = Game.Figure(1, 0);

        Program.Press("Hammer");
        Program.Press("BuyBoosterBtn");
        Program.Click(0, 0);
        Program.Run(3);
        Assert.True(hammered == null);
        Assert.Equal(0, game.TotalHard);

        Program.Press("Chest");
        // The ad finishes at once and grants the chest booster, which is expected to leave a cross
        // bomb on the board.
        Program.Press("AdsBoosterBtn");
        Program.Click(1, 0);
        Program.Run(3);
        Assert.True(crossed == null);
        Assert.Contains(scene.board.GetEveryFigure(), figure => figure.IsCrossBomb);
    }

    [Fact]
    public void TheResortBoosterResortsTheBoard()
    {
        var game = Game.Start();
        var scene = Game.Play(Scenes.Levels[0]);
        var before = scene.board.GetEveryFigure().ToList();
        game.BuyHard(1);
        game.BuyBooster(Bonus.Resort);

        Program.Press("Resort");
        Program.Run(3);

        // The figure lists are compared in order, so any reordering of the same figures passes.
        Assert.NotEqual(before, scene.board.GetEveryFigure().ToList());
        Assert.Contains("resortingClip", Sounds);
    }

    [Fact]
    public void LevelSoundsAreSilentWhileTheSoundIsOff()
    {
        var game = Game.Start();
        // Sound is switched off before the level loads, so the level records no clip while turns
        // are still counted.
        game.SwitchSound();
        Game.Play(Scenes.Levels[0]);

        Game.Swap(2, 3, 2, 4);

        Assert.Equal("9", Game.Text("Turns"));
        Assert.Empty(Sounds);
    }
}
