/*
 * Sorts the board's interactive, non-fixed figures into one list per color, with rainbow figures
 * in an extra last slot, and answers match and swap queries from those lists. GetEvery walks the
 * lists in index order and can resume after a given figure by matching its cell position;
 * HasPotencialCombo and GetNextSuper build on that walk. Remove shrinks the lists, so later
 * queries and TotalCount see fewer figures.
 */
using System.Collections.Generic;
public class ColorCollection
{
    public readonly List<Match3FigureProp>[] colorList;

    public ColorCollection(Match3SceneBoard board)
    {
        // Rainbow color will be last index
        int colorCount = Match3FigureCollection.allFigureList.StandartFigureObject.Length + 1;

        colorList = new List<Match3FigureProp>[colorCount];
        for (int i = 0; i < colorCount; i++)
        {
            // Each list is pre-sized to the board area, the most figures one color could hold.
            colorList[i] = new List<Match3FigureProp>(board.height * board.width);
        }

        foreach (Match3FigureProp cell in board.GetEveryFigure())
        {
            // HasColor is tested first, so a figure that has a color is filed by its ID even if it
            // is also rainbow.
            if (cell.IsInteracted && !cell.IsFixed && (cell.HasColor || cell.IsRainbow))
            {
                if (cell.HasColor)
                    colorList[cell.ID].Add(cell);
                else
                    colorList[colorList.Length - 1].Add(cell);
            }
        }
    }

    /// <summary>
    /// Get potencial combo combination
    /// </summary>
    public bool HasPotencialCombo()
    {
        // Stops before the rainbow slot; any three figures of one color count as a potential
        // combo, whatever their positions.
        for (int i = 0; i < colorList.Length - 1; i++)
            if (colorList[i].Count >= 3)
                return true;

        foreach (var firstCell in GetEvery())
        {
            // Only figures after firstCell are yielded, so each pair is visited once, and both
            // argument orders are tried.
            foreach (var secondCell in GetEvery(firstCell))
            {
                if (Match3FigureProp.CheckAllSuperCombo(firstCell, secondCell))
                    return true;
                else if (Match3FigureProp.CheckAllSuperCombo(secondCell, firstCell))
                    return true;
            }
        }
        return false;
    }

    public IEnumerable<Match3FigureProp> GetEvery(Match3FigureProp first = null)
    {
        // While true, figures are skipped until one at the same position as first is found; if
        // none matches, nothing is yielded.
        bool firstFind = first != null;

        foreach (List<Match3FigureProp> col in colorList)
        {
            foreach (Match3FigureProp cell in col)
            {
                if (firstFind)
                {
                    if (first.parentCell.IsEqualPosition(cell.parentCell))
                        firstFind = false;
                    continue;
                }

                yield return cell;
            }
        }
    }

    public List<int> GetComboColorList()
    {
        List<int> colorList2 = new List<int>(colorList.Length - 1);
        for (int j = 0; j < colorList.Length - 1; j++)
            if (colorList[j].Count >= 3)
                colorList2.Add(j);
        return colorList2;
    }

    public List<int> GetSwapColorList(List<int> comboColorList)
    {
        List<int> colorList2 = new List<int>(colorList.Length);
        // Runs to Length, so the rainbow index can appear here, unlike in GetComboColorList.
        for (int j = 0; j < colorList.Length; j++)
            if (colorList[j].Count > 0 && !comboColorList.Contains(j))
                colorList2.Add(j);
        return colorList2;
    }

    public List<int> GetColorList()
    {
        List<int> colorList2 = new List<int>(colorList.Length);
        for (int j = 0; j < colorList.Length; j++)
            if (colorList[j].Count > 0)
                colorList2.Add(j);
        return colorList2;
    }

    public Match3FigureProp GetNextSuper(Match3FigureProp prev)
    {
        // A null prev searches from the start; otherwise the search begins after prev's position,
        // returning null when no later figure explodes on delete.
        foreach (Match3FigureProp cell in GetEvery())
        {
            if (prev != null)
            {
                if (cell.parentCell.IsEqualPosition(prev.parentCell))
                    prev = null;

                continue;
            }

            if (cell.IsBoomWhenDelete)
                return cell;
        }

        return null;
    }

    public void Remove(Match3FigureProp item)
    {
        for (int i = 0; i < colorList.Length; i++)
        {
            if (colorList[i].Contains(item))
            {
                // Only the first list holding item loses one occurrence.
                colorList[i].Remove(item);
                return;
            }
        }
    }

    public int TotalCount
    {
        get
        {
            int count = 0;

            foreach (List<Match3FigureProp> col in colorList)
                count += col.Count;

            return count;
        }
    }
}
