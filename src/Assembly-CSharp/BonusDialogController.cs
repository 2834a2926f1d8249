/*
 * Dialog that offers more of one booster type, either by watching a rewarded ad or by spending
 * hard currency. OnOpen binds it to the button that opened it. On a grant, either path refreshes
 * that button and the currency text, closes the dialog through LevelGUI and replays the button's
 * click so the booster is used at once. If buying with hard currency fails, it falls back to an
 * in-app purchase of the smallest pack. It hooks IAPPurchaser's callbacks for that purchase and
 * unhooks them on close or disable.
 */
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UI;

public class BonusDialogController : MonoBehaviour
{
    #region data
    [SerializeField] private Text MessageText;
    [SerializeField] private Button DailyBoostBtn;
    [SerializeField] private Button AdsBoostBtn;
    [SerializeField] private Text CountText;
    [SerializeField] private Image DailyBoostImage;
    [SerializeField] private Image AdsBoostImage;

    [HideInInspector] private BonusButtonController CurrentBooster;
    [SerializeField] public Button CloseBtn;

    /// <summary>
    /// Indexed by the BonusType's integer value, so the order must match the enum and hold a sprite
    /// for each type.
    /// </summary>
    [SerializeField] private Sprite[] BoostList;

    [HideInInspector] public bool IsOpen;

    private Text _buttonDayText;
    private Text _buttonAdsText;

    private GameController Game => GameController.Instance;

    private LevelGUI _guiManager;

    #endregion

    private void Awake()
    {
        AdsBoostBtn.onClick.AddListener(AdsBoosterClick);
        // The ad button is shown only while the rewarded placement is ready; OnOpen checks again
        // each time the dialog opens.
        AdsBoostBtn.gameObject.SetActive(Game.RewardAds.IsReady);

        DailyBoostBtn.onClick.AddListener(BuyBooster);


        UpdateState();
        _buttonDayText = DailyBoostBtn.GetComponentInChildren<Text>();
        _buttonDayText.text = LocalizationManager.Localize("Game.Boost.buy");
        _buttonAdsText = AdsBoostBtn.GetComponentInChildren<Text>();
        _buttonAdsText.text = LocalizationManager.Localize("Game.Boost.ads");

        _guiManager = GetComponentInParent<LevelGUI>();
    }

    private void OnDisable()
    {
        DisablePurchase();
    }

    public void OnOpen(BonusButtonController booster)
    {
        CurrentBooster = booster;
        AdsBoostBtn.gameObject.SetActive(Game.RewardAds.IsReady);
        DailyBoostImage.sprite = BoostList[(int)booster.index];
        AdsBoostImage.sprite = BoostList[(int)booster.index];
        // The message comes from GameController.GetNextTime for this booster type.
        MessageText.text = Game.GetNextTime(CurrentBooster.index);
        IsOpen = true;
    }

    public void OnClose()
    {
        DisablePurchase();
        // CurrentBooster is set only by OnOpen, so OnClose assumes the dialog was opened first.
        CurrentBooster.UpdateSate();
        IsOpen = false;
    }

    private void UpdateState()
    {
        if (GameController.Instance == null)
        {
            return;
        }

        CountText.text = Game.TotalHard.ToString();
    }

    private void AdsBoosterClick()
    {
        // AdsBoosterFinish is passed as the reward callback, so it runs only when AdsController
        // sees a fully watched ad.
        Game.RewardAds.ShowReward(AdsBoosterFinish);
    }

    private void AdsBoosterFinish()
    {
        // The ad button is hidden after a reward whatever AdsBooster returns, limiting the dialog
        // to one ad until it is reopened.
        AdsBoostBtn.gameObject.SetActive(false);
        if (Game.AdsBooster(CurrentBooster.index))
        {
            CurrentBooster.UpdateSate();
            UpdateState();
            Debug.LogFormat("AdsBooster {0}: {1}", CurrentBooster.index, Game.GetBooster(CurrentBooster.index));
            _guiManager.CloseBoosterDialog();
            // Replaying the click now finds a count above zero and switches the player into bonus
            // mode.
            CurrentBooster.OnClick();
        }
    }

    private void BuyBooster()
    {
        if (Game.BuyBooster(CurrentBooster.index))
        {
            CurrentBooster.UpdateSate();
            UpdateState();
            Debug.LogFormat("BuyBooster {0}: {1}", CurrentBooster.index, Game.GetBooster(CurrentBooster.index));
            _guiManager.CloseBoosterDialog();
            CurrentBooster.OnClick();
        }
        else
        {
            // GameController.BuyBooster refused, so a real-money purchase of hard currency is
            // started instead.
            ActivatePurchase();
        }
    }

    private void ActivatePurchase()
    {
        if (Game != null)
        {
            if (Game.Purchase.IsReady)
            {
                var p = Game.Purchase;
                // Handlers are assigned only when the slots are empty, so one already set is kept
                // rather than overwritten.
                if (p.OnFail == null)
                {
                    p.OnFail = OnFailPurchase;
                }

                if (p.OnSuccess == null)
                {
                    p.OnSuccess = OnSuccessPurchase;
                }

                // On success, OnSuccessPurchase credits MinHardPrice (10) hard currency for this
                // product.
                p.Buy(IAPPurchaser.MinPurchase);
            }
            else
            {
                // The store has no controller yet, so the buy button shows a localized message and
                // no purchase starts.
                _buttonDayText.text = LocalizationManager.Localize("Iap.NoIternet");
            }
        }
        else
        {
            // Without a GameController the attempt is handled as a failure, which also closes the
            // dialog.
            OnFailPurchase(string.Empty);
        }
    }

    private void OnFailPurchase(string itemId)
    {
        DisablePurchase();
        _guiManager.CloseBoosterDialog();
    }

    private void OnSuccessPurchase(string itemId)
    {
        // Successes for other product ids are ignored, so only the smallest pack credits currency
        // here.
        if (itemId != IAPPurchaser.MinPurchase)
        {
            return;
        }

        DisablePurchase();
        // The dialog stays open after crediting, so the player can press buy again with the new
        // balance.
        Game.BuyHard(IAPPurchaser.MinHardPrice);
        UpdateState();
    }

    private void DisablePurchase()
    {
        if (Game != null)
        {
            Game.Purchase.OnFail = null;
            Game.Purchase.OnSuccess = null;
        }
    }
}
