/*
 * Wraps the Unity Ads rewarded placement. On Awake it registers itself as the ads listener and
 * initializes the SDK. ShowReward then stores a caller's callback and shows the placement. When
 * the SDK reports that the show finished, the callback runs only for a fully watched ad. The
 * stored callback is cleared for every result, so each callback fires at most once.
 */
using System;
using UnityEngine;
using UnityEngine.Advertisements;

public class AdsController: MonoBehaviour, IUnityAdsListener
{
    #region DATA

    private string gameId = "YOUR_GAME_ID";
    private string myPlacementId = "rewardedVideo";
    private bool testMode = false;

    #endregion

    /// <summary>
    /// Only one reward callback is pending at a time; a second ShowReward before the first finishes
    /// replaces it.
    /// </summary>
    private Action OnAdsReward;

    public bool IsReady => Advertisement.IsReady(myPlacementId);

    void Awake()
    {
        Advertisement.AddListener(this);
        Advertisement.Initialize(gameId, testMode);
        Debug.Log(string.Format("Ads Initialize {0}",Advertisement.IsReady()));
    }

    #region ADS
    public void ShowReward(Action callback)
    {
        OnAdsReward = callback;
        Advertisement.Show(myPlacementId);
    }

    /// <summary>
    /// placementId is not compared, so a finish report for any placement settles the pending
    /// callback.
    /// </summary>
    public void OnUnityAdsDidFinish(string placementId, ShowResult showResult)
    {
        // Define conditional logic for each ad completion status:
        if (showResult == ShowResult.Finished)
        {
            // Reward the user for watching the ad to completion.
            OnAdsReward?.Invoke();
        }
        else if (showResult == ShowResult.Skipped)
        {
            // Do not reward the user for skipping the ad.
            Debug.Log("Do not reward the user for skipping the ad.");
        }
        else if (showResult == ShowResult.Failed)
        {
            Debug.LogWarning("The ad did not finish due to an error.");
        }

        // Cleared after every result, so a later finish cannot re-grant the reward from an earlier
        // show.
        OnAdsReward = null;
    }

    public void OnUnityAdsReady(string placementId)
    {
        Debug.Log("OnUnityAdsReady " + placementId);
    }

    public void OnUnityAdsDidError(string message)
    {
        Debug.Log("OnUnityAdsDidError " + message);
    }

    public void OnUnityAdsDidStart(string placementId)
    {

    }
    #endregion
}
