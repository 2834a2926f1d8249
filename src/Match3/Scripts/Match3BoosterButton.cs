/*
 * Toggles a booster's selection in the UI and hands out a Match3Booster while uses remain. The
 * button's own counter of three limits how often UseBooster succeeds.
 */
using UnityEngine;
using UnityEngine.UI;

public class Match3BoosterButton : MonoBehaviour
{
    public Image selectImage;
    public Image iconImage;
    public Image buyImage;
    public Image checkImage;
    public Image countImage;
    public Text countText;
    public Image disableImage;
    public Match3FigureProp[] figurePrefabList;

    private bool isSelected;
    int count = 3;

    public void OnShow()
    {

    }

    public void Select()
    {
        // Selecting is refused when no uses remain. On deselect, the count text is refreshed and
        // either the count image or the buy image is shown.
        this.isSelected = !this.isSelected;
        if (this.isSelected)
        {
            if (count <= 0)
                this.isSelected = false;
        }
        selectImage.gameObject.SetActive(this.isSelected);
        checkImage.gameObject.SetActive(this.isSelected);

        if (this.isSelected)
        {
            countImage.gameObject.SetActive(false);
            buyImage.gameObject.SetActive(false);
        }
        else
        {
            countText.text = count.ToString();
            countImage.gameObject.SetActive(count > 0);
            buyImage.gameObject.SetActive(count <= 0);
        }
    }

    public Match3Booster UseBooster()
    {
        if (count <= 0)
            return null;

        if (!isSelected)
            return null;

        count--;
        // This call flips the selection off and shows the reduced count before the booster is
        // created.
        Select();
        return new Match3Booster(this);
    }

}
