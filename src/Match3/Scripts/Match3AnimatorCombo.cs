/*
 * Shows a bonus or combo effect by moving this object to a figure's or cell's position and playing
 * the animator state of the same name. It then calls the given continuation after effectTime
 * seconds. Every public method only picks the state name and the position and goes through Play.
 * One object and one animator serve all effects. A second effect started before the first ends
 * moves the object and switches the state, while both continuations still run on their own timers.
 * The wait is this fixed time, not the animation's length.
 */
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Эффекты бонусов и супер-комбинаций: анимация на месте фишки, по окончании - продолжение
/// </summary>
public class Match3AnimatorCombo : MonoBehaviour
{
    /// <summary>
    /// Starts at Match3FigureProp.deletingStageDelay. Being a public field, a value saved on the
    /// component replaces it.
    /// </summary>
    public float effectTime = Match3FigureProp.deletingStageDelay;

    private Animator _animator;

    void Awake()
    {
        _animator = GetComponent<Animator>();
    }

    public void DestroyFigureByBonus(Match3FigureProp figure, Action onFinish)
    {
        Play("DestroyFigureByBonus", figure.transform.position, onFinish);
    }

    public void ReplaceFigureByBonus(Match3FigureProp figure, Action onFinish)
    {
        Play("ReplaceFigureByBonus", figure.transform.position, onFinish);
    }

    public void ResortingByBonus(Match3FigureProp figure, Action onFinish)
    {
        Play("ResortingByBonus", figure.transform.position, onFinish);
    }

    public void DoubleStripped(Match3BoardCellProp cell, Action onFinish)
    {
        Play("DoubleStripped", cell.transform.position, onFinish);
    }

    public void BombHorisontalStripped(Match3BoardCellProp cell, Action onFinish)
    {
        Play("BombHorisontalStripped", cell.transform.position, onFinish);
    }

    public void BombVerticalStripped(Match3BoardCellProp cell, Action onFinish)
    {
        Play("BombVerticalStripped", cell.transform.position, onFinish);
    }

    public void BombCrossStripped(Match3BoardCellProp cell, Action onFinish)
    {
        Play("BombCrossStripped", cell.transform.position, onFinish);
    }

    public void CrossHorisontalStripped(Match3BoardCellProp cell, Action onFinish)
    {
        Play("CrossHorisontalStripped", cell.transform.position, onFinish);
    }

    public void CrossVerticalStripped(Match3BoardCellProp cell, Action onFinish)
    {
        Play("CrossVerticalStripped", cell.transform.position, onFinish);
    }

    public void DoubleCross(Match3BoardCellProp cell, Action onFinish)
    {
        Play("DoubleCross", cell.transform.position, onFinish);
    }

    public void DoubleBomb(Match3BoardCellProp cell, Action onFinish)
    {
        Play("DoubleBomb", cell.transform.position, onFinish);
    }

    public void RainbowWithColor(Match3BoardCellProp cell, Action onFinish)
    {
        Play("RainbowWithColor", cell.transform.position, onFinish);
    }

    public void DoubleRainbow(Match3BoardCellProp cell, Action onFinish)
    {
        Play("DoubleRainbow", cell.transform.position, onFinish);
    }

    private void Play(string effectName, Vector3 position, Action onFinish)
    {
        transform.position = position;
        // The state name must exist in the animator's controller. The coroutine below starts
        // whether or not it does.
        _animator.Play(effectName);
        StartCoroutine(FinishEffect(onFinish));
    }

    private IEnumerator FinishEffect(Action onFinish)
    {
        // WaitForSeconds runs on scaled time, so a time scale of 0 holds onFinish back. If this
        // object is deactivated or destroyed first, the coroutine stops and onFinish is never
        // called.
        yield return new WaitForSeconds(effectTime);
        // onFinish is called without a null check, so callers must pass a delegate.
        onFinish();
    }
}
