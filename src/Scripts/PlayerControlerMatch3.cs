/*
 * Turns pointer input into match-3 moves: selecting a figure, swapping it with a neighbour in the
 * same row or column by tap or drag, and applying booster buttons. Update acts only when a scene
 * exists, no dialog is open and it is the player's stage, then passes one pointer event per frame
 * to the selection logic. A static down flag splits a single touch or mouse press into separate
 * press, drag and release phases. Match3SceneProp and Match3FigureProp decide swap rules and move
 * figures, while booster charges are spent through GameController.
 */
using UnityEngine;
using System.Linq;

public class PlayerControlerMatch3 : MonoBehaviour
{
    public Match3FigureProp selectedFigure;

    public Camera playerCamera;
    RaycastHit hitRaycast;
    Ray clickRaycast;

    /// <summary>
    /// Shared by all instances. It is set on press and cleared on release, so KeyDown fires once
    /// per press and KeyMove and KeyUp act only while it is set.
    /// </summary>
    static bool down = false;

    /// <summary>
    /// A booster button waiting for a target; while it is set, the next press goes to UseBonus
    /// instead of selection.
    /// </summary>
    BonusButtonController activeBooster;

#region UNITY
    //-------------------------------------------------------------
    private void Awake()
    {
        playerCamera = Camera.main;
    }

    //-------------------------------------------------------------
    private void Update()
    {
        if ( Match3SceneProp.currentScene == null)
        {
            return;
        }
        if (Match3SceneProp.currentScene.dialogVisible)
        {
            return;
        }
        if ( ! Match3SceneProp.currentScene.IsPlayerStage)
        {
            return;
        }
        
        // The checks are chained, so at most one of press, release or drag is handled per frame.
        Vector3 pos;

        if (KeyDown(out pos))
        {
            Match3FigureProp clickedFigure = GetClickedFigure(pos);

            if (clickedFigure == null || !Match3SceneProp.currentScene.IsPlayerStage)
            {
                DeSelectFigure();
                return;
            }

            if ( activeBooster != null )
            {
                UseBonus(clickedFigure);
            }
            else
            {
                // With a figure selected, pressing a neighbour swaps the two; pressing any other
                // figure (SwapClicked returns true) moves the selection there.
                if (selectedFigure != null)
                {
                    if ( SwapClicked(clickedFigure))
                    {
                        SelectFigure(clickedFigure);
                    }
                }
                else
                {
                    SelectFigure(clickedFigure);
                }
            }
        }
        else if (KeyUp(out pos))
        {
            if (selectedFigure == null)
            {
                return;
            }

            if (!Match3SceneProp.currentScene.IsPlayerStage)
            {
                DeSelectFigure();
                return;
            }

            Match3FigureProp clickedFigure = GetClickedFigure(pos);
            // Releasing over a neighbour completes a drag swap; releasing elsewhere keeps the
            // selection.
            SwapClicked(clickedFigure);
        }
        else if (KeyMove(out pos))
        {
            if (selectedFigure == null)
            {
                return;
            }

            if (!Match3SceneProp.currentScene.IsPlayerStage)
            {
                DeSelectFigure();
                return;
            }

            // Dragging over a neighbour swaps during the drag; the selection is then cleared, so
            // further movement does nothing.
            Match3FigureProp clickedFigure = GetClickedFigure(pos);
            SwapClicked(clickedFigure);
        }
    }
#endregion

    private void DeSelectFigure()
    {
        if(selectedFigure == null)
        {
            return;
        }
        selectedFigure.StopAnimation();
        selectedFigure = null;
    }

    /// <summary>
    /// Pressing the figure already selected does nothing. SetSelected may refuse a figure, and then
    /// the selection is cleared again.
    /// </summary>
    private void SelectFigure(Match3FigureProp clickedFigure)
    {
        if (clickedFigure == selectedFigure) return;
        if(selectedFigure != null)
        {
            DeSelectFigure();
        }
        if (clickedFigure == null)
        {
            return;
        }
        
        selectedFigure = clickedFigure;
        if ( selectedFigure.SetSelected() )
        {
            timeSelected = 0.0f;
        }
        else
        {
            DeSelectFigure();
        }
    }

    private float timeSelected = 0.0f;
    private void UpdateSelected()
    {
        if (selectedFigure == null)
        {
            return;
        }
        timeSelected += Time.deltaTime;
        if (timeSelected > 5.0f )
        {
            DeSelectFigure();
        }
    }

