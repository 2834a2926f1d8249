/*
 * Shows one goal slot as its sprite plus the remaining count, hiding the count once complete;
 * TurnOff hides both, and GetLandingPos returns the icon's world position.
 */
using UnityEngine;
using UnityEngine.UI;

public class Match3TaskGUI : MonoBehaviour
{
    public Image image;
    public Text count;
    public Image check;

    public void UpdateState(Sprite newSprite, int newCount, bool newComplete)
    {
        image.sprite = newSprite;
        image.enabled = true;
        count.enabled = !newComplete;
        if (!newComplete)
        {
            count.text = newCount.ToString();
        }
    }

    public void TurnOff()
    {
        image.enabled = false;
        count.enabled = false;
    }

    public Vector3 GetLandingPos()
    {
        return image.transform.position;
    }
}
