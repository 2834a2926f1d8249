/*
 * Limits how many booster figures can be dropped in a level and when. DropBuster gates on a
 * per-instance counter of three and on the turn numbers, and GetBoosterByColor picks the prefab
 * and spends one use.
 */
using UnityEngine;

public class Match3Booster
{
    /// <summary>
    /// Максимальное кол-во бустеров за уровень
    /// </summary>
    const int maxCount = 3;

    readonly Match3FigureProp[] prefabList;
    int count = maxCount;

    public Match3Booster(Match3BoosterButton button)
    {
        this.prefabList = button.figurePrefabList;
    }

    public GameObject DropBuster(GameObject prefab, int turns, int maxTurns)
    {
        if (count <= 0)
            return null;
        if (null == prefab)
            return null;

        if (maxTurns > turns)
        {
            // When turns is below maxTurns, the n-th drop needs turns of at least (n-1)*maxTurns/3
            // with integer division. With maxTurns 30, the first drop needs 0, the second 10 and
            // the third 20.
            if (turns < (maxCount - count) * maxTurns / maxCount)
                return null;
        }
        else
        {
            if (turns < maxCount - count)
                return null;
        }

        var prefabFigure = prefab.GetComponent<Match3FigureProp>();
        if (!prefabFigure.IsStandart)
            return null;

        var buster = GetBoosterByColor(prefabFigure.ID);
        Debug.Log(string.Format("DropBuster {0}->{1}", prefab, prefabFigure));
        return buster == null ? null : buster.gameObject;
    }

    Match3FigureProp GetBoosterByColor(int colorID)
    {
        if (prefabList.Length < 1)
        {
            Debug.LogError("Пустой список префабов в бустеров - нужно заполнить UndeletedObject/UI/Canvas/Start_lvl_panel/Main_window/Bonus_panel/Bttn_addbust_1.figurePrefabList");
            return null;
        }
        // A use is spent only after the list is known to be non-empty. With no matching ID, the
        // first prefab is returned.
        count--;
        foreach (var fp in prefabList)
        {
            if (fp.ID == colorID)
                return fp;
        }
        return prefabList[0];
    }

}
