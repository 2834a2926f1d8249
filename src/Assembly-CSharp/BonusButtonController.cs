/*
 * Drives one booster button in the match-3 scene. A click switches the player into bonus mode for
 * this booster type if GameController holds at least one. Otherwise it raises OpenDialog so a
 * dialog can offer more. UpdateSate refreshes the count and cooldown visuals from GameController,
 * and OnFinish restores the icon and counts when the bonus mode ends.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class BonusButtonController : MonoBehaviour
{
    public GameController.BonusType index;

    [SerializeField] private Button BonusBtn;
    [SerializeField] private Text CountText;
    [SerializeField] private Image BoosterImage;
    [SerializeField] private Image CooldownImage;

    [HideInInspector] public Action<GameController.BonusType> OpenDialog;

    [HideInInspector] public Match3SceneProp controller;

    /// <summary>
    /// Looked up under controller on every access, so controller must be assigned before the first
    /// click.
    /// </summary>
    private PlayerControlerMatch3 Player => controller.GetComponentInChildren<PlayerControlerMatch3>();

    private void Awake()
    {
        BonusBtn.onClick.AddListener(OnClick);
    }

    public void OnClick()
    {
        if (GameController.Instance == null)
        {
            return;
        }

        if (GameController.Instance.GetBooster(index) > 0)
        {
            // The icon follows UseBonusMode's result: when it returns true, the booster image is
            // hidden while the mode is active.
            var enable = Player.UseBonusMode(this);
            BoosterImage.gameObject.SetActive(!enable);
        }
        else
        {
            OpenDialog?.Invoke(index);
        }
    }

    public void OnFinish()
    {
        UpdateSate();
        this.BoosterImage.gameObject.SetActive(true);
    }

    public void UpdateSate()
    {
        if (GameController.Instance == null)
        {
            return;
        }

        var count = GameController.Instance.GetBooster(index);

        // A count of zero or less shows only the cooldown image; e.g. count 3 shows the text "3"
        // and hides the cooldown.
        this.CooldownImage.gameObject.SetActive(count <= 0);
        this.CountText.gameObject.SetActive(count > 0);
        this.CountText.text = count.ToString();
    }
}
