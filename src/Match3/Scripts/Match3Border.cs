/*
 * Holds the sprites that board cells pick border pieces from.
 */
using UnityEngine;

public class Match3Border : MonoBehaviour
{
    public Sprite[] spriteList;
}