    /// <summary>
    /// Returns true when the caller should select clickedFigure instead, which includes the case
    /// with no selection. Returns false when nothing more is needed: no target, the same figure, or
    /// a swap attempt.
    /// </summary>
    private bool SwapClicked(Match3FigureProp clickedFigure)
    {
        if (selectedFigure == null)
        {
            return true;
        }
        if (clickedFigure == null)
        {
            return false;
        }
        if (clickedFigure == selectedFigure)
        {
            return false;
        }

        int offsetX = Mathf.Abs(selectedFigure.parentCell.X - clickedFigure.parentCell.X);
        int offsetY = Mathf.Abs(selectedFigure.parentCell.Y - clickedFigure.parentCell.Y);

        // Only one step along a row or column counts: selected (2,3) and clicked (2,4) give
        // offsets 0 and 1, a swap; (3,4) gives 1 and 1, a diagonal, so the method returns true.
        if ((offsetX == 0 && 1 == offsetY) ||
            (1 == offsetX && offsetY == 0))
        {
            TrySwapFigures(clickedFigure);
            return false;
        }

        return true;
    }

    /// <summary>
    /// A target that cannot be interacted with, or is fixed, cancels the selection. Special
    /// combinations are tried first, then the ordinary swap check, each in both orders. If none
    /// passes, both figures play a move-and-return animation and the selection is dropped. Returns
    /// whether a swap happened.
    /// </summary>
    private bool TrySwapFigures(Match3FigureProp secondSwapFigure)
    {
        if (!secondSwapFigure.IsInteracted
            || secondSwapFigure.IsFixed)
        {
            DeSelectFigure();
            return false;
        }

        // Marks which figure the player moved before the checks run.
        selectedFigure.isSelectedByPlayer = true;
        secondSwapFigure.isSelectedByPlayer = false;

        bool isComplete = false;

        //--------------------------------------------------------------------------------------------------
        if (Match3FigureProp.CheckAllSuperCombo(selectedFigure, secondSwapFigure))
        {
            SwapFigures(selectedFigure, secondSwapFigure);
            isComplete = true;
        }
        if (Match3FigureProp.CheckAllSuperCombo(secondSwapFigure, selectedFigure))
        {
            SwapFigures(secondSwapFigure, selectedFigure);
            isComplete = true;
        }

        if (isComplete) return true;

        //--------------------------------------------------------------------------------------------------

        if (Match3SceneProp.CheckSwapFigures(selectedFigure, secondSwapFigure))
        {
            SwapFigures(selectedFigure, secondSwapFigure);
            isComplete = true;
        }
        if (Match3SceneProp.CheckSwapFigures(secondSwapFigure, selectedFigure))
        {
            SwapFigures(secondSwapFigure, selectedFigure);
            isComplete = true;
        }

        if (isComplete)
            return true;
        //--------------------------------------------------------------------------------------------------
        // Возвращаем фишки на место
        //--------------------------------------------------------------------------------------------------
        selectedFigure.StartMoveAndBackAnimvation(secondSwapFigure.parentCell);
        secondSwapFigure.StartMoveAndBackAnimvation(selectedFigure.parentCell);

        DeSelectFigure();

        return false;
    }

    /// <summary>
    /// Counts a turn before moving anything. Both cells are read first, so each figure moves to the
    /// cell the other held before the swap. Only the first figure has secondSwapFigure set.
    /// </summary>
    void SwapFigures(Match3FigureProp first, Match3FigureProp second)
    {
        Match3SceneProp.currentScene.OnMakeTurn();

        Match3BoardCellProp firstFigureCell = first.parentCell;
        Match3BoardCellProp secondFigureCell = second.parentCell;

        first.secondSwapFigure = second;
        first.MoveFigureTo(secondFigureCell);
        second.MoveFigureTo(firstFigureCell);
        DeSelectFigure();
    }

