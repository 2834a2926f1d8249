/*
 * Describes one shop product: its store key, the hard currency it grants, its price label, and
 * flags that limit when the item is shown.
 */
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UI;

public class IAPItem : MonoBehaviour
{
    public string iapGoogleKey;
    public int hardPrice;
    public Text priceText;
    public string sheepComment;
    public bool startOnly;
    public bool saleOnly;

    /// <summary>
    /// Text comes from the key "Iap." plus iapGoogleKey, with hardPrice filled into its {0} slot.
    /// </summary>
    public string ChatText =>
        string.Format(LocalizationManager.Localize("Iap." + iapGoogleKey), hardPrice);

    void Start()
    {
        if (GameController.Instance != null)
        {
            var game = GameController.Instance;
            if (startOnly)
            {
                // A startOnly item is shown only once CompleteStar reaches TotalStar.
                gameObject.SetActive(game.CompleteStar >= game.TotalStar);
            }

            if (saleOnly)
            {
                // A saleOnly item is shown from chapter index 2 on; if both flags are set, this
                // check runs last and decides.
                gameObject.SetActive(game.CurrentChapter >= 2);
            }

            priceText.text = hardPrice.ToString();
            // The price label follows the item's own active state.
            priceText.gameObject.SetActive(gameObject.activeSelf);
        }
    }
}
