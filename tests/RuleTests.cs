/*
 * Exercises the match-3 level rules from start to finish. Each test boots the game with
 * Game.Start, loads a board through Play, acts with Game.Swap, Game.Hammer or clicks, advances
 * time with Program.Run, and then checks task counters, UI elements or the figures left on the
 * board. Play takes the name, rule and default setup of an entry in Scenes.Levels but swaps in the
 * test's own layout, turn limit and time limit, so each test depends on which rule that index
 * carries. Layouts are strings of space-separated cell codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

public class RuleTests
{
    /// <summary>
    /// The tests that use this board swap (2,2) with (2,1). With Delete("figure_1", 3) that one
    /// swap meets the task, and with a count of 5 the task counter drops from 5 to 2, so the swap
    /// removes three of the listed figures.
    /// </summary>
    private static readonly string[] ThreeOnes = { "3 4 2 3 4", "2 3 4 2 3", "4 2 1 4 2", "1 1 0 3 4", "2 3 4 2 3" };
    /// <summary>
    /// Used with paintJarID = 1. Its 5 by 5 cells give the starting task count of 25 that is
    /// checked below.
    /// </summary>
    private static readonly string[] PaintJar = { "3 4 2 3 4", "2 3 4 2 3", "4 2 3 1 2", "3 1 p1 0 4", "2 3 4 2 3" };

    // A level of the example's rule type (its name and settings) on a board of the test's.
    private static Match3SceneProp Play(int level, string[] layout, Action<Match3SceneProp> setup = null, int turns = 2, int seconds = 0) =>
        Game.Play(new Level
        {
            Name = Scenes.Levels[level].Name,
            Rule = Scenes.Levels[level].Rule,
            Turns = turns,
            Seconds = seconds,
            Layout = layout,
            Setup = setup ?? Scenes.Levels[level].Setup,
        });

    /// <summary>
    /// Replaces the scene's deletion list with a single rule. Because Play uses setup ?? the
    /// level's own Setup, passing this drops that default setup completely.
    /// </summary>
    private static Action<Match3SceneProp> Delete(string figure, int count) =>
        scene => scene.DeleteListFigureRule = new[] { Scenes.Rule(figure, count) };

    /// <summary>
    /// Callers pass the level index plus one, for example Play(2, …) followed by Won(game, 3).
    /// Program.Run(10) leaves time for the win to finish and the room to load again.
    /// </summary>
    private static void Won(GameController game, int levels)
    {
        Program.Run(10);
        Assert.Equal("RoomScene", Game.Scene);
        Assert.Equal(levels, game.CompleteCount);
    }

    [Fact]
    public void DeletingTheListedFiguresWins()
    {
        var game = Game.Start();
        // One swap on ThreeOnes removes the three figure_1 the rule asks for.
        Play(2, ThreeOnes, Delete("figure_1", 3));
        Game.Swap(2, 2, 2, 1);
        Won(game, 3);
    }

    [Fact]
    public void BringingTheFiguresDownWins()
    {
        var game = Game.Start();
        // Turns stays at the default of 2, so this single swap has to finish the nut task.
        Play(3, new[] { "3 4 2 3 k103", "2 3 4 2 3", "4 2 3 4 2", "3 4 n 3 4", "1 1 0 1 3" }, Delete("nut", 1));
        Game.Swap(3, 0, 2, 0);
        Won(game, 4);
    }

    [Fact]
    public void PaintingEveryCellWins()
    {
        var game = Game.Start();
        // On this 3 by 3 board the one swap has to paint all nine cells.
        Play(4, new[] { "4 2 1", "1 p1 0", "2 3 4" }, scene => scene.paintJarID = 1);
        Game.Swap(2, 2, 2, 1);
        Won(game, 5);
    }

    [Fact]
    public void DeletingTheListedFiguresInTimeWins()
    {
        var game = Game.Start();
        // Turns is 0 and Seconds is 60, so this level is played against the clock instead of a
        // turn limit.
        Play(5, ThreeOnes, Delete("figure_1", 3), 0, 60);
        Game.Swap(2, 2, 2, 1);
        Won(game, 6);
    }

    [Fact]
    public void TheTaskIconCountsTheListedFiguresLeft()
    {
        Game.Start();
        Play(2, ThreeOnes, Delete("figure_1", 5));
        // The counter starts at the rule's count of 5. Only one rule is set, so the second task
        // icon stays disabled.
        Assert.Equal("5", Game.Text("Task1Count"));
        Assert.Same(Scenes.Figure("figure_1").FigureSprite, Game.Find<Image>("Task1Icon").sprite);
        Assert.False(Game.Find<Image>("Task2Icon").enabled);

        Game.Swap(2, 2, 2, 1);

        Assert.Equal("2", Game.Text("Task1Count"));
    }

    [Fact]
    public void AFigureLeavesAtTheBottomAndTheNextOneDropsInItsColumn()
    {
        Game.Start();
        // Ten turns keep the level from ending after the first swap. A count of 2 leaves one nut
        // still to bring down, so the next one can be watched entering column 2.
        var scene = Play(3, new[] { "3 4 2 3 4", "2 3 4 2 3", "4 2 3 4 2", "3 4 n 3 4", "1 1 0 1 3" }, Delete("nut", 2), 10);
        var first = Game.Figure(2, 1);

        Game.Swap(3, 0, 2, 0);

        // Unity's overloaded == returns true for a destroyed object, which Assert.Null would not
        // detect. The same applies to the similar checks further down.
        Assert.True(first == null);
        Assert.Equal("1", Game.Text("Task1Count"));
        Assert.Contains(scene.board.GetEveryFigure(), figure => figure.IsNeedDownToWin && figure.parentCell.X == 2);
    }

    [Fact]
    public void AMatchedPaintJarPaintsTheCellsAroundIt()
    {
        Game.Start();
        var scene = Play(4, PaintJar, scene => scene.paintJarID = 1);
        Assert.Equal("25", Game.Text("Task1Count"));

        Game.Swap(3, 2, 3, 1);

        // The counter goes from 25 to 16, so the jar painted nine cells. Cell (1,0) was reached,
        // while (4,2), outside the jar's area, has no layer at all.
        Assert.Equal("16", Game.Text("Task1Count"));
        Assert.True(scene.board[1, 0].wafferFigure.IsPaint);
        Assert.Null(scene.board[4, 2].wafferFigure);
    }

    [Fact]
    public void APaintJarOfOneLayerPaintsWithThatLayer()
    {
        Game.Start();
        var scene = Play(4, PaintJar, scene =>
        {
            scene.paintJarID = 1;
            // This changes the shared figure from Scenes. With no generated prefab, the painted
            // cell is expected to carry paint_waffer_a itself.
            Scenes.Figure("paint_waffer_a").GeneratorCreatedPrefab = null;
        });

        Game.Swap(3, 2, 3, 1);

        Assert.Equal("paint_waffer_a", scene.board[1, 0].wafferFigure.name);
    }

    [Fact]
    public void TheTimerLosesAndAWatchAddsTime()
    {
        Game.Start();
        // Four seconds and ten figure_1 to delete make a timed level that cannot be won here. The
        // "w1" cell is the one the swap below matches.
        Play(5, new[] { "3 4 2 3 4", "2 3 4 2 3", "4 2 1 4 2", "1 w1 0 3 4", "2 3 4 2 3" }, Delete("figure_1", 10), 0, 4);
        Program.Run(1);
        var before = int.Parse(Game.Text("Turns"));

        Program.Click(2, 2);
        Program.Click(2, 1);
        // Clicking both cells works like a swap. Running ten frames must raise the time shown
        // under "Turns" by more than 3.
        Program.Run(Program.FrameTime * 10);

        Assert.True(int.Parse(Game.Text("Turns")) > before + 3);
        Program.Run(10);
        Assert.True(Game.Find<Transform>("LoseDialog") != null);
    }

    [Fact]
    public void MudLosesALifeBeforeItGoes()
    {
        Game.Start();
        // The task counter starts at 2 because this mud takes two hammer hits. The first hit turns
        // it into mud_1, and the second removes it and brings mudWafferNeed to zero.
        var scene = Play(2, new[] { "3 4 2 3 4", "2 3 4 2 3", "4 2 3+m 4 2", "3 4 2 3 4", "2 3 4 2 3" }, Delete("mud_2", 0));
        Assert.Equal("2", Game.Text("Task1Count"));

        Game.Hammer(2, 2);
        Program.Run(3);
        Assert.Equal("mud_1", scene.board[2, 2].wafferFigure.name);
        Assert.Equal("1", Game.Text("Task1Count"));

        Game.Hammer(2, 2);
        Program.Run(3);
        Assert.Null(scene.board[2, 2].wafferFigure);
        Assert.Equal(0, scene.mudWafferNeed);
    }

    [Fact]
    public void GrassGrowsAfterEveryOtherTurn()
    {
        Game.Start();
        // Each hammer hit counts as a turn. After the first hit the board holds a single grass
        // figure, and after the second it holds two.
        var scene = Play(2, new[] { "3 4 2 3 4", "2 3 4 2 3", "4 2 1 4 2", "1 1 0 3 4", "g 3 4 2 3" }, Delete("figure_1", 10), 10);
        Game.Hammer(4, 4);
        Program.Run(3);
        Assert.Single(scene.board.GetEveryFigure(), figure => figure.IsGrass);

        Game.Hammer(4, 4);
        Program.Run(3);

        Assert.Equal(2, scene.board.GetEveryFigure().Count(figure => figure.IsGrass));
    }

    [Fact]
    public void AMatchedRocketClearsItsDirection()
    {
        Game.Start();
        Play(3, new[] { "3 4 2 3 4", "1 3 4 2 3", "k103 2 3 4 2", "0 1 2 3 4", "2 3 4 2 3" }, Delete("nut", 1));
        var inLine = Game.Figure(4, 2);
        var outside = Game.Figure(4, 0);

        Game.Swap(1, 1, 0, 1);

        // The rocket clears (4,2), which lies along its direction. The implicit bool conversion on
        // outside shows that (4,0) still exists.
        Assert.True(inLine == null);
        Assert.True(outside);
    }

    [Fact]
    public void ASecretFigureLeavesItsContent()
    {
        Game.Start();
        Play(2, new[] { "3 4 2 3 4", "2 3 4 2 3", "4 2 1 4 2", "1 s1 0 3 4", "2 3 4 2 3" }, scene =>
        {
            // Calls Delete's action inside a custom setup so that the deletion rule and the secret
            // list are both applied.
            Delete("figure_0", 10)(scene);
            scene.secretPrefabList = new List<Match3FigureProp> { Scenes.Figure("cross_3") };
        });

        Game.Swap(2, 2, 2, 1);

        Assert.Equal("cross_3", Game.Figure(1, 1).name);
    }

    [Fact]
    public void ABlockedFigureIsFreedWhenAMatchTakesItIn()
    {
        Game.Start();
        Play(2, new[] { "3 4 2 3 4", "2 3 4 2 3", "4 2 1 4 2", "1 1+b 0 3 4", "2 3 4 2 3" }, Delete("figure_0", 10));
        var blocked = Game.Figure(1, 1);
        var block = blocked.blockFigure;
        Assert.True(blocked.IsFixed);

        Game.Swap(2, 2, 2, 1);

        // The match destroys only the block. The same figure instance stays at (1,1) and can move
        // again.
        Assert.Same(blocked, Game.Figure(1, 1));
        Assert.True(block == null);
        Assert.False(blocked.IsFixed);
    }

    [Fact]
    public void DeletedCellsGetBordersAndTheBackgroundIsCropped()
    {
        Game.Start();
        Game.Play(Scenes.Levels[1], false);

        Assert.NotEmpty(Object.FindObjectsOfType<Match3Border>());
        Assert.NotNull(Game.Find<SpriteRenderer>("croppedBackGround"));
    }

    [Fact]
    public void ParticleSystemsRenderOnTheParticlesLayer()
    {
        Game.Start();
        Game.Play(Scenes.Levels[0], false);

        Assert.Equal("Particles", Game.Find<ParticleSystemRenderer>("Sparks").sortingLayerName);
    }
}