    /// <summary>
    /// Toggles booster mode; pressing any booster while one is armed cancels it. Resort needs no
    /// target: it is spent at once on the last figure that has a colour and can be deleted, and the
    /// mode ends. If no such figure exists, the mode stays armed. Returns whether a booster is
    /// still waiting for a target.
    /// </summary>
    public bool UseBonusMode( BonusButtonController boosterBtn )
    {
        if (activeBooster == null)
        {
            activeBooster = boosterBtn;
            DeSelectFigure();
            if (GameController.BonusType.Resort == activeBooster.index)
            {
                var lastFigure = Match3SceneProp.currentScene.board.GetEveryFigure()
                    .Where(item => !item.IsCantDelete && item.HasColor)
                    .LastOrDefault();
                if (lastFigure != null)
                {
                    if (GameController.Instance.UseBooster(activeBooster.index))
                    {
                        if (Match3SceneProp.currentScene.ResortByBonus(lastFigure))
                        {
                            Debug.Log(string.Format("Пересортировка : {0}", lastFigure));
                        }
                    }
                    activeBooster.OnFinish();
                    activeBooster = null;
                }
            }
        }
        else
        {
            activeBooster = null;
        }
        return activeBooster != null;
    }

    /// <summary>
    /// The charge is spent first. If GameController has none, no effect is applied, but the button
    /// is finished and the mode is cleared either way.
    /// </summary>
    private void UseBonus(Match3FigureProp clickedFigure)
    {
        if (activeBooster == null)
        {
            return;
        }
        
        if (GameController.Instance == null)
        {
            return;
        }

        if ( GameController.Instance.UseBooster(activeBooster.index) )
        {
            switch (activeBooster.index)
            {
                case GameController.BonusType.Hammer:
                    if ( Match3SceneProp.currentScene.DestroyFigureByBonus(clickedFigure) )
                    {
                        Debug.Log(string.Format("Удаляем фишку : {0}", clickedFigure));
                    }
                    break;
                case GameController.BonusType.Chest:
                    if ( Match3SceneProp.currentScene.ReplaseFigureByBonus(clickedFigure) )
                    {
                        Debug.Log(string.Format("Подменяем фишку : {0}", clickedFigure));
                    }
                    break;
                case GameController.BonusType.Resort:
                    if (Match3SceneProp.currentScene.ResortByBonus(clickedFigure))
                    {
                        Debug.Log(string.Format("Пересортировка : {0}", clickedFigure));
                    }
                    break;
                default:
                    break;
            }
        }

        activeBooster.OnFinish();
        activeBooster = null;
    }

    /// <summary>
    /// While any touch exists, only touch 0 in its Began phase counts and the mouse is ignored;
    /// otherwise a held left button starts the press.
    /// </summary>
    private static bool KeyDown(out Vector3 pos)
    {
        pos = Vector3.zero;
        if (down)
            return false;

        if (Input.touchCount > 0)
        {
            var touch = Input.GetTouch(0);
            if (touch.phase != TouchPhase.Began)
                return false;
            pos = touch.position;
            down = true;
            return true;
        }
        if (Input.GetMouseButton(0))
        {
            pos = Input.mousePosition;
            down = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// A touch ends on Ended or Canceled; the mouse ends on the first frame its button is no longer
    /// held.
    /// </summary>
    private static bool KeyUp(out Vector3 pos)
    {
        pos = Vector3.zero;
        if (!down)
            return false;

        if (Input.touchCount > 0)
        {
            var touch = Input.GetTouch(0);
            if (touch.phase != TouchPhase.Ended && touch.phase != TouchPhase.Canceled)
                return false;
            pos = touch.position;
            down = false;
            return true;
        }

        if (!Input.GetMouseButton(0))
        {
            pos = Input.mousePosition;
            down = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Reports the pointer on every frame the mouse button is held, but for touch only on frames
    /// where touch 0 moved.
    /// </summary>
    private static bool KeyMove(out Vector3 pos)
    {
        pos = Vector3.zero;
        if (!down)
        {
            return false;
        }

        if (Input.touchCount > 0)
        {
            var touch = Input.GetTouch(0);
            if (touch.phase != TouchPhase.Moved)
            {
                return false;
            }
            pos = touch.position;
            return true;
        }
        if (Input.GetMouseButton(0))
        {
            pos = Input.mousePosition;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The figure that was hit is used only to find its cell; the method returns whichever figure
    /// that cell now holds.
    /// </summary>
    Match3FigureProp GetClickedFigure(Vector3 positionCur)
    {
        clickRaycast = playerCamera.ScreenPointToRay(positionCur);
        //send Raycast forwards from camera

        if (Physics.Raycast(clickRaycast, out hitRaycast))
        {
            //Check clicked Object with method Raycast()
            GameObject clickedObject = hitRaycast.transform.gameObject;

            Match3BoardCellProp clickedCell = clickedObject.GetComponent<Match3FigureProp>().parentCell;

            return clickedCell.GetFigure();
        }
        return null;
    }
}
