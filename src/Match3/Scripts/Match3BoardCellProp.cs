/*
 * Represents one board cell as a scene object. It finds the figure and the waffer parented under
 * it, tells whether the figure above can fall into a free cell below, and builds decorative
 * children. A figure belongs to a cell by being one of its child transforms, so both lookups scan
 * the children. CanMoveDown reads the shared Match3SceneProp.currentScene.board, which must be
 * filled before it is called. SetBorder adds new child objects on every call, so calling it twice
 * on one cell stacks duplicate pieces.
 */
using System;
using UnityEngine;

public class Match3BoardCellProp : MonoBehaviour
{
    /// <summary>
    /// X Cell position
    /// </summary>
    public int X;
    /// <summary>
    /// Y Cell position
    /// </summary>
    public int Y;
    /// <summary>
    /// Flag cell editing
    /// </summary>
    public bool EditingSelect;
    /// <summary>
    /// It is necessary to delete this cell
    /// </summary>
    public bool Deleted;

    /// <summary>
    /// Edge length, in world units, of the wire square drawn around a selected cell in the editor.
    /// </summary>
    private const float gizmoSize = 1.3f;

    public Match3FigureProp wafferFigure;

    /// <summary>
    /// Draws a green 1.3 by 1.3 outline centered on the cell, only while EditingSelect is set.
    /// Unity calls this for the Scene view.
    /// </summary>
    private void OnDrawGizmos()
    {
        if (EditingSelect)
        {
            Gizmos.color = Color.green;
            Gizmos.DrawWireCube(transform.position, new Vector3(gizmoSize, gizmoSize, 1));
        }
    }

    /// <summary>
    /// Deleted cells are wrapped in x marks, so cell (2,3) prints as x[2,3]x when deleted and [2,3]
    /// otherwise.
    /// </summary>
    public override string ToString()
    {
        return string.Format(Deleted ? "x[{0},{1}]x" : "[{0},{1}]", X, Y);
    }

