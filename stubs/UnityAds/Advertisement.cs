// Stand-in for Unity Ads (UnityEngine.Advertisements), an ad service that this machine has no access to:
// Initialize makes the placements ready, and Show tells every listener that the ad started, then that it
// finished. Nothing is shown.
using System.Collections.Generic;

namespace UnityEngine.Advertisements
{
    public enum ShowResult
    {
        Failed,
        Skipped,
        Finished,
    }

    public interface IUnityAdsListener
    {
        void OnUnityAdsReady(string placementId);
        void OnUnityAdsDidError(string message);
        void OnUnityAdsDidStart(string placementId);
        void OnUnityAdsDidFinish(string placementId, ShowResult showResult);
    }

    public static class Advertisement
    {
        private static readonly List<IUnityAdsListener> listeners = new List<IUnityAdsListener>();
        private static bool initialized;

        public static void AddListener(IUnityAdsListener listener) => listeners.Add(listener);

        public static void Initialize(string gameId, bool testMode) => initialized = true;

        public static bool IsReady() => initialized;

        public static bool IsReady(string placementId) => initialized;

        public static void Show(string placementId)
        {
            foreach (var listener in listeners.ToArray())
            {
                listener.OnUnityAdsDidStart(placementId);
                listener.OnUnityAdsDidFinish(placementId, ShowResult.Finished);
            }
        }

        internal static void Reset()
        {
            listeners.Clear();
            initialized = false;
        }
    }
}
