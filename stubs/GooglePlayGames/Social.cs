// Stand-in for Google Play Games, reached through UnityEngine.Social (a sign-in and achievements service):
// the local player signs in at once, and reported achievements are logged and remembered here.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SocialPlatforms;

namespace UnityEngine.SocialPlatforms
{
    public interface ILocalUser
    {
        bool authenticated { get; }
        string userName { get; }
        void Authenticate(Action<bool> callback);
    }

    public interface IAchievement
    {
        string id { get; }
        double percentCompleted { get; }
    }
}

namespace UnityEngine
{
    public static class Social
    {
        private class LocalUser : ILocalUser
        {
            public bool authenticated { get; private set; }
            public string userName => authenticated ? "Player" : string.Empty;

            /// <summary>
            /// Sign-in always succeeds at once here with the fixed name Player, whereas the real
            /// service can fail or answer later.
            /// </summary>
            public void Authenticate(Action<bool> callback)
            {
                authenticated = true;
                callback(true);
            }
        }

        private class Achievement : IAchievement
        {
            public string id { get; set; }
            public double percentCompleted { get; set; }
        }

        private static readonly Dictionary<string, double> achievements = new Dictionary<string, double>();
        private static LocalUser user = new LocalUser();

        public static ILocalUser localUser => user;

        /// <summary>
        /// Every report succeeds here.
        /// </summary>
        public static void ReportProgress(string achievementID, double progress, Action<bool> callback)
        {
            Debug.LogFormat("Achievement {0}: {1}%", achievementID, progress);
            achievements[achievementID] = progress;
            callback(true);
        }

        public static void LoadAchievements(Action<IAchievement[]> callback) =>
            callback(achievements.Select(pair => (IAchievement)new Achievement { id = pair.Key, percentCompleted = pair.Value }).ToArray());

        internal static void Reset()
        {
            achievements.Clear();
            user = new LocalUser();
        }
    }
}
