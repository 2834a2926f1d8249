/*
 * Keeps the prefab lists of standard, special and super figures and answers lookups over them.
 * Lookups work by color ID and feature flag, by matching a live figure back to its prefab, and by
 * choosing which super figure a finished match creates. The instance registers itself in the
 * static allFigureList when Start runs, and that field is null until then. Most lookups return the
 * first matching entry in array order, so the inspector array order decides ties.
 * GetComboCreatePrefab instead keeps the last qualifying super prefab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Список ссылок на префабы
/// </summary>
public class Match3FigureCollection : MonoBehaviour
{
    /// <summary>
    /// Set in Start; if several collections start, the last one to start stays registered.
    /// </summary>
    public static Match3FigureCollection allFigureList;
    public GameObject[] StandartFigureObject;
    public GameObject[] SpecialFigure;
    public GameObject[] SuperFigure;

    void Start()
    {
        allFigureList = this;
    }

    /// <summary>
    /// Краска по цвету
    /// </summary>
    /// <param name="colorID">Шаблон краски в выбранном цвете</param>
    /// <returns></returns>
    public GameObject GetPaintByColor(int colorID)
    {
        // Returns the first special prefab that is paint, has the requested ID and is not a
        // waffer, or null when none match.
        foreach (var special in SpecialFigure)
        {
            var prefab = special.GetComponent<Match3FigureProp>();
            if (null == prefab)
                continue;
            if (!prefab.IsPaint)
                continue;
            if (prefab.ID != colorID)
                continue;
            if (prefab.IsWaffer)
                continue;
            return special;
        }
        return null;
    }
    /// <summary>
    /// Список простых фигур по списку кадров
    /// </summary>
    /// <param name="dropList">Список кадров</param>
    /// <returns></returns>
    public IEnumerable<GameObject> GetStandartByDrop(List<Match3FigureProp> dropList)
    {
        // Lazily yields standard prefab objects whose figure component is in dropList. Output
        // follows StandartFigureObject order, not dropList order, and each object appears at most
        // once.
        foreach (var standart in StandartFigureObject)
        {
            var prefab = standart.GetComponent<Match3FigureProp>();
            if (dropList.Contains(prefab))
                yield return standart;
        }
    }
    /// <summary>
    /// Спсиок суперфигур по эталону
    /// </summary>
    /// <param name="colorFigure"></param>
    /// <returns></returns>
    public IEnumerable<Match3FigureProp> GetSuperByColor(Match3FigureProp colorFigure)
    {
        // Yields nothing for a null or colorless reference figure; otherwise yields every super
        // prefab with the same ID.
        if (null == colorFigure)
            yield break;
        if (!colorFigure.HasColor)
            yield break;

        foreach (var special in SuperFigure)
        {

            var prefab = special.GetComponent<Match3FigureProp>();
            if (null == prefab)
                continue;
            if (prefab.ID != colorFigure.ID)
                continue;

            yield return prefab;
        }
    }

    /// <summary>
    /// Shared by the four getters below. Yields each special prefab with the same ID as the
    /// standard object's figure and skips null slots; yields nothing when the object or its figure
    /// is missing.
    /// </summary>
    IEnumerable<Match3FigureProp> GetSpecialByColor(GameObject standartObj)
    {
        if (null == standartObj)
            yield break;
        var standart = standartObj.GetComponent<Match3FigureProp>();
        if (null == standart)
            yield break;

        foreach (var special in SpecialFigure)
        {
            if (null == special)
                continue;
            var prefab = special.GetComponent<Match3FigureProp>();
            if (null == prefab)
                continue;
            if (prefab.ID != standart.ID)
                continue;
            yield return prefab;
        }
    }
    /// <summary>
    /// Специальная фигура ракета с цветом
    /// </summary>
    /// <param name="standartObj"></param>
    /// <returns></returns>
    public GameObject GetRocket(GameObject standartObj)
    {
        // Each of these four getters returns the first same-colored special that carries its own
        // flag, or null.
        var specials = GetSpecialByColor(standartObj);
        foreach (var special in specials)
        {
            if (null == special)
                continue;
            if (!special.IsRocket)
                continue;
            return special.gameObject;
        }
        return null;
    }
    public GameObject GetSecret(GameObject standartObj)
    {
        var specials = GetSpecialByColor(standartObj);
        foreach (var special in specials)
        {
            if (null == special)
                continue;
            if (!special.IsSecret)
                continue;
            return special.gameObject;
        }
        return null;
    }
    public GameObject GetCross(GameObject standartObj)
    {
        var specials = GetSpecialByColor(standartObj);
        foreach (var special in specials)
        {
            if (null == special)
                continue;
            if (!special.IsCrossBomb)
                continue;
            return special.gameObject;
        }
        return null;
    }
    public GameObject GetWatch(GameObject standartObj)
    {
        var specials = GetSpecialByColor(standartObj);
        foreach (var special in specials)
        {
            if (null == special)
                continue;
            if (!special.IsWatch)
                continue;
            return special.gameObject;
        }
        return null;
    }

    /// <summary>
    /// Finds the prefab a live figure was made from by matching names. A generator chain is tried
    /// first, then all prefab lists.
    /// </summary>
    public Match3FigureProp GetPrefab(Match3FigureProp figure)
    {
        if (null == figure)
            return null;

        // Checks the referenced prefab, then follows each prefab's own GeneratorCreatedPrefab
        // link. The loop stops at a missing link or when it comes back to a prefab with the same
        // name as the starting one, which ends circular chains. Example: with links A to B to C to
        // A and the figure pointing at A, a figure named C matches on the second step. A figure
        // named D visits B and C and stops back at A.
        if (null != figure.GeneratorCreatedPrefab)
        {
            var createdPrefab = figure.GeneratorCreatedPrefab.GetComponent<Match3FigureProp>();
            if (figure.name == createdPrefab.name)
                return createdPrefab;

            for (var chainPrefab = null != createdPrefab.GeneratorCreatedPrefab ? createdPrefab.GeneratorCreatedPrefab.GetComponent<Match3FigureProp>() : null; null != chainPrefab && figure.GeneratorCreatedPrefab.name != chainPrefab.name; chainPrefab = null != chainPrefab.GeneratorCreatedPrefab ? chainPrefab.GeneratorCreatedPrefab.GetComponent<Match3FigureProp>() : null)
            {
                if (figure.name == chainPrefab.name)
                    return chainPrefab;
            }
        }

        // The fallback scans standard, then super, then special prefabs. It requires the same
        // waffer and block flags and an exact name, so an instance whose name differs from its
        // prefab's is not found.
        foreach (var prefab in AnyPrefab())
        {
            if (figure.IsWaffer != prefab.IsWaffer)
                continue;
            if (figure.IsBlock != prefab.IsBlock)
                continue;
            if (figure.name != prefab.name)
                continue;
            return prefab;
        }
        return null;
    }

    /// <summary>
    /// Префаб для создания цели после комбо
    /// </summary>
    /// <param name="movingFigure">Основной фрейм</param>
    /// <param name="secondSwapFigure">Второй фрейм</param>
    /// <param name="deletedList">Список фреймов на удаление</param>
    /// <returns></returns>
    public Match3FigureProp GetComboCreatePrefab(Match3FigureProp movingFigure, Match3FigureProp secondSwapFigure, IEnumerable<Match3FigureProp> deletedList)
    {
        // count starts at 1 for the moving figure itself. countX and countY count deleted figures
        // in its row and in its column; deleted figures in neither line are ignored. Example: a
        // vertical line of four with the mover at one end gives countY 3, countX 0 and count 4.
        Match3FigureProp defaultResult = null;
        int count = 1;
        int countX = 0;
        int countY = 0;

        foreach (var del in deletedList)
        {
            if (del.parentCell.IsEqualPosition(movingFigure.parentCell))
                continue;

            if (del.parentCell.X == movingFigure.parentCell.X)
            {
                countY++;
                count++;
                continue;
            }
            if (del.parentCell.Y == movingFigure.parentCell.Y)
            {
                countX++;
                count++;
                continue;
            }
        }

        var superList = SuperFigure
            .Where(item => item != null)
            .Select(item => item.GetComponent<Match3FigureProp>())
            .Where(item => item != null);

        foreach (var special in superList)
        {
            if (special.CountCreate < 3)
                continue;

            // && binds tighter than ||, so a candidate is either a colorless rainbow or any super
            // prefab with the moving figure's ID. Prefabs with CountCreate below 3 were already
            // skipped.
            if (special.IsRainbow && !special.HasColor || special.ID == movingFigure.ID)
            {
                if (special.IsLineBomb)
                {
                    // Line bombs need one axis at exactly 3 and the other at 0, which is four in a
                    // line with the mover. Without a swap partner, a column line bomb is refused
                    // for a horizontal run and a row line bomb for a vertical one. With a partner,
                    // a row line bomb is refused for a vertical swap and a column line bomb for a
                    // horizontal swap.
                    if (Math.Min(countX, countY) != 0 || Math.Max(countX, countY) != 3)
                        continue;
                    if (null == secondSwapFigure)
                    {
                        if (special.IsColLineBomb && countX == 3)
                            continue;
                        if (special.IsRowLineBomb && countY == 3)
                            continue;
                    }
                    else if ((special.IsRowLineBomb && movingFigure.parentCell.X == secondSwapFigure.parentCell.X)
                        ||
                        (special.IsColLineBomb && movingFigure.parentCell.Y == secondSwapFigure.parentCell.Y))
                    {
                        continue;
                    }
                }
                // Bombs need at least 2 on each axis. Rainbows need at least 4 on one axis, and
                // colored rainbows also need 2 on the other.
                if (special.IsBomb && Math.Min(countX, countY) < 2)
                    continue;

                if (special.IsRainbow && Math.Max(countX, countY) < 4)
                    continue;

                if (special.IsRainbow && special.HasColor && Math.Min(countX, countY) < 2)
                    continue;

                // A later qualifying prefab overwrites an earlier one, so the last match in
                // SuperFigure order wins; null means no super figure.
                if (count >= special.CountCreate)
                    defaultResult = special;
            }
        }
        return defaultResult;
    }

    /// <summary>
    /// The order standard, super, special matters because GetPrefab returns the first name match.
    /// Objects without a figure component are skipped.
    /// </summary>
    public IEnumerable<Match3FigureProp> AnyPrefab()
    {
        foreach (var standart in StandartFigureObject)
        {
            var prefab = standart.GetComponent<Match3FigureProp>();
            if (null != prefab)
                yield return prefab;
        }

        foreach (var special in SuperFigure)
        {
            var prefab = special.GetComponent<Match3FigureProp>();
            if (null != prefab)
                yield return prefab;
        }
        foreach (var special in SpecialFigure)
        {
            var prefab = special.GetComponent<Match3FigureProp>();
            if (null != prefab)
                yield return prefab;
        }
    }

    public IEnumerable<Match3FigureProp> AnyStandartPrefab()
    {
        foreach (var standart in StandartFigureObject)
        {
            var prefab = standart.GetComponent<Match3FigureProp>();
            if (null != prefab)
                yield return prefab;
        }
    }


}