    /// <summary>
    /// Returns the first child, in child index order, that is a playable figure. Waffers, inactive
    /// objects and figures flagged isDestroyAfterMove are passed over, so a cell whose only figure
    /// is about to be destroyed reads as empty. Returns null when nothing qualifies.
    /// </summary>
    public Match3FigureProp GetFigure()
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            var figure = transform.GetChild(i).gameObject.GetComponent<Match3FigureProp>();
            if (null != figure && !figure.isDestroyAfterMove && !figure.IsWaffer && figure.gameObject.activeSelf)
                return figure;
        }
        return null;
    }
    /// <summary>
    /// Unlike GetFigure, this ignores active state and the destroy flag, so it returns the first
    /// waffer child even when that child is hidden.
    /// </summary>
    public Match3FigureProp GetWaffer()
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            var figure = transform.GetChild(i).gameObject.GetComponent<Match3FigureProp>();
            if (null != figure && figure.IsWaffer)
                return figure;
        }
        return null;
    }

    /// <summary>
    /// Cell has same position
    /// </summary>
    /// <param name="anoutherCell"></param>
    /// <returns></returns>
    public bool IsEqualPosition(Match3BoardCellProp anoutherCell)
    {
        // Compares grid coordinates only, so two different cell objects with the same X and Y
        // count as equal; null never matches.
        if (null == anoutherCell)
            return false;
        return anoutherCell.X == X && anoutherCell.Y == Y;
    }

    /// <summary>
    /// Value of Color
    /// </summary>
    /// <returns></returns>
    public int GetColorID()
    {
        // An empty cell, as judged by GetFigure, reports Match3FigureProp.DeletedID instead of a
        // color.
        var fig = GetFigure();
        if (null == fig)
            return Match3FigureProp.DeletedID;
        return fig.ID;
    }

    /// <summary>
    /// Can move figure to downest cell - this is so
    /// </summary>
    /// <returns></returns>
    public bool CanMoveDown()
    {
        // Walks the column from the cell just below down to row 0. Null slots are skipped, and so
        // are Deleted cells without a figure, which lets a figure fall through holes. The first
        // cell holding a figure blocks the move, and the first non-deleted empty cell allows it.
        // Example: at Y=3 with board[X,2] Deleted and board[X,1] empty and not Deleted, the loop
        // skips row 2 and returns true at row 1.
        for (var y = Y - 1; y >= 0; y--)
        {
            var figureCell = Match3SceneProp.currentScene.board[X, y];
            if (null == figureCell)
                continue;
            if (null != figureCell.GetFigure())
                return false;
            if (!figureCell.Deleted)
                return true;
        }
        // Reaching the bottom without a free cell means the figure cannot fall; a cell at row 0
        // never enters the loop.
        return false;
    }

    /// <summary>
    /// Crops over this cell's own area, with no vertical shift.
    /// </summary>
    public void CropSpriteOver(GameObject spriteToCrop)
    {
        CropSprite(spriteToCrop, 0);
    }
    /// <summary>
    /// An offset of -1 moves the crop window one cell height below this cell.
    /// </summary>
    public void CropSpriteFront(GameObject spriteToCrop)
    {
        CropSprite(spriteToCrop, -1);
    }
    /// <summary>
    /// Makes a new sprite from the part of spriteToCrop's texture that lies under this cell's
    /// rectangle, shifted vertically by upperCellCount cell heights, and attaches it as a child of
    /// spriteToCrop. This cell needs its own SpriteRenderer, because that renderer's world bounds
    /// define the crop window.
    /// </summary>
    private void CropSprite(GameObject spriteToCrop, int upperCellCount)
    {
        SpriteRenderer spriteToCropSprite = spriteToCrop.GetComponentInChildren<SpriteRenderer>();
        // Nothing is created when no sprite is found under spriteToCrop.
        if (null == spriteToCropSprite || null == spriteToCropSprite.sprite)
            return;

        //посчитали фиксированные пиксели на юнит
        var sizePixels = spriteToCropSprite.sprite.pixelsPerUnit;

        //Определяем координаты, по кооторым будем обрезать
        Vector3 topLeft = new Vector3();
        Vector3 bottomRight = new Vector3();

        SpriteRenderer currentSpriteRenderer = this.GetComponent<SpriteRenderer>();

        // Левый, верхний угол
        topLeft.x = currentSpriteRenderer.bounds.center.x - (currentSpriteRenderer.bounds.size.x / 2);
        topLeft.y = currentSpriteRenderer.bounds.center.y + (currentSpriteRenderer.bounds.size.y / 2);
        // Both corners get the same vertical shift, so the window keeps the cell's size.
        topLeft.y += upperCellCount * currentSpriteRenderer.bounds.size.y;

        //Правый, нижний угол
        bottomRight.x = currentSpriteRenderer.bounds.center.x + (currentSpriteRenderer.bounds.size.x / 2);
        bottomRight.y = currentSpriteRenderer.bounds.center.y - (currentSpriteRenderer.bounds.size.y / 2);
        bottomRight.y += upperCellCount * currentSpriteRenderer.bounds.size.y;

        //Создаем задний фон с новым sprit
        SpriteRenderer parentSpriteRenderer = spriteToCrop.GetComponent<SpriteRenderer>();
        Texture2D parentTexture = parentSpriteRenderer.sprite.texture;
        Rect parentTextureRect = spriteToCrop.GetComponent<SpriteRenderer>().sprite.textureRect;

        //Создаем объект на котором будет видно обрезку
        GameObject croppedObject = new GameObject("croppedBackGround");

        // All four rect fields are overwritten below. World distances become texture pixels by
        // multiplying by pixelsPerUnit and dividing by the source's local scale. For example, a
        // 1-unit-wide cell over a sprite at 100 pixels per unit with localScale.x 2 gives 1 * 100
        // * 0.5 = 50 pixels of width. x is the distance from the source's left edge to the
        // window's left edge. y is the distance from the source's bottom edge to the window's top
        // edge. Both are taken as absolute values.
        Rect croppedRect = parentTextureRect;
        // Ширина - Модуль центр минус левый верхний угол
        croppedRect.width = Mathf.Abs(bottomRight.x - topLeft.x) * sizePixels * (1 / spriteToCrop.transform.localScale.x);
        // Координата левого верхнего угла - вернее центр объекта Х минус половина длины по Х
        croppedRect.x = Mathf.Abs(topLeft.x - (parentSpriteRenderer.bounds.center.x - (parentSpriteRenderer.bounds.size.x / 2))) * sizePixels * (1 / spriteToCrop.transform.localScale.x);

        //Высота - Модуль нижний правый угол - левый верхний угол
        croppedRect.height = Mathf.Abs(bottomRight.y - topLeft.y) * sizePixels * (1 / spriteToCrop.transform.localScale.y);
        //Координата левого нижнего угла - вернее центр объекта У минус половина длины по У
        croppedRect.y = Mathf.Abs(topLeft.y - (parentSpriteRenderer.bounds.center.y - (parentSpriteRenderer.bounds.size.y / 2))) * sizePixels * (1 / spriteToCrop.transform.localScale.y);

        // Pivot (0,0) puts the new sprite's origin at its bottom-left corner. It keeps the
        // source's pixels per unit, so its texels are the same size as the source's.
        Sprite newSprite = Sprite.Create(parentTexture, croppedRect, new Vector2(0.0f, 0.0f), sizePixels);
        croppedObject.AddComponent<SpriteRenderer>().sprite = newSprite;

        topLeft.z = -1;  //поднять задний фон на 1 по Z

        croppedObject.transform.position = topLeft;
        // The piece shares spriteToCrop's parent first, so the copied localScale gives it the same
        // world scale as spriteToCrop. Reparenting it under spriteToCrop afterwards through
        // transform.parent keeps that world position and scale, and the piece then moves with the
        // cropped sprite.
        croppedObject.transform.parent = spriteToCrop.transform.parent;
        croppedObject.transform.localScale = spriteToCrop.transform.localScale;
        // Renders on the block sorting layer defined on Match3FigureProp.
        croppedObject.GetComponent<Renderer>().sortingLayerName = Match3FigureProp.blockSortLayerStr;
        croppedObject.transform.parent = spriteToCrop.transform;
    }

    /// <summary>
    /// Adds border pieces as children of this cell according to the board's neighbour checks; a
    /// null prefab adds nothing. Each piece is a new instance with one sprite picked by index from
    /// the prefab's spriteList, and indices up to 23 are used.
    /// </summary>
    public void SetBorder(Match3SceneBoard board, Match3Border borderPrefab)
    {
        if (borderPrefab == null)
            return;

        // A Deleted cell gets only corner pieces: one for each pair of adjacent sides where both
        // side checks are true, so up to four pieces.
        if (Deleted)
        {
            if (board.HasTop(this) && board.HasLeft(this))
            {
                var borderObject = CreateBorder(borderPrefab);
                borderObject.GetComponent<SpriteRenderer>().sprite = borderObject.spriteList[4];
            }

            if (board.HasTop(this) && board.HasRight(this))
            {
                var borderObject = CreateBorder(borderPrefab);
                borderObject.GetComponent<SpriteRenderer>().sprite = borderObject.spriteList[5];
            }

            if (board.HasBottom(this) && board.HasLeft(this))
            {
                var borderObject = CreateBorder(borderPrefab);
                borderObject.GetComponent<SpriteRenderer>().sprite = borderObject.spriteList[7];
            }

            if (board.HasBottom(this) && board.HasRight(this))
            {
                var borderObject = CreateBorder(borderPrefab);
                borderObject.GetComponent<SpriteRenderer>().sprite = borderObject.spriteList[8];
            }
        }
        else
        {
            // For a live cell, each diagonal is handled the same way. When the diagonal check is
            // false, the piece depends on the two sides next to it: one sprite if both sides are
            // false, another if only one is false, and none if both are true. Example: HasTopLeft,
            // HasTop and HasLeft all false add index 0 here, while indices 1 and 3 come from the
            // straight-side checks below.
            if (!board.HasTopLeft(this))
            {
                if (!board.HasTop(this))
                {
                    if (!board.HasLeft(this))
                    {
                        var borderObject = CreateBorder(borderPrefab);
                        borderObject.GetComponent<SpriteRenderer>().sprite = borderObject.spriteList[0];
                    }
                    else
                    {
                        var borderObject = CreateBorder(borderPrefab);
                        borderObject.GetComponent<SpriteRenderer>().sprite = borderObject.spriteList[23];
                    }
                }
                else
                {
                    if (!board.HasLeft(this))
                    {
                        var borderObject = CreateBorder(borderPrefab);
                        borderObject.GetComponent<SpriteRenderer>().sprite = borderObject.spriteList[22];
                    }
                }
            }

            // Straight edge pieces are added independently of the corner logic. A cell for which
            // every check is false therefore collects eight pieces: four corners and four sides.
            if (!board.HasTop(this))
            {
                var borderObject = CreateBorder(borderPrefab);
                borderObject.GetComponent<SpriteRenderer>().sprite = borderObject.spriteList[1];
            }

            if (!board.HasTopRight(this))
            {
                if (!board.HasTop(this))
                {
                    if (!board.HasRight(this))
                    {
                        var borderObject = CreateBorder(borderPrefab);
                        borderObject.GetComponent<SpriteRenderer>().sprite = borderObject.spriteList[2];
                    }
                    else
                    {
                        var borderObject = CreateBorder(borderPrefab);
                        borderObject.GetComponent<SpriteRenderer>().sprite = borderObject.spriteList[16];
                    }
                }
                else
                {
                    if (!board.HasRight(this))
                    {
                        var borderObject = CreateBorder(borderPrefab);
                        borderObject.GetComponent<SpriteRenderer>().sprite = borderObject.spriteList[17];
                    }
                }
            }

            if (!board.HasLeft(this))
            {
                var borderObject = CreateBorder(borderPrefab);
                borderObject.GetComponent<SpriteRenderer>().sprite = borderObject.spriteList[3];
            }

            if (!board.HasRight(this))
            {
                var borderObject = CreateBorder(borderPrefab);
                borderObject.GetComponent<SpriteRenderer>().sprite = borderObject.spriteList[6];
            }

            if (!board.HasBottomLeft(this))
            {
                if (!board.HasBottom(this))
                {
                    if (!board.HasLeft(this))
                    {
                        var borderObject = CreateBorder(borderPrefab);
                        borderObject.GetComponent<SpriteRenderer>().sprite = borderObject.spriteList[9];
                    }
                    else
                    {
                        var borderObject = CreateBorder(borderPrefab);
                        borderObject.GetComponent<SpriteRenderer>().sprite = borderObject.spriteList[20];
                    }
                }
                else
                {
                    if (!board.HasLeft(this))
                    {
                        var borderObject = CreateBorder(borderPrefab);
                        borderObject.GetComponent<SpriteRenderer>().sprite = borderObject.spriteList[21];
                    }
                }
            }

            if (!board.HasBottom(this))
            {
                var borderObject = CreateBorder(borderPrefab);
                borderObject.GetComponent<SpriteRenderer>().sprite = borderObject.spriteList[10];
            }

            if (!board.HasBottomRight(this))
            {
                if (!board.HasBottom(this))
                {
                    if (!board.HasRight(this))
                    {
                        var borderObject = CreateBorder(borderPrefab);
                        borderObject.GetComponent<SpriteRenderer>().sprite = borderObject.spriteList[11];
                    }
                    else
                    {
                        var borderObject = CreateBorder(borderPrefab);
                        borderObject.GetComponent<SpriteRenderer>().sprite = borderObject.spriteList[19];
                    }
                }
                else
                {
                    if (!board.HasRight(this))
                    {
                        var borderObject = CreateBorder(borderPrefab);
                        borderObject.GetComponent<SpriteRenderer>().sprite = borderObject.spriteList[18];
                    }
                }
            }

        }
    }
    /// <summary>
    /// Instantiates the prefab's object, parents it to this cell and resets its local position to
    /// the cell's origin. It returns the Match3Border on the copy, not on the prefab.
    /// </summary>
    Match3Border CreateBorder(Match3Border borderPrefab)
    {
        var gameObject = UnityEngine.Object.Instantiate(borderPrefab.gameObject);
        gameObject.transform.SetParent(transform);
        gameObject.transform.localPosition = Vector3.zero;
        return gameObject.GetComponent<Match3Border>();
    }
}
