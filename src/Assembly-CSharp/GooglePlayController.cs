/*
 * Signs the local player in to the social platform when the component wakes, and gives one public
 * method per achievement. Each of those methods sends its achievement's fixed id through the
 * shared Report helper. A report is not held back until sign-in has answered. A failed report only
 * writes a warning and is not sent again.
 */
using UnityEngine;

public class GooglePlayController : MonoBehaviour
{
    private const string SkyMapAchievement = "achievement_sky_map";
    private const string FirstLevelAchievement = "achievement_first_level";
    private const string ChapterCompleteAchievement = "achievement_chapter_complete";
    private const string ShopPurchaseAchievement = "achievement_shop_purchase";
    private const string CoinPurchaseAchievement = "achievement_coin_purchase";
    private const string UnlimitedTurnsAchievement = "achievement_unlimited_turns";
    private const string SecondDayAchievement = "achievement_second_day";
    private const string DoubleBombAchievement = "achievement_double_bomb";
    private const string DoubleRainbowAchievement = "achievement_double_rainbow";

    void Awake()
    {
        // Authenticate answers through the callback, so the log line is written whenever the
        // platform replies, with whatever user name it holds at that moment.
        Social.localUser.Authenticate(success =>
        {
            Debug.LogFormat("GooglePlay Authenticate {0}: {1}", success, Social.localUser.userName);
        });
    }

    public void SetSkyMap()
    {
        Report(SkyMapAchievement);
    }

    public void SetFirstLevel()
    {
        Report(FirstLevelAchievement);
    }

    public void SetChapterComplete()
    {
        Report(ChapterCompleteAchievement);
    }

    public void SetShopPurchase()
    {
        Report(ShopPurchaseAchievement);
    }

    public void SetCoinPurchase()
    {
        Report(CoinPurchaseAchievement);
    }

    public void SetUntimitedTurns()
    {
        Report(UnlimitedTurnsAchievement);
    }

    public void SetSecondDay()
    {
        Report(SecondDayAchievement);
    }

    public void SetDoubleBombCombo()
    {
        Report(DoubleBombAchievement);
    }

    public void SetDoubleRainbowCombo()
    {
        Report(DoubleRainbowAchievement);
    }

    private void Report(string achievementId)
    {
        // ReportProgress measures progress from 0 to 100, so 100.0 marks the achievement complete
        // in one call. Calling it again for the same id sends the same value again.
        Social.ReportProgress(achievementId, 100.0, success =>
        {
            if (!success)
            {
                // The lambda captures achievementId, so the warning names the achievement whose
                // own report failed.
                Debug.LogWarning(string.Format("ReportProgress {0} failed", achievementId));
            }
        });
    }
}
