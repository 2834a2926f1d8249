/*
 * Map icon for a chapter. Its sprite is picked by the state GameController reports for LevelIndex,
 * and a click loads the chapter scene that contains that level.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class ChapterIconController : MonoBehaviour
{
    public int LevelIndex;
    public SpriteRenderer icon;
    public Sprite[] spriteList;

    void Start()
    {
        SetState(GameController.Instance.GetState(LevelIndex));
    }

    public void SetState(int state)
    {
        // state indexes spriteList directly, so it must lie within the array.
        icon.sprite = spriteList[state];
    }

    public bool LoadChapter()
    {
        Debug.LogFormat("LoadChapterScene ({0} lvl)", LevelIndex);

        // Integer division maps a level to its chapter; e.g. with levelInChapter 10, level 23 maps
        // to chapter 2.
        var sceneName = GameController.Instance.ChapterList[LevelIndex / GameController.levelInChapter];
        if (string.IsNullOrEmpty(sceneName))
        {
            return false;
        }

        SceneManager.LoadSceneAsync(sceneName);
        // The icon is doubled in size as feedback while the scene loads.
        transform.localScale = Vector3.one * 2f;
        return true;
    }
}
