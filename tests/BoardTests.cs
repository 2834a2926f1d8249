/*
 * Checks combo detection on a small board built directly from cells and figures. Board turns rows
 * of colour numbers into cells, and the test asserts that a straight three counts while a three
 * broken by another colour does not.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class BoardTests
{
    // Cells "Cell_x_y" with a figure of the given colour each, rows from the top.
    private static Match3SceneBoard Board(params string[] rows)
    {
        // Gives each board a fresh save file, so progress left by other tests cannot leak in.
        Player.Reset(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"));
        var board = new Match3SceneBoard(rows[0].Split(' ').Length, rows.Length);
        for (var y = 0; y < board.height; y++)
        {
            // Rows are given top first, so y = 0 reads the last row.
            var colours = rows[board.height - 1 - y].Split(' ');
            for (var x = 0; x < board.width; x++)
            {
                var cell = new GameObject("Cell_" + x + "_" + y).AddComponent<Match3BoardCellProp>();
                cell.X = x;
                cell.Y = y;
                var figure = new GameObject("figure_" + colours[x]).AddComponent<Match3FigureProp>();
                figure.ID = int.Parse(colours[x]);
                figure.transform.SetParent(cell.transform);
                figure.parentCell = cell;
                board[x, y] = cell;
            }
        }
        return board;
    }

    [Fact]
    public void FindsARowOfThreeAndNotABrokenOne()
    {
        var board = Board(
            "0 0 0 1",
            "2 1 2 2");

        // Row y = 1 reads 0 0 0, so the 0 at (1,1) is part of a three; in row y = 0, the 2 at
        // (2,0) has a 1 on its left and a 0 above, so it makes none.
        Assert.Equal(3, board.CheckComboAfterMove(board.GetFigure(1, 1), board[1, 1]));
        Assert.Equal(3, board.FindComboAfterMove(board.GetFigure(1, 1)).Count);
        Assert.Equal(0, board.CheckComboAfterMove(board.GetFigure(2, 0), board[2, 0]));
        Assert.Empty(board.FindComboAfterMove(board.GetFigure(3, 0)));
    }
}
