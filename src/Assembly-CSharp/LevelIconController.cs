/*
 * Map icon for one level. Its sprite comes from GameController's state for LevelIndex, it marks
 * the next level to play with an arrow, and a click loads the level scene.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class LevelIconController : MonoBehaviour
{
    public int LevelIndex;
    public SpriteRenderer icon;
    public Sprite[] spriteList;
    public GameObject arrow;
    /// <summary>
    /// A state of 0 or below makes LoadLevel refuse.
    /// </summary>
    private int levelState;

    private Animation animation;

    void Start()
    {
        animation = GetComponent<Animation>();
        SetState(GameController.Instance.GetState(LevelIndex));
    }

    private void SetState(int state)
    {
        levelState = state;
        icon.sprite = spriteList[state];
        // Only the icon whose LevelIndex equals CompleteCount shows the arrow; every other icon
        // stops its Animation.
        if (LevelIndex == GameController.Instance.CompleteCount)
        {
            arrow.SetActive(true);
        }
        else
        {
            animation.Stop();
        }
    }

    public bool LoadLevel()
    {
        // Refusing returns false, so ChapterController keeps accepting input.
        if (levelState <= 0)
        {
            return false;
        }
        Debug.LogFormat("LoadLevel ({0} lvl)", LevelIndex);
        // LevelIndex indexes LevelList directly and must lie within it.
        var sceneName = GameController.Instance.LevelList[LevelIndex];
        if (string.IsNullOrEmpty(sceneName))
        {
            return false;
        }
        SceneManager.LoadSceneAsync(sceneName);
        transform.localScale = Vector3.one * 2f;
        return true;
    }
}
