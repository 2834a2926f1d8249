/*
 * Keeps a width-by-height grid of board cells and answers the questions a match-three scene asks
 * of it: where a falling figure should go next, whether a line of three forms, which figures an
 * effect shape covers, and whether any move can still make a line. The same class also serves as a
 * scratch board during a reshuffle. ReSortingBoard builds a second instance whose slots hold the
 * cell a figure comes from, fills it in three phases plus a random fill that avoids ready lines,
 * and then moves each shuffled figure to its target. Cells with lower y lie below, and the indexer
 * returns null off the board, so the scans stop at edges on null. CanUpCellMoving reads
 * Match3SceneProp.currentScene instead of this instance, and HasPossibleCombo shows a hint through
 * that scene as a side effect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public class Match3SceneBoard
{
    /// <summary>
    /// Row-major storage: the cell at (x, y) sits at index x + y * width, so on a 5-wide board (2,
    /// 3) is index 17. In a reshuffle board a slot holds the source cell whose figure will move to
    /// that position, and null means the slot is not yet assigned.
    /// </summary>
    readonly List<Match3BoardCellProp> board;
    /// <summary>
    /// The only constructor assigns both sizes, so these initial values are always replaced by its
    /// arguments.
    /// </summary>
    public readonly int width = 5;
    public readonly int height = 8;

    /// <summary>
    /// Every slot starts as null so the indexer can later assign any position; a reshuffle board
    /// stays all null until CreateResortingBoard copies cells in.
    /// </summary>
    public Match3SceneBoard(int _width, int _height)
    {
        width = _width;
        height = _height;

        board = new List<Match3BoardCellProp>(width * height);
        for (var i = 0; i < width * height; i++)
        {
            board.Add(null);
        }
    }

    /// <summary>
    /// Reads outside the grid return null and writes outside it are dropped without error, which
    /// lets the neighbor and line scans probe past the edges without bounds checks of their own.
    /// </summary>
    public Match3BoardCellProp this[int x, int y]
    {
        get
        {
            if (x < 0 || x >= width)
                return null;
            if (y < 0 || y >= height)
                return null;
            return board[x + y * width];
        }
        set
        {
            if (x < 0 || x >= width)
                return;
            if (y < 0 || y >= height)
                return;
            board[x + y * width] = value;
        }
    }

    // обработка move
    public Match3BoardCellProp GetMaxDirection(Match3BoardCellProp pos, Vector2 dir)
    {
        // Walks from pos one step of dir at a time, truncating each new coordinate to int, and
        // stops at the first null, whether off the board or an empty slot; Deleted is not checked.
        // Example on a 5-wide board: from (2, 3) with dir (1, 0) it visits (3, 3) and (4, 3), gets
        // null at (5, 3) and returns (4, 3). A zero direction returns pos at once, because each
        // step would land on the same cell again and the loop would not end.
        if (dir.sqrMagnitude <= 0)
            return pos;

        var lastValid = pos;
        var curr = pos;
        while (curr != null)
        {
            lastValid = curr;
            curr = this[(int) (lastValid.X + dir.x), (int) (lastValid.Y + dir.y)];
        }

        return lastValid;
    }

    /// <summary>
    /// Null both for off-board positions and for cells without a figure.
    /// </summary>
    public Match3FigureProp GetFigure(int x, int y)
    {
        var cell = this[x, y];
        if (cell == null)
            return null;
        return cell.GetFigure();
    }

    /// <summary>
    /// Off-board positions report Match3FigureProp.DeletedID, so line checks treat the board edge
    /// like a cell of another color.
    /// </summary>
    private int GetColorID(int x, int y)
    {
        var cell = this[x, y];
        if (cell == null)
            return Match3FigureProp.DeletedID;
        return cell.GetColorID();
    }

    /// <summary>
    /// Checks whether the color at (x, y) already sits in a run of at least three, counting (x, y)
    /// itself. Lower and higher rows add up to one vertical total; then len is reset and the left
    /// and right cells make a separate horizontal total, so two vertical plus two horizontal
    /// matches do not count. Example: if (x, y - 1) and (x, y - 2) share the color, the first loop
    /// reaches len 3 and returns true. On a reshuffle board the id comes from the source cell in
    /// the slot, the color that will land there.
    /// </summary>
    private bool IsThreeLine(int x, int y)
    {
        var colorID = this.GetColorID(x, y);
        // A negative id means no color, and such a cell never forms a line.
        if (colorID < 0)
            return false;

        var len = 1;
        // top
        for (var dy = y - 1; dy >= 0; dy--)
        {
            if (this.GetColorID(x, dy) != colorID)
                break;
            len++;
            if (len >= 3)
                return true;
        }
        // bottom
        for (var dy = y + 1; dy < this.height; dy++)
        {
            if (this.GetColorID(x, dy) != colorID)
                break;
            len++;
            if (len >= 3)
                return true;
        }

        len = 1;
        // left
        for (var dx = x - 1; dx >= 0; dx--)
        {
            if (this.GetColorID(dx, y) != colorID)
                break;
            len++;
            if (len >= 3)
                return true;
        }
        // right
        for (var dx = x + 1; dx < this.width; dx++)
        {
            if (this.GetColorID(dx, y) != colorID)
                break;
            len++;
            if (len >= 3)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Scans the column from the highest row down and returns the first cell not marked Deleted, or
    /// null when every cell of the column is deleted.
    /// </summary>
    public Match3BoardCellProp GetTopCell(int column)
    {
        for (var y = this.height - 1; y >= 0; y--)
        {
            var cell = this[column, y];
            if (!cell.Deleted)
                return cell;
        }

        return null;
    }

    // обработка move
    public Match3BoardCellProp GetCellToFall(Match3FigureProp currentFigure)
    {
        // Returns where currentFigure should move next: the empty cell straight below it, a live
        // cell one row lower in a neighboring column, or null to stay put. A null figure has
        // nowhere to go.
        if (currentFigure == null)
            return null;

        // The scan walks down the column from the row below the figure and skips null and deleted
        // cells. Until the first figure is met, each empty cell overwrites emptyCellToFall, so it
        // ends as the lowest cell of the empty gap directly below, and emptyCellCount is the
        // length of that gap.
        Match3BoardCellProp emptyCellToFall = null;
        Match3FigureProp topFigureToCheckFall = null;
        var emptyCellCount = 0;
        // blockCellCount counts the empty cells below the first figure found, down to the first
        // fixed figure, where the scan stops.
        var blockCellCount = 0;
        for (var dy = currentFigure.parentCell.Y - 1; dy >= 0; dy--)
        {
            var cell = this[currentFigure.parentCell.X, dy];
            if (cell == null || cell.Deleted)
                continue;
            var f = cell.GetFigure();
            // ищем верхнюю фигуру
            if (topFigureToCheckFall == null)
            {
                // ищем верхнюю ячейку для падения
                if (f == null)
                {
                    emptyCellToFall = cell;
                    emptyCellCount++;
                }
                else
                    topFigureToCheckFall = f;
            }

            // считаем какое кол-во фигур блокируют падение и проверяем можно не падать как это есть
            if (topFigureToCheckFall != null)
            {
                // считаем кол-во не блокирующих ячеек между падающей и слэшем
                if (f == null)
                    blockCellCount++;
                else
                if (f.IsFixed)
                    break;
            }
        }

        // With no figure below, or with a gap directly below, the figure drops straight into
        // emptyCellToFall. Past the gap check emptyCellCount is zero, so emptyCellToFall is null
        // and every later return of it means stay in place. A side step is only tried when the
        // figure below is interacted, no empty cell lies between it and the next fixed figure, the
        // current figure does not already form a line where it is, and CanUpCellMoving reports
        // nothing above still coming down.
        if (topFigureToCheckFall == null)
            return emptyCellToFall;
        // проверяем есть ли части уровня что падают относительно указанной ячейки
        if (emptyCellCount > 0)
            return emptyCellToFall;
        // пропускаем падать если фигуры не готовы
        if (!topFigureToCheckFall.IsInteracted)
            return emptyCellToFall;
        // не защищаем падать через слэш
        if (blockCellCount > 0)
            return emptyCellToFall;
        // не защищаем падать при комбинации
        if (CheckComboAfterMove(currentFigure, currentFigure.parentCell) > 0)
            return emptyCellToFall;
        // не защищаем падать если фигуры выше двигаются
        if (CanUpCellMoving(currentFigure))
            return emptyCellToFall;

        // пробуем стать правее
        var rightCell = this[currentFigure.parentCell.X - 1, currentFigure.parentCell.Y - 1];
        // Both side targets are one row lower, first at X - 1 and then at X + 1; each must exist,
        // not be deleted, and pass CanChangeColumn.
        if (rightCell != null && !rightCell.Deleted && CanChangeColumn(currentFigure.parentCell.X - 1, currentFigure.parentCell.Y - 1))
            return rightCell;

        // пробуем стать левее
        var leftCell = this[currentFigure.parentCell.X + 1, currentFigure.parentCell.Y - 1];
        if (leftCell != null && !leftCell.Deleted && CanChangeColumn(currentFigure.parentCell.X + 1, currentFigure.parentCell.Y - 1))
            return leftCell;

        return emptyCellToFall;
    }

    // обработка move
    public bool IsBottomCell(Match3BoardCellProp cell)
    {
        // Row 0 is the lowest row; the cell must not be null.
        return cell.Y == 0;
    }

    /// <summary>
    /// Decides whether a figure may slide sideways into (x, y). The slot must hold no figure;
    /// callers have already checked that this[x, y] exists and is not deleted.
    /// </summary>
    private bool CanChangeColumn(int x, int y)
    {
        if (this[x, y].GetFigure() != null)
            return false;

        var standartFigureBottom = false;
        // Scans from y toward higher rows for the first figure and requires it to be fixed; with
        // no figure found at all the answer is false. Since (x, y) itself is empty, the first
        // figure met is above it.
        for (var dy = y; dy < this.height; dy++)
        {
            var f = this[x, dy].GetFigure();
            if (f != null)
            {
                standartFigureBottom = f.IsFixed;
                break;
            }
        }
        // проверяем есть ли под ячейкой какая-то твердая часть
        if (!standartFigureBottom)
            return false;

        // проверяем есть ли выше ячейки фигуры что двигаются
        for (var dy = y - 1; dy >= 0; dy--)
        {
            // Any figure in a lower row of column x that is moving while its transform is higher
            // than the target cell's transform blocks the slide.
            var figure = this[x, dy].GetFigure();
            if (figure != null && figure.isMoving && figure.transform.position.y > this[x, y].transform.position.y)
                return false;
        }

        return true;
    }

    // обработка move
    private bool CanUpCellMoving(Match3FigureProp currentFigure)
    {
        // Looks up the column, in the board of Match3SceneProp.currentScene, for the nearest
        // figure above currentFigure, counting the empty live cells passed on the way.
        Match3FigureProp topFigureToCheckFall = null;
        var emptyCellCount = 0;
        // ищем верхнюю фигуру
        for (var dy = currentFigure.parentCell.Y + 1; dy < this.height; dy++)
        {
            var cell = Match3SceneProp.currentScene.board[currentFigure.parentCell.X, dy];
            if (cell == null || cell.Deleted)
                continue;
            topFigureToCheckFall = cell.GetFigure();
            if (topFigureToCheckFall != null)
                break;
            emptyCellCount++;
        }

        // No figure above, or a fixed one, gives false, and any gap gives true. Without a gap, a
        // figure already moving gives false, and a resting one gives true only if it could itself
        // slide into (X - 1, Y - 1) or (X + 1, Y - 1) of its own cell, as judged by
        // CanChangeColumn.
        if (topFigureToCheckFall == null)
            return false;

        if (topFigureToCheckFall.IsFixed)
            return false;

        if (emptyCellCount > 0)
            return true;
        if (topFigureToCheckFall.isMoving)
            return false;

        // пробуем стать правее
        var rightCell = this[topFigureToCheckFall.parentCell.X - 1, topFigureToCheckFall.parentCell.Y - 1];
        if (rightCell != null && !rightCell.Deleted && CanChangeColumn(topFigureToCheckFall.parentCell.X - 1, topFigureToCheckFall.parentCell.Y - 1))
            return true;

        // пробуем стать левее
        var leftCell = this[topFigureToCheckFall.parentCell.X + 1, topFigureToCheckFall.parentCell.Y - 1];
        if (leftCell != null && !leftCell.Deleted && CanChangeColumn(topFigureToCheckFall.parentCell.X + 1, topFigureToCheckFall.parentCell.Y - 1))
            return true;

        return false;
    }

    // обработка move
    public int CheckComboAfterMove(Match3FigureProp movingFigure, Match3BoardCellProp destinationCell)
    {
        // Scores the line movingFigure would form at destinationCell by running CheckForCombo over
        // the runs above, below, left and right of it. The cell itself is not read, so it may
        // still hold another figure. An axis counts only with at least two matches, and the score
        // is 1 for the moved figure plus each counting axis: two above and one to the left give 1
        // + 2 = 3, two and two give 5, one and one give 0. Colorless and rainbow figures always
        // score 0.
        if (!movingFigure.HasColor)
            return 0;
        if (movingFigure.IsRainbow)
            return 0;

        var comboCount = 0;

        // вертикаль
        var verticalCount = 0;
        for (var dy = destinationCell.Y + 1; dy < this.height; dy++)
        {
            var f = this.GetFigure(destinationCell.X, dy);
            if (f == null || !f.CheckForCombo(movingFigure))
                break;
            verticalCount++;
        }
        for (var dy = destinationCell.Y - 1; dy >= 0; dy--)
        {
            var f = this.GetFigure(destinationCell.X, dy);
            if (f == null || !f.CheckForCombo(movingFigure))
                break;
            verticalCount++;
        }

        // горизонталь
        var horizontalCount = 0;
        for (var dx = destinationCell.X - 1; dx >= 0; dx--)
        {
            var f = this.GetFigure(dx, destinationCell.Y);
            if (f == null || !f.CheckForCombo(movingFigure))
                break;
            horizontalCount++;
        }
        for (var dx = destinationCell.X + 1; dx < this.width; dx++)
        {
            var f = this.GetFigure(dx, destinationCell.Y);
            if (f == null || !f.CheckForCombo(movingFigure))
                break;
            horizontalCount++;
        }

        if (horizontalCount < 2 && verticalCount < 2)
            return comboCount;

        // move есть 3 или 4 в доске
        comboCount++;
        if (verticalCount >= 2)
            comboCount += verticalCount;

        // move есть 3 или 4 в доске
        if (horizontalCount >= 2)
            comboCount += horizontalCount;

        return comboCount;
    }

    public bool HasColorCombo()
    {
        // True when some colored figure already stands in a line of three at its own cell. Any
        // non-zero score from CheckComboAfterMove is at least 1 + 2 = 3, so the threshold of 3
        // accepts every line.
        foreach (var f in GetEveryFigure())
        {
            if (f == null || f.parentCell == null)
                continue;
            if (!f.HasColor)
                continue;
            if (CheckComboAfterMove(f, f.parentCell) >= 3)
                return true;
        }

        return false;
    }

    // обработка move
    public List<Match3FigureProp> FindComboAfterMove(Match3FigureProp movingFigure)
    {
        // Same run scan as CheckComboAfterMove, but at movingFigure's current cell and returning
        // the figures rather than a count, with no color or rainbow check of its own. The list
        // holds movingFigure first, then the vertical run (higher rows, then lower), then the
        // horizontal run (left, then right). An axis with fewer than two matches is left out, and
        // no line at all gives an empty list.
        var comboList = new List<Match3FigureProp>(this.width + this.height);

        // вертикаль
        // сверху
        var verticalList = new List<Match3FigureProp>(this.height);
        var verticalCount = 0;
        for (var dy = movingFigure.parentCell.Y + 1; dy < this.height; dy++)
        {
            var f = this.GetFigure(movingFigure.parentCell.X, dy);
            if (f == null || !f.CheckForCombo(movingFigure))
                break;
            verticalList.Add(f);
            verticalCount++;
        }
        // снизу
        for (var dy = movingFigure.parentCell.Y - 1; dy >= 0; dy--)
        {
            var f = this.GetFigure(movingFigure.parentCell.X, dy);
            if (f == null || !f.CheckForCombo(movingFigure))
                break;
            verticalList.Add(f);
            verticalCount++;
        }

        // горизонталь
        var horizontalList = new List<Match3FigureProp>(this.width);
        var horizontalCount = 0;
        // слева
        for (var dx = movingFigure.parentCell.X - 1; dx >= 0; dx--)
        {
            var f = this.GetFigure(dx, movingFigure.parentCell.Y);
            if (f == null || !f.CheckForCombo(movingFigure))
                break;
            horizontalList.Add(f);
            horizontalCount++;
        }
        // справа
        for (var dx = movingFigure.parentCell.X + 1; dx < this.width; dx++)
        {
            var f = this.GetFigure(dx, movingFigure.parentCell.Y);
            if (f == null || !f.CheckForCombo(movingFigure))
                break;
            horizontalList.Add(f);
            horizontalCount++;
        }

        if (horizontalCount < 2 && verticalCount < 2)
            return comboList;

        // move есть 3 или 4 в доске
        comboList.Add(movingFigure);
        if (verticalCount >= 2)
            comboList.AddRange(verticalList);

        // move есть 3 или 4 в доске
        if (horizontalCount >= 2)
            comboList.AddRange(horizontalList);

        return comboList;
    }

    /// <summary>
    /// All eight Has checks share one rule: the neighbor in that direction exists on the board and
    /// is not marked Deleted. Whether that cell holds a figure is not looked at.
    /// </summary>
    public bool HasTop(Match3BoardCellProp cell)
    {
        var oneCell = this[cell.X, cell.Y + 1]; 
        return oneCell != null && !oneCell.Deleted;
    }

    public bool HasBottom(Match3BoardCellProp cell)
    {
        var oneCell = this[cell.X, cell.Y - 1];
        return oneCell != null && !oneCell.Deleted;

    }

    public bool HasRight(Match3BoardCellProp cell)
    {
        var oneCell = this[cell.X + 1, cell.Y];
        return oneCell != null && !oneCell.Deleted;
    }

    public bool HasLeft(Match3BoardCellProp cell)
    {
        var oneCell = this[cell.X - 1, cell.Y];
        return oneCell != null && !oneCell.Deleted;
    }

    public bool HasTopRight(Match3BoardCellProp cell)
    {
        var oneCell = this[cell.X + 1, cell.Y + 1];
        return oneCell != null && !oneCell.Deleted;
    }

    public bool HasBottomRight(Match3BoardCellProp cell)
    {
        var oneCell = this[cell.X + 1, cell.Y - 1];
        return oneCell != null && !oneCell.Deleted;
    }

    public bool HasTopLeft(Match3BoardCellProp cell)
    {
        var oneCell = this[cell.X - 1, cell.Y + 1];
        return oneCell != null && !oneCell.Deleted;
    }

    public bool HasBottomLeft(Match3BoardCellProp cell)
    {
        var oneCell = this[cell.X - 1, cell.Y - 1];
        return oneCell != null && !oneCell.Deleted;
    }

    public IEnumerable<Match3BoardCellProp> GetEveryCell()
    {
        // Lazily yields live cells column by column from x = 0, each column from its top row down,
        // skipping null and deleted cells. The reshuffle placement methods take the first fit in
        // this order, so changing the order changes where setups get planted.
        for (var x = 0; x < this.width; x++)
        for (var y = this.height - 1; y >= 0; y--)
        {
            var cell = this[x, y];
            if (cell == null || cell.Deleted)
                continue;

            yield return cell;
        }
    }

    public IEnumerable<Match3FigureProp> GetEveryFigure()
    {
        // Figures of the live cells, in GetEveryCell order.
        foreach (var cell in GetEveryCell())
        {
            var f = cell.GetFigure();
            if (f != null)
                yield return f;
        }
    }

    public IEnumerable<Match3FigureProp> GetEveryFigureByColor(int firstColorID, int secondColorID)
    {
        // The first color's figures come first, then the second's. A negative second id, or one
        // equal to the first, is skipped, so no figure is yielded twice.
        foreach (var f in GetEveryFigureByColor(firstColorID))
            yield return f;

        if (secondColorID >= 0 && secondColorID != firstColorID)
            foreach (var f in GetEveryFigureByColor(secondColorID))
                yield return f;
    }

    public IEnumerable<Match3FigureProp> GetEveryFigureByColor(int colorID)
    {
        foreach (var f in GetEveryFigure())
        {
            // Matches on f.ID, the same id that CheckPossibleCombo compares as the color.
            if (f.ID != colorID)
                continue;
            yield return f;
        }
    }

    public IEnumerable<Match3FigureProp> GetNeighbors(Match3BoardCellProp centerCell)
    {
        // Yields the figures to the right, to the left, in the row above and in the row below, in
        // that order. Positions off the board or without a figure are skipped, so zero to four
        // figures come back.
        if (centerCell == null)
            yield break;
        var f = this.GetFigure(centerCell.X + 1, centerCell.Y);
        if (f != null)
            yield return f;
        f = this.GetFigure(centerCell.X - 1, centerCell.Y);
        if (f != null)
            yield return f;
        f = this.GetFigure(centerCell.X, centerCell.Y + 1);
        if (f != null)
            yield return f;
        f = this.GetFigure(centerCell.X, centerCell.Y - 1);
        if (f != null)
            yield return f;
    }

    public IEnumerable<Match3FigureProp> GetByDirection(Match3BoardCellProp centerCell, Vector2 dir)
    {
        // Starts at i = 0, so the center's own figure comes first, and takes max(width, height)
        // steps along dir without stopping at gaps. On a 5 by 8 board i runs from 0 to 7; with dir
        // (1, 0) from x = 1 only steps 0 to 3 land on the board. Coordinates are truncated to int
        // after multiplying.
        for (var i = 0; i < Mathf.Max(width, height); i++)
        {
            var f = this.GetFigure((int) (centerCell.X + i * dir.x), (int) (centerCell.Y + i * dir.y));
            if (f != null)
                yield return f;
        }
    }

    public IEnumerable<Match3FigureProp> GetCross(Match3BoardCellProp centerCell)
    {
        if (centerCell == null)
            yield break;
        var f = this.GetFigure(centerCell.X, centerCell.Y);
        if (f != null)
            yield return f;
        // Yields the four orthogonal cells at distance 1, then 2, and so on, so nearer figures
        // come first. Running i up to max(width, height) - 1 reaches both ends of the row and the
        // column from any start cell.
        for (int i = 1; i < Mathf.Max(width, height); i++)
        {
            f = this.GetFigure(centerCell.X + i, centerCell.Y);
            if (f != null)
                yield return f;
            f = this.GetFigure(centerCell.X - i, centerCell.Y);
            if (f != null)
                yield return f;
            f = this.GetFigure(centerCell.X, centerCell.Y + i);
            if (f != null)
                yield return f;
            f = this.GetFigure(centerCell.X, centerCell.Y - i);
            if (f != null)
                yield return f;
        }
    }

    public IEnumerable<Match3FigureProp> GetCross3(Match3BoardCellProp centerCell)
    {
        if (centerCell == null)
            yield break;
        var f = this.GetFigure(centerCell.X, centerCell.Y);
        if (f != null)
            yield return f;
        // Covers three full rows (Y - 1 to Y + 1) and three full columns (X - 1 to X + 1). The
        // corners (X +- 1, Y +- 1) lie in both bands and the horizontal part yields them at i = 1,
        // so the vertical part skips j != 0 at i = 1 and each figure comes out once.
        for (var i = 1; i < Mathf.Max(width, height); i++)
        {
            for (var j = -1; j <= 1; j++)
            {
                f = this.GetFigure(centerCell.X + i, centerCell.Y + j);
                if (f != null)
                    yield return f;
                f = this.GetFigure(centerCell.X - i, centerCell.Y + j);
                if (f != null)
                    yield return f;
                if (i == 1 && j != 0)
                    continue;
                f = this.GetFigure(centerCell.X + j, centerCell.Y + i);
                if (f != null)
                    yield return f;
                f = this.GetFigure(centerCell.X + j, centerCell.Y - i);
                if (f != null)
                    yield return f;
            }
        }
    }

    public IEnumerable<Match3FigureProp> GetCrossDiagonal(Match3BoardCellProp centerCell)
    {
        if (centerCell == null)
            yield break;
        var f = this.GetFigure(centerCell.X, centerCell.Y);
        if (f != null)
            yield return f;
        // The cross of GetCross plus both diagonals, interleaved by distance. The eight directions
        // never share a cell, so nothing repeats.
        for (int i = 1; i < Mathf.Max(width, height); i++)
        {
            f = this.GetFigure(centerCell.X + i, centerCell.Y);
            if (f != null)
                yield return f;
            f = this.GetFigure(centerCell.X - i, centerCell.Y);
            if (f != null)
                yield return f;
            f = this.GetFigure(centerCell.X, centerCell.Y + i);
            if (f != null)
                yield return f;
            f = this.GetFigure(centerCell.X, centerCell.Y - i);
            if (f != null)
                yield return f;

            f = this.GetFigure(centerCell.X + i, centerCell.Y + i);
            if (f != null)
                yield return f;
            f = this.GetFigure(centerCell.X - i, centerCell.Y - i);
            if (f != null)
                yield return f;
            f = this.GetFigure(centerCell.X - i, centerCell.Y + i);
            if (f != null)
                yield return f;
            f = this.GetFigure(centerCell.X + i, centerCell.Y - i);
            if (f != null)
                yield return f;
        }
    }

    public IEnumerable<Match3FigureProp> GetCross3Row(Match3BoardCellProp centerCell)
    {
        if (centerCell == null)
            yield break;
        var f = this.GetFigure(centerCell.X, centerCell.Y);
        if (f != null)
            yield return f;
        // The rows Y - 1, Y and Y + 1 on both sides of the center, plus the full center column.
        // The row part never has dx = 0 and the column part always does, so nothing repeats.
        for (var i = 1; i < Mathf.Max(width, height); i++)
        {
            f = this.GetFigure(centerCell.X + i, centerCell.Y - 1);
            if (f != null)
                yield return f;
            f = this.GetFigure(centerCell.X - i, centerCell.Y - 1);
            if (f != null)
                yield return f;

            f = this.GetFigure(centerCell.X + i, centerCell.Y);
            if (f != null)
                yield return f;
            f = this.GetFigure(centerCell.X - i, centerCell.Y);
            if (f != null)
                yield return f;

            f = this.GetFigure(centerCell.X + i, centerCell.Y + 1);
            if (f != null)
                yield return f;
            f = this.GetFigure(centerCell.X - i, centerCell.Y + 1);
            if (f != null)
                yield return f;

            f = this.GetFigure(centerCell.X, centerCell.Y + i);
            if (f != null)
                yield return f;
            f = this.GetFigure(centerCell.X, centerCell.Y - i);
            if (f != null)
                yield return f;
        }
    }

    public IEnumerable<Match3FigureProp> GetCross3Col(Match3BoardCellProp centerCell)
    {
        if (centerCell == null)
            yield break;
        var f = this.GetFigure(centerCell.X, centerCell.Y);
        if (f != null)
            yield return f;
        // The columns X - 1, X and X + 1 above and below the center, plus the full center row. The
        // column part always has dy != 0 and the row part has dy = 0, so nothing repeats.
        for (var i = 1; i < Mathf.Max(width, height); i++)
        {
            f = this.GetFigure(centerCell.X + i, centerCell.Y);
            if (f != null)
                yield return f;
            f = this.GetFigure(centerCell.X - i, centerCell.Y);
            if (f != null)
                yield return f;

            f = this.GetFigure(centerCell.X - 1, centerCell.Y + i);
            if (f != null)
                yield return f;
            f = this.GetFigure(centerCell.X - 1, centerCell.Y - i);
            if (f != null)
                yield return f;

            f = this.GetFigure(centerCell.X, centerCell.Y + i);
            if (f != null)
                yield return f;
            f = this.GetFigure(centerCell.X, centerCell.Y - i);
            if (f != null)
                yield return f;

            f = this.GetFigure(centerCell.X + 1, centerCell.Y + i);
            if (f != null)
                yield return f;
            f = this.GetFigure(centerCell.X + 1, centerCell.Y - i);
            if (f != null)
                yield return f;
        }
    }

    public IEnumerable<Match3FigureProp> GetSingleRow(Match3BoardCellProp centerCell)
    {
        if (centerCell == null)
            yield break;
        var f = this.GetFigure(centerCell.X, centerCell.Y);
        if (f != null)
            yield return f;
        // Pairs outward along the row; i below width reaches both edges from any x.
        for (var i = 1; i < width; i++)
        {
            f = this.GetFigure(centerCell.X + i, centerCell.Y);
            if (f != null)
                yield return f;
            f = this.GetFigure(centerCell.X - i, centerCell.Y);
            if (f != null)
                yield return f;
        }
    }

    public IEnumerable<Match3FigureProp> GetTripleRow(Match3BoardCellProp centerCell)
    {
        if (centerCell == null)
            yield break;
        var f = this.GetFigure(centerCell.X, centerCell.Y);
        if (f != null)
            yield return f;
        // The center was already yielded, so the cell at dx = 0 is yielded only for the rows above
        // and below. Each of the three rows is then walked outward to both edges.
        for (var dy = -1; dy <= 1; dy++)
        {
            f = this.GetFigure(centerCell.X, centerCell.Y + dy);
            if (f != null && dy != 0)
                yield return f;
            for (var i = 1; i < width; i++)
            {
                f = this.GetFigure(centerCell.X + i, centerCell.Y + dy);
                if (f != null)
                    yield return f;

                f = this.GetFigure(centerCell.X - i, centerCell.Y + dy);
                if (f != null)
                    yield return f;
            }
        }
    }

    public IEnumerable<Match3FigureProp> GetAround(Match3BoardCellProp centerCell)
    {
        // Yields figures whose Manhattan distance from the center is 1 to 4, but only among
        // offsets from -3 to 3, so (4, 0) is out while (3, 1) is in. Of the 49 offsets, the
        // center, the eight at distance 5 and the four at distance 6 are dropped, which leaves 36
        // positions. centerCell must not be null here.
        for (var dx = -3; dx <= 3; dx++)
        {
            for (var dy = -3; dy <= 3; dy++)
            {
                var distance = Mathf.Abs(dx) + Mathf.Abs(dy);
                if (distance < 1 || distance > 4)
                    continue;
                
                var f = this.GetFigure(centerCell.X + dx, centerCell.Y + dy);
                if (f != null)
                    yield return f;
            }
        }
    }

    public IEnumerable<Match3BoardCellProp> GetSquare(Match3BoardCellProp centerCell)
    {
        // квадрат 3x3
        for (var dx = -1; dx <= 1; dx++)
        {
            for (var dy = -1; dy <= 1; dy++)
            {
                var cell = this[centerCell.X + dx, centerCell.Y + dy];
                if (cell != null)
                    yield return cell;
            }
        }
    }

    public IEnumerable<Match3FigureProp> GetSingleCol(Match3BoardCellProp centerCell)
    {
        if (centerCell == null)
            yield break;
        var f = this.GetFigure(centerCell.X, centerCell.Y);
        if (f != null)
            yield return f;
        // The center's figure comes first, then pairs outward along the column; i below height
        // reaches both edges from any y.
        for (var i = 1; i < height; i++)
        {
            f = this.GetFigure(centerCell.X, centerCell.Y + i);
            if (f != null)
                yield return f;
            f = this.GetFigure(centerCell.X, centerCell.Y - i);
            if (f != null)
                yield return f;
        }
    }

    public IEnumerable<Match3FigureProp> GetTripleCol(Match3BoardCellProp centerCell)
    {
        if (centerCell == null)
            yield break;
        var f = this.GetFigure(centerCell.X, centerCell.Y);
        if (f != null)
            yield return f;
        // The center was already yielded, so the cell at dy = 0 is yielded only for the
        // neighboring columns. Each of the three columns is then walked outward to both edges.
        for (var dx = -1; dx <= 1; dx++)
        {
            f = this.GetFigure(centerCell.X + dx, centerCell.Y);
            if (f != null && dx != 0)
                yield return f;
            for (var i = 1; i < height; i++)
            {
                f = this.GetFigure(centerCell.X + dx, centerCell.Y + i);
                if (f != null)
                    yield return f;

                f = this.GetFigure(centerCell.X + dx, centerCell.Y - i);
                if (f != null)
                    yield return f;
            }
        }
    }

    public IEnumerable<Match3FigureProp> GetByOffsetList(Match3BoardCellProp figureCell, Vector2[] offsetList)
    {
        // Offsets are truncated to int and added to figureCell. Positions off the board or without
        // a figure are skipped, and a repeated offset yields the same figure again.
        foreach (var offset in offsetList)
        {
            var x = figureCell.X + (int)offset.x;
            var y = figureCell.Y + (int)offset.y;
            var fig = this.GetFigure(x, y);
            if (fig == null)
                continue;
            yield return fig;
        }
    }

    /// <summary>
    /// Counts the figures of the given id whose needCheckCombo flag is set.
    /// </summary>
    public int GetCheckCount(int colorID)
    {
        var count = 0;
        foreach (var f in GetEveryFigure())
        {
            if (!f.needCheckCombo)
                continue;
            if (f.ID != colorID)
                continue;
            count++;
        }
        return count;
    }

    public List<Match3FigureProp> GetComboNeighborList(List<Match3FigureProp> comboList)
    {
        // Gathers each figure orthogonally next to a combo figure once, leaving out the combo's
        // own members. A neighbor with a blockFigure is judged by that blockFigure, otherwise by
        // itself, and is added only when LiveCount is above zero and it is interacted.
        var neighborList = new List<Match3FigureProp>(comboList.Count * 2 + 2);
        foreach (var figure in comboList)
            foreach (var neighbor in GetNeighbors(figure.parentCell))
            {
                if (comboList.Contains(neighbor))
                    continue;
                if (neighborList.Contains(neighbor))
                    continue;

                if (neighbor.blockFigure != null)
                {
                    if (neighbor.blockFigure.LiveCount > 0 && neighbor.blockFigure.IsInteracted)
                        neighborList.Add(neighbor);
                }
                else
                {
                    if (neighbor.LiveCount > 0 && neighbor.IsInteracted)
                        neighborList.Add(neighbor);
                }
            }

        return neighborList;
    }

    public Match3FigureProp GetRandomFigure()
    {
        // получаем случайную фигуру
        var index = Random.Range(1, width * height + 1);

        // Counts down through the standard figures and skips the others. If a pass ends first, the
        // outer loop starts again from the first figure and takes one extra decrement per pass.
        // Example with standard figures A and B and index 5: pass one leaves index 2, pass two
        // first drops it to 1, A takes it to 0, and B is returned. With no standard figure each
        // pass decrements only once, so the loop ends and returns null.
        while (index > 0)
        {
            index--;
            foreach (var f in this.GetEveryFigure())
            {
                if (!f.IsStandart)
                    continue;
                if (index > 0)
                {
                    index--;
                    continue;
                }
                return f;
            }
        }

        return null;
    }

    /// <summary>
    /// при пустом буфере автоматического хода пересортировывает доску по новым правилам
    /// если не отсчал камня в доске то пересортировка не происходит
    /// </summary>
    public int ReSortingBoard(ColorCollection colorCollection)
    {
        // addCount totals the setups planted by all three phases; if it stays zero, nothing is
        // moved and 0 is returned.
        var addCount = 0;
        // использование текущего времени как рандом
        Random.InitState((int)DateTime.Now.Ticks);
        
        // Positions that keep their figure point at their own cell in resortingBoard; the
        // positions of shuffled figures start as null slots to be filled below.
        var resortingBoard = CreateResortingBoard();

        // Both lists hold indexes into colorCollection.colorList. Colors in comboColorIndexList
        // are candidates for a planted line of three, and swapColorIndexList supplies the figure
        // put in the swap cell. AppendPossibleCombo removes the figures it uses from these same
        // lists, so the counts read below shrink as the loop runs.
        var comboColorIndexList = colorCollection.GetComboColorList();
        var swapColorIndexList = colorCollection.GetSwapColorList(comboColorIndexList);

        // создаём 3 в ряд
        while (comboColorIndexList.Count > 0)
        {
            // Each pass either drops a color from comboColorIndexList or uses up three of its
            // figures, and combo colors are never added back, so the loop ends.
            var comboColorIndex = comboColorIndexList[Random.Range(0, comboColorIndexList.Count)];

            // подбираем фигуру для перемещения
            int swapColorIndex;
            // With no swap color left, the next combo color in the list serves as the swap color.
            // When only one combo color remains there is nothing to pair it with, so the phase
            // stops.
            if (swapColorIndexList.Count > 0)
            {
                swapColorIndex = swapColorIndexList[Random.Range(0, swapColorIndexList.Count)];
            }
            else
            {
                // выходим если остались только 3 в ряд
                if (comboColorIndexList.Count == 1)
                    break;
                // выбираем следующий если не можем выбрать 3 в ряд
                var nextComboColorIndex = comboColorIndexList.IndexOf(comboColorIndex) + 1;
                // Example: in [4, 7, 9], picking 9 gives index 3, which wraps to 0, so color 4 is
                // used.
                if (nextComboColorIndex >= comboColorIndexList.Count)
                    nextComboColorIndex = 0;
                swapColorIndex = comboColorIndexList[nextComboColorIndex];
            }
            
            var isAppend = AppendPossibleCombo(resortingBoard, colorCollection.colorList[comboColorIndex], colorCollection.colorList[swapColorIndex]);

            // A color that cannot be planted anywhere leaves the combo list, but it can still
            // serve as a swap color if it has figures left.
            if (!isAppend)
            {
                comboColorIndexList.Remove(comboColorIndex);
                if (colorCollection.colorList[comboColorIndex].Count > 0)
                    swapColorIndexList.Add(comboColorIndex);
            }
            else
            {
                // After a success, a color with fewer than three figures left can no longer form a
                // line and moves to the swap list if any remain. A used-up swap color leaves the
                // swap list. When no swap color remains, the swap color also stops being a combo
                // candidate once it has fewer than three figures.
                addCount++;

                // резурс текущего цвета истощён
                if (colorCollection.colorList[comboColorIndex].Count < 3)
                {
                    comboColorIndexList.Remove(comboColorIndex);
                    if (colorCollection.colorList[comboColorIndex].Count > 0)
                        swapColorIndexList.Add(comboColorIndex);
                }

                // резурс цвета замены полностью исчерпан
                if (colorCollection.colorList[swapColorIndex].Count == 0)
                    swapColorIndexList.Remove(swapColorIndex);
                
                // все резурсы на замену исчерпаны и нет резурса для 3 в ряд, удаляем текущий 3 в ряд
                if (swapColorIndexList.Count == 0 && colorCollection.colorList[swapColorIndex].Count < 3)
                {
                    comboColorIndexList.Remove(swapColorIndex);
                    if (colorCollection.colorList[swapColorIndex].Count > 0)
                        swapColorIndexList.Add(swapColorIndex);
                }
            }
        }

        // автоматически добваляем комбинации 4 и 5 в ряд
        var isNext = true;
        while (isNext)
        {
            // Phase two repeatedly plants one super figure next to an already planned figure it
            // combines with, until a full pass over the collection plants nothing.
            Match3FigureProp superFigure = null;
            // пробуем добавить комбинации 4 и 5 в ряд
            foreach (var f in colorCollection.GetEvery())
            {
                if (!AppendSuperCombo(resortingBoard, f))
                    continue;

                superFigure = f;
                addCount++;
                break;
            }

            // The figure is removed only after the foreach has been left, so the collection does
            // not change while GetEvery is being enumerated.
            if (superFigure != null)
                colorCollection.Remove(superFigure);

            isNext = superFigure != null;
        }

        // добавляем комбинации 4 и 5 если осталась только фигура супер комбинации
        isNext = true;
        // Phase three walks the super figures one after another through GetNextSuper, starting
        // from null, and tries to plant each one together with a partner from the collection on
        // two free adjacent slots.
        Match3FigureProp firstFigure = null;
        while (isNext)
        {
            firstFigure = colorCollection.GetNextSuper(firstFigure);
            if (firstFigure == null)
                isNext = false;
            else
            {
                if (AppendSuperCombo2(resortingBoard, firstFigure, colorCollection))
                    addCount++;
            }
        }

        // Without any planted setup the shuffle is abandoned before any figure moves.
        if (addCount <= 0)
        {
            Debug.LogError("При пересортировке не добавлено ни одной новой комбинации!");
            return 0;
        }

        // The slots that are still null receive the remaining collection figures, and then the
        // figures move to their targets; the result is the number of figures moved.
        resortingBoard.FillBoardNewItems(colorCollection);

        return ResortingFigures(resortingBoard);
    }

    /// <summary>
    /// формирует доску для пересортировки копируя ячейки без фигур
    /// </summary>
    /// <returns></returns>
    private Match3SceneBoard CreateResortingBoard()
    {
        var resortingBoard = new Match3SceneBoard(width, height);

        var fixCount = 0;
        // формируем доску для пересортировки копируя ячейки без  фигур
        for (var x = 0; x < width; x++)
        for (var y = height - 1; y >= 0; y--)
        {
            var cell = this[x, y];
            var figure = cell.GetFigure();
            // A figure is shuffled when it is interacted, not fixed, and colored or rainbow; its
            // slot stays null. Every other position, with or without a figure, maps to its own
            // cell, and ResortingFigures moves nothing from such a slot.
            if (figure != null && figure.IsInteracted && !figure.IsFixed)
                if (figure.HasColor || figure.IsRainbow)
                {
                    resortingBoard[cell.X, cell.Y] = null;
                    fixCount++;
                    continue;
                }

            resortingBoard[cell.X, cell.Y] = cell;
        }

        return resortingBoard;
    }

    /// <summary>
    /// заполняем доску случайными фигурами 
    /// избегая автоматических комбинаций
    /// </summary>
    /// <param name="colorCollection"></param>
    private void FillBoardNewItems(ColorCollection colorCollection)
    {
        // Fills every null slot, column by column from the bottom row up, with the first figure of
        // a randomly chosen color that still has figures. If colorIndexList runs empty, the break
        // leaves only the current column's loop, and each later column meets the same check at its
        // first null slot.
        var colorIndexList = colorCollection.GetColorList();
        for (var x = 0; x < this.width; x++)
        for (var y = 0; y < this.height; y++)
        {
            if (this[x, y] != null)
                continue;

            if (colorIndexList.Count == 0)
                break;

            var colorIndex = colorIndexList[Random.Range(0, colorIndexList.Count)];
            var currFigure = colorCollection.colorList[colorIndex][0];
            this[x, y] = currFigure.parentCell;
            // If the tentative figure completes a line of three, the other colors are tried in
            // random order on a copy of the list, and each failed color is removed, until one
            // makes no line or the copy is empty. In the second case the last color tried stays
            // even though it makes a line. With only one color available the first choice is kept.
            if (this.IsThreeLine(x, y) && colorIndexList.Count > 1)
            {
                // пробует ставить другие цвета на место пересортируемой фигуры
                var checkColorIndexList = new List<int>(colorIndexList);
                var isThree = true;
                while (isThree)
                {
                    // цвет не подходит, ставим другой или выходим
                    checkColorIndexList.Remove(colorIndex);
                    if (checkColorIndexList.Count == 0)
                        break;

                    // выбираем новый цвет
                    var checkColorListIndex = Random.Range(0, checkColorIndexList.Count);
                    colorIndex = checkColorIndexList[checkColorListIndex];
                    currFigure = colorCollection.colorList[colorIndex][0];

                    this[x, y] = currFigure.parentCell;
                    isThree = this.IsThreeLine(x, y);
                }
            }

            // Only the figure finally kept leaves the collection, and a color with no figures left
            // drops out of later picks.
            colorCollection.colorList[colorIndex].Remove(currFigure);
            if (colorCollection.colorList[colorIndex].Count == 0)
                colorIndexList.Remove(colorIndex);
        }
    }

    /// <summary>
    /// Находим фигуры на доске которые мы будем пересортировывать, все остальные остаются на месте.
    /// Перемещаем фигуры в указанные новые позиции.
    /// </summary>
    /// <returns>количество реально перемещённых фигур</returns>
    private int ResortingFigures(Match3SceneBoard resortingBoard)
    {
        // запоминаем фигуры на доске которые мы будем пересортировывать
        var figureList = new List<Match3FigureProp>(this.width * this.height);
        // запоминаем правила перемещения ID => Point
        var newCellList = new List<Match3BoardCellProp>(this.width * this.height);
        // cellCount counts the live positions that have an assigned slot; it is used only in the
        // log line.
        var cellCount = 0;
        // формируем доску для сравнения
        foreach (var cell in GetEveryCell())
        {
            // The slot holds the source cell; the figure now in that cell is the one to move to
            // cell.
            var resortingCell = resortingBoard[cell.X, cell.Y];
            if (resortingCell == null)
                continue;

            cellCount++;
            var figure = resortingCell.GetFigure();
            if (figure == null)
            {
                Debug.LogError(string.Format("ResortingFigures: {0} is empty!", resortingCell));
                continue;
            }

            // Figures that stay in place sit in slots that point at their own cell, and the same
            // test CreateResortingBoard used to choose shuffled figures skips them here.
            if (!figure.IsInteracted || figure.IsFixed)
                continue;
            if (!figure.HasColor && !figure.IsRainbow)
                continue;

            // цвета во время пересортировки не меняются, нумерация сохраняется
            figureList.Add(figure);
            newCellList.Add(cell);
        }

        Debug.Log(string.Format("Resorting : {0}/{1}", figureList.Count, cellCount));
        // перемещаем фигуры в указанные новые позиции
        for (var index = 0; index < figureList.Count; index++)
        {
            // All pairs are collected before any move, so every lookup above read the positions as
            // they were before the shuffle began.
            var figure = figureList[index];
            figure.MoveFigureTo(newCellList[index]);
        }

        return figureList.Count;
    }

    public bool HasPossibleCombo()
    {
        // Stops at the first figure that has a possible super swap or line move. Both checks call
        // HintPossibleCombo on the current scene, so this query also shows a hint.
        foreach (var f in GetEveryFigure())
        {
            if (CheckPossibleSuper(f))
                return true;
            if (CheckPossibleCombo(f))
                return true;
        }

        return false;
    }

    private bool CheckPossibleSuper(Match3FigureProp firstFigure)
    {
        // Tries each orthogonal neighbor with CheckAllSuperCombo, only in the order (firstFigure,
        // neighbor); a match is hinted and reported at once.
        if (firstFigure == null)
            return false;
        foreach (var secondFigure in GetNeighbors(firstFigure.parentCell))
            if (Match3FigureProp.CheckAllSuperCombo(firstFigure, secondFigure))
            {
                Match3SceneProp.currentScene.HintPossibleCombo(new [] { firstFigure, secondFigure });
                return true;
            }

        return false;
    }

    private bool CheckPossibleCombo(Match3FigureProp centerItem)
    {
        // Looks for a line of three that one swap would complete around a colored, non-rainbow
        // figure. GetSecondInCombo proposes a same-id partner at a diagonal or two steps away,
        // GetThirdInCombo the matching third cell, and GetSwapForCombo the cell whose figure would
        // trade places. The move counts only if that cell holds a figure that is not fixed.
        if (centerItem == null)
            return false;
        if (!centerItem.HasColor || centerItem.IsRainbow)
            return false;

        foreach (var secondCell in GetSecondInCombo(centerItem.parentCell))
        {
            if (secondCell == null)
                continue;
            var secondFigure = secondCell.GetFigure();
            if (secondFigure == null)
                continue;
            if (secondFigure.ID != centerItem.ID || secondFigure.IsRainbow)
                continue;

            foreach (var thirdCell in GetThirdInCombo(centerItem.parentCell, secondCell))
            {
                if (thirdCell == null)
                    continue;
                var thirdFigure = thirdCell.GetFigure();
                if (thirdFigure == null)
                    continue;
                if (thirdFigure.ID != centerItem.ID || thirdFigure.IsRainbow)
                    continue;
                var moveCell = GetSwapForCombo(centerItem.parentCell, secondCell, thirdCell);
                if (moveCell == null)
                    continue;
                var moveFigure = moveCell.GetFigure();
                if (moveFigure == null)
                    continue;
                // можем найти и поменять местами
                if (moveFigure.IsFixed)
                    continue;
                Match3SceneProp.currentScene.HintPossibleCombo(new [] { centerItem, secondFigure, thirdFigure });
                return true;
            }
        }

        return false;
    }

    private bool AppendPossibleCombo(Match3SceneBoard resortingBoard, List<Match3FigureProp> comboColor, List<Match3FigureProp> swapColor)
    {
        // Plants the first three figures of comboColor on the reshuffle board in a shape one swap
        // away from a line, with the same pattern search as CheckPossibleCombo. All three target
        // slots must still be null. The swap cell comes from the live board, so GetSwapForCombo's
        // figure and fixed checks read the figures there now. Returns false when comboColor has
        // fewer than three figures or swapColor has none.
        if (comboColor.Count < 3)
            return false;
        var f1 = comboColor[0];
        var f2 = comboColor[1];
        var f3 = comboColor[2];
        if (swapColor.Count < 1)
            return false;
        var f4 = swapColor[0];

        foreach (var cell in GetEveryCell())
        {
            if (resortingBoard[cell.X, cell.Y] != null)
                continue;
            foreach (var secondCell in GetSecondInCombo(cell))
            {
                if (resortingBoard[secondCell.X, secondCell.Y] != null)
                    continue;
                foreach (var thirdCell in GetThirdInCombo(cell, secondCell))
                {
                    if (resortingBoard[thirdCell.X, thirdCell.Y] != null)
                        continue;
                    var moveCell = this.GetSwapForCombo(cell, secondCell, thirdCell);
                    if (moveCell == null)
                        continue;

                    // можем найти и поменять местами
                    Match3FigureProp moveFigure = null;
                    // If the swap slot is already assigned, its planned figure must exist and not
                    // be fixed, and it is kept. If the slot is free, the first swap-color figure
                    // is placed there after the line check.
                    var moveResortingCell = resortingBoard[moveCell.X, moveCell.Y];
                    if (moveResortingCell != null)
                    {
                        moveFigure = moveResortingCell.GetFigure();
                        if (moveFigure == null || moveFigure.IsFixed)
                            continue;
                    }
                    // кладём первые 3 из списка как вариант на правильное место
                    resortingBoard[cell.X, cell.Y] = f1.parentCell;
                    resortingBoard[secondCell.X, secondCell.Y] = f2.parentCell;
                    resortingBoard[thirdCell.X, thirdCell.Y] = f3.parentCell;
                    // проверяем что не оказалась 3 в ряд
                    if (resortingBoard.IsThreeLine(cell.X, cell.Y) || resortingBoard.IsThreeLine(secondCell.X, secondCell.Y) || resortingBoard.IsThreeLine(thirdCell.X, thirdCell.Y))
                    {
                        // The planted three must not already form a line with figures placed
                        // earlier, or the shuffled board would start with a ready match; all three
                        // slots are reset and the search goes on.
                        resortingBoard[cell.X, cell.Y] = null;
                        resortingBoard[secondCell.X, secondCell.Y] = null;
                        resortingBoard[thirdCell.X, thirdCell.Y] = null;
                        Debug.Log("AppendPossibleCombo: откат комбинации из-за 3-в-ряд");
                        continue;
                    }
                    if (moveFigure == null)
                    {
                        resortingBoard[moveCell.X, moveCell.Y] = f4.parentCell;
                        swapColor.Remove(f4);
                    }
                    // The used figures leave comboColor, which is the collection's own list, so
                    // the caller sees the lower count.
                    comboColor.Remove(f1);
                    comboColor.Remove(f2);
                    comboColor.Remove(f3);

                    return true;
                }
            }
        }

        return false;
    }

    private bool AppendSuperCombo(Match3SceneBoard resortingBoard, Match3FigureProp secondFigure)
    {
        // Places secondFigure in a free slot orthogonally next to a position whose planned figure
        // forms a super combo with it, in either order. Neighbor positions come from figures on
        // the live board, so only positions that hold a figure now are tried. A placement that
        // would complete a line of three is undone and the search goes on; the first good one is
        // kept.
        foreach (var cell in GetEveryCell())
        {
            var firstFigure = resortingBoard.GetFigure(cell.X, cell.Y);
            if (firstFigure == null)
                continue;
            foreach (var neighbor in GetNeighbors(cell))
            {
                if (resortingBoard[neighbor.parentCell.X, neighbor.parentCell.Y] != null)
                    continue;
                if (!Match3FigureProp.CheckAllSuperCombo(firstFigure, secondFigure) && !Match3FigureProp.CheckAllSuperCombo(secondFigure, firstFigure))
                    continue;

                resortingBoard[neighbor.parentCell.X, neighbor.parentCell.Y] = secondFigure.parentCell;
                if (resortingBoard.IsThreeLine(neighbor.parentCell.X, neighbor.parentCell.Y))
                {
                    resortingBoard[neighbor.parentCell.X, neighbor.parentCell.Y] = null;
                    continue;
                }

                Debug.Log(string.Format("AppendSuperCombo: {0}-{1}", firstFigure, secondFigure));
                return true;
            }
        }

        return false;
    }

    private bool AppendSuperCombo2(Match3SceneBoard resortingBoard, Match3FigureProp firstFigure, ColorCollection colorCollection)
    {
        // Places firstFigure in the first free slot where it completes no line, then looks for
        // another collection figure that forms a super combo with it, and for a free orthogonal
        // neighbor slot for that partner. On success both figures leave the collection and the
        // method returns before GetEvery is advanced again. If no partner fits, the first slot is
        // cleared and the next free slot is tried.
        foreach (var cell in GetEveryCell())
        {
            if (resortingBoard[cell.X, cell.Y] != null)
                continue;

            resortingBoard[cell.X, cell.Y] = firstFigure.parentCell;
            // проверяем что не оказалась 3 в ряд
            if (resortingBoard.IsThreeLine(cell.X, cell.Y))
            {
                resortingBoard[cell.X, cell.Y] = null;
                continue;
                
            }

            foreach (var secondFigure in colorCollection.GetEvery())
            {
                // Figures are told apart by their source cell, so firstFigure is never paired with
                // itself.
                if (secondFigure.parentCell.Equals(firstFigure.parentCell))
                    continue;
                if (!Match3FigureProp.CheckAllSuperCombo(firstFigure, secondFigure) && !Match3FigureProp.CheckAllSuperCombo(secondFigure, firstFigure))
                    continue;

                foreach (var neighbor in GetNeighbors(cell))
                {
                    if (resortingBoard[neighbor.parentCell.X, neighbor.parentCell.Y] != null)
                        continue;

                    resortingBoard[neighbor.parentCell.X, neighbor.parentCell.Y] = secondFigure.parentCell;
                    if (resortingBoard.IsThreeLine(neighbor.parentCell.X, neighbor.parentCell.Y))
                    {
                        resortingBoard[neighbor.parentCell.X, neighbor.parentCell.Y] = null;
                        continue;
                    }

                    Debug.Log(string.Format("AppendSuperCombo2: {0}-{1}", firstFigure, secondFigure));
                    colorCollection.Remove(secondFigure);
                    colorCollection.Remove(firstFigure);
                    return true;
                }
            }
            resortingBoard[cell.X, cell.Y] = null;
        }

        return false;
    }

    private IEnumerable<Match3BoardCellProp> GetSecondInCombo(Match3BoardCellProp centerCell)
    {
        // Yields up to eight partner cells in a fixed order starting from (X + 1, Y + 1): the four
        // diagonals and the four cells two steps away along the row or column. Off-board positions
        // are skipped.
        if (centerCell == null)
            yield break;
        var tmpCell = this[centerCell.X + 1, centerCell.Y + 1];
        if (tmpCell != null)
            yield return tmpCell;
        tmpCell = this[centerCell.X + 2, centerCell.Y];
        if (tmpCell != null)
            yield return tmpCell;
        tmpCell = this[centerCell.X + 1, centerCell.Y - 1];
        if (tmpCell != null)
            yield return tmpCell;
        tmpCell = this[centerCell.X, centerCell.Y - 2];
        if (tmpCell != null)
            yield return tmpCell;
        tmpCell = this[centerCell.X - 1, centerCell.Y - 1];
        if (tmpCell != null)
            yield return tmpCell;
        tmpCell = this[centerCell.X - 2, centerCell.Y];
        if (tmpCell != null)
            yield return tmpCell;
        tmpCell = this[centerCell.X - 1, centerCell.Y + 1];
        if (tmpCell != null)
            yield return tmpCell;
        tmpCell = this[centerCell.X, centerCell.Y + 2];
        if (tmpCell != null)
            yield return tmpCell;
    }

    private IEnumerable<Match3BoardCellProp> GetThirdInCombo(Match3BoardCellProp centerCell, Match3BoardCellProp diagonalCell)
    {
        if (centerCell == null)
            yield break;
        if (diagonalCell == null)
            yield break;
        var dx = diagonalCell.X - centerCell.X;
        var dy = diagonalCell.Y - centerCell.Y;

        var tmpCell = this[centerCell.X - dx / 2, centerCell.Y - dy / 2];
        // вертикаль или горизонталь
        if (Mathf.Abs(dx) == 2 || Mathf.Abs(dy) == 2)
        {
            if (tmpCell != null)
                yield return tmpCell;
            yield break;
        }

        // For a diagonal partner d = (dx, dy), four thirds are tried: (X + dx, Y - dy), (X, Y -
        // dy), (X - dx, Y + dy) and (X - dx, Y). Example: center (2, 2) with partner (3, 3) gives
        // (3, 1), (2, 1), (1, 3) and (1, 2).
        tmpCell = this[centerCell.X + dx, centerCell.Y - dy];
        if (tmpCell != null)
            yield return tmpCell;
        tmpCell = this[centerCell.X, centerCell.Y - dy];
        if (tmpCell != null)
            yield return tmpCell;
        tmpCell = this[centerCell.X - dx, centerCell.Y + dy];
        if (tmpCell != null)
            yield return tmpCell;
        tmpCell = this[centerCell.X - dx, centerCell.Y];
        if (tmpCell != null)
            yield return tmpCell;
    }

    private Match3BoardCellProp GetSwapForCombo(Match3BoardCellProp centerCell, Match3BoardCellProp diagonalCell, Match3BoardCellProp thirdCell)
    {
        if (centerCell == null)
            return null;
        if (diagonalCell == null)
            return null;
        if (thirdCell == null)
            return null;

        // Returns the cell whose figure trades places with one of the three to finish the line.
        // When the third lies on the center's row or column, the partner moves into center -
        // (third - center), the gap opposite the third, so the partner must not be fixed: center
        // (2, 2), partner (4, 2) and third (1, 2) give (3, 2). Otherwise the center figure moves
        // into the line the partner and third share: partner (3, 3) with third (3, 1) gives (3,
        // 2), and with third (1, 3) gives (2, 3).
        var dx = thirdCell.X - centerCell.X;
        var dy = thirdCell.Y - centerCell.Y;

        var rightFigure = diagonalCell.GetFigure();
        var leftFigure = centerCell.GetFigure();
        if (rightFigure == null || leftFigure == null)
            return null;

        if (dx == 0 || dy == 0)
        {
            if (rightFigure.IsFixed)
                return null;
            return this[centerCell.X - dx, centerCell.Y - dy];
        }

        if (leftFigure.IsFixed)
            return null;
        if (diagonalCell.X == thirdCell.X)
            return this[centerCell.X + dx, centerCell.Y];
        if (diagonalCell.Y == thirdCell.Y)
            return this[centerCell.X, centerCell.Y + dy];

        return null;
    }

    /// <summary>
    /// возвращает фигуру которую можно уничтожить если есть трава рядом
    /// </summary>
    /// <returns></returns>
    public Match3FigureProp GetGrassNeighbor()
    {
        // Collects, without repeats, the non-fixed colored figures orthogonally next to any grass
        // figure.
        var figureList = new List<Match3FigureProp>(width * height);
        foreach (var f in GetEveryFigure())
        {
            if (!f.IsGrass)
                continue;
            // смотрим вокруг травы
            foreach (var neighbor in GetNeighbors(f.parentCell))
            {
                if (neighbor.IsFixed || !neighbor.HasColor)
                    continue;
                if (figureList.Contains(neighbor))
                    continue;
                
                // запоминаем найденное целевое
                figureList.Add(neighbor);
            }
        }
        
        if (figureList.Count <= 0)
            return null;

        // выбор одной из целевых случайным образом
        var startIndex = Random.Range(0, figureList.Count);
        // Scans from a random start to the end and then wraps from 0, preferring a figure with
        // CountCreate zero that is not IsBoomWhenDelete; with four candidates and start 2 the
        // order is 2, 3, 0, 1. If none qualifies, the figure at the random start is returned.
        for (var index = startIndex; index < figureList.Count; index++)
        {
            var fig = figureList[index];
            if (fig.CountCreate == 0 && !fig.IsBoomWhenDelete)
                return fig;
        }
        for (var index = 0; index < startIndex; index++)
        {
            var fig = figureList[index];
            if (fig.CountCreate == 0 && !fig.IsBoomWhenDelete)
                return fig;
        }

        return figureList[startIndex];
    }

    public bool AllFinishToFall()
    {
        // A column whose top live cell has no figure yet counts as unfinished.
        for (var x = 0; x < width; x++)
        {
            // ищем верхнюю ячейку
            var topCell = this.GetTopCell(x);
            if (topCell == null)
                continue;
            // если там есть фигура ещё не разметились
            if (topCell.GetFigure() == null)
                return false;
        }

        // After that, any non-fixed figure with needCheckCombo set makes the result false, whether
        // it is interacted or not. The result is true only when neither check fails.
        foreach (var f in GetEveryFigure())
        {
            if (!f.needCheckCombo)
                continue;
            if (f.IsFixed)
                continue;

            if (!f.IsInteracted)
                return false;
            if (f.needCheckCombo)
                return false;
            if (null != GetCellToFall(f))
                return false;
        }

        return true;
    }
}
