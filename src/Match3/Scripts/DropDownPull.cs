/*
 * Queues figure prefabs per board column and hands them out one at a time, but only for columns
 * marked free. Add merges entries by column and prefab name into a count, and GetNextDrop spends
 * that count.
 */
using System.Collections.Generic;
using UnityEngine;

public class DropDownPull
{
    private readonly List<RespawnItem> respawnList = new List<RespawnItem>();
    /// <summary>
    /// FreeColumn adds without a duplicate check, so a column freed twice stays free after one
    /// LockColumn.
    /// </summary>
    private readonly List<int> columnList = new List<int>();           

    private class RespawnItem
    {
        public Match3FigureProp prefab;
        public int column;
        public int count;
    }

    public GameObject GetNextDrop(int column)
    {
        if (!columnList.Contains(column))
            return null;
        
        RespawnItem item = null;
        // The first matching entry in insertion order wins, so prefabs queued for one column come
        // out oldest first.
        foreach (var respawnItem in respawnList)
            if (respawnItem.column == column)
            {
                item = respawnItem;
                break;
            }
        if (item == null)
            return null;
        // An entry with count 2 yields its prefab twice and is removed on the second call.
        item.count--;
        if (item.count <= 0)
            respawnList.Remove(item);
        return item.prefab.gameObject;
    }

    public void Add(Match3FigureProp prefab, int column)
    {
        if (!prefab.IsNeedDownToWin) return;
        foreach (var item in respawnList)
            if (item.column == column && item.prefab.name == prefab.name)
            {
                item.count++;
                return;
            }        
        var newItem = new RespawnItem()
        {
            prefab = prefab,
            column = column,
            count = 1
        };
        respawnList.Add(newItem);
    }

    public void Remove(Match3FigureProp prefab)
    {
        // Matches are collected first because removing from respawnList inside its own foreach
        // would throw.
        var itemsToRemove = new List<RespawnItem>(respawnList.Count);
        foreach (var item in respawnList)
            if (item.prefab.name.Equals(prefab.name))
            {
                itemsToRemove.Add(item);
            }
        
        foreach(var itemToRemove in itemsToRemove)
            respawnList.Remove(itemToRemove); 
    }

    public bool IsFreeColumn(int column)
    {
        return columnList.Contains(column);
    }

    public void FreeColumn(Match3BoardCellProp topCell)
    {
        columnList.Add(topCell.X);
    }
    
    public void LockColumn(int column)
    {
        if (!columnList.Contains(column))
        {
            return;
        }
        
        columnList.Remove(column);
        Debug.Log(string.Format("LockColumn {0}", column));
    }
}
