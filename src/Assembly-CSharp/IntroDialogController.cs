/*
 * Fills the level intro dialog from the active scene's name: localized title and subtitle, earned
 * stars and best score.
 */
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class IntroDialogController : MonoBehaviour
{
    public Image[] starList;
    public Text MainText;
    public Text QuestText;
    public Text ScoreText;


    public void Load()
    {
        var levelName = SceneManager.GetActiveScene().name;
        MainText.text = LocalizationManager.Localize("Level.title" + levelName);
        QuestText.text = LocalizationManager.Localize("Level.subtitle" + levelName);

        // Every star is hidden first, so the dialog resets even when no GameController exists.
        for (int i = 0; i < starList.Length; i++)
        {
            starList[i].gameObject.SetActive(false);
        }

        if (GameController.Instance == null)
        {
            return;
        }

        var count = GameController.Instance.LoadStar(levelName);
        // Shows the first count stars, capped by the number of images; e.g. count 5 with 3 images
        // shows all 3.
        for (var i = 0; i < count  && i < starList.Length; i++)
        {
            starList[i].gameObject.SetActive(true);
        }

        var score = GameController.Instance.LoadScore(levelName);
        // A score of 0 or below leaves the score text empty.
        ScoreText.text = score > 0 ? score.ToString() : string.Empty;
    }
}
