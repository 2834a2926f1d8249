/*
 * Keeps the player's whole save in one struct and stores it in PlayerPrefs as JSON: stars and
 * scores per level, spendable and earned stars, shop items, bought coins and timed boosters. It is
 * reached through the static Instance set in Awake. Awake loads the save and keeps the object
 * across scene changes; Start then opens the room scene. Each method that changes the save writes
 * it immediately, and several also report milestones to the GooglePlay component. Boosters are
 * stored as entries whose timestamp marks their last use: an entry older than a day is ready, and
 * using it restamps it to now.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.SceneManagement;

public class GameController : MonoBehaviour
{
    /// <summary>
    /// Levels per chapter; CurrentChapter divides the number of recorded levels by this.
    /// </summary>
    public const int levelInChapter = 20;
    public static GameController Instance;

    [SerializeField]
    public IAPPurchaser Purchase;

    [SerializeField]
    public GooglePlayController GooglePlay;

    [SerializeField]
    public AdsController RewardAds;

    public enum BonusType
    {
        Hammer,
        Chest,
        Resort,
    }


    public string[] LevelList;
    public string[] ChapterList;

    [System.Serializable]
    public struct PlayerSave
    {

        /// <summary>
        /// One owned booster charge. Only timeTicks is serialized, and time is rebuilt from it on
        /// every access.
        /// </summary>
        [System.Serializable]
        public struct BonusSave
        {
            public BonusType bonus;
            public long timeTicks;
            public DateTime time { get { return new DateTime(timeTicks); } set { timeTicks = value.Ticks; } }
        }
        /// <summary>
        /// Stored as ticks because JsonUtility does not serialize DateTime; FirstLogin wraps the
        /// value.
        /// </summary>
        public long FirstLoginTicks;
        public DateTime FirstLogin { get { return new DateTime(FirstLoginTicks); } set { FirstLoginTicks = value.Ticks; } }
        /// <summary>
        /// ProgressList and ScoreList run parallel to LevelList by index: entry i holds the best
        /// stars and the matching score for level i. Their length is the number of levels recorded
        /// so far.
        /// </summary>
        public List<int> ProgressList;
        public List<int> ScoreList;
        public List<string> ShopList;
        public List<BonusSave> BonusList;
        /// <summary>
        /// totalStar is the spendable balance and goes down in BuyItem; completeStar only grows, so
        /// the two differ by the stars spent.
        /// </summary>
        public int totalStar;
        public int completeStar;

        /// <summary>
        /// buyHard counts every coin ever bought; totalHard is the balance that boosters and free
        /// turns spend.
        /// </summary>
        public int buyHard;
        public int totalHard;

        public bool soundSwitch;
    }

    const string saveKey = "GameSaveKey";
    PlayerSave _save;



    public int CompleteHard
    {
        get { return _save.buyHard; }
    }

    public int TotalHard
    {
        get { return _save.totalHard; }
    }

    public int TotalStar
    {
        get { return _save.totalStar; }
    }

    public int CompleteStar
    {
        get { return _save.completeStar; }
    }

    public int CompleteCount
    {
        get { return _save.ProgressList.Count; }
    }

    /// <summary>
    /// For example, 45 recorded levels give 45/20 = 2, capped at the last chapter index.
    /// </summary>
    public int CurrentChapter
    {
        get { return Mathf.Min(CompleteCount / levelInChapter, ChapterList.Length - 1); }
    }


    public int ShopItemCount
    {
        get { return _save.ShopList.Count; }
    }

    public bool IsSound
    {
        get { return _save.soundSwitch; }
    }


    void Awake()
    {
        Instance = this;
        DontDestroyOnLoad(this);

        // Seeds Unity's random generator from the current millisecond, a value from 0 to 999.
        UnityEngine.Random.InitState(System.DateTime.Now.Millisecond);
        // -1 is SleepTimeout.NeverSleep, which keeps the screen on.
        Screen.sleepTimeout = -1;
        Load();
    }


    private void Start()
    {
        if (null == Instance)
            return;

        RoomController.LoadRoomScene();
    }

    /// <summary>
    /// Walks LevelList, appending zero entries until the lists reach the matched level, then keeps
    /// the better star count. With 2 levels recorded, finishing the level at index 3 appends
    /// entries 2 and 3. Raising a level from 1 to 3 stars adds 2 to both star totals. A name not
    /// found in LevelList pads the lists to full length. The save is written even if nothing
    /// changed.
    /// </summary>
    public void SaveProgress(string levelName, int star, int score)
    {
        for (int i = 0; i < LevelList.Length; i++)
        {
            if (CompleteCount < i + 1)
            {
                _save.ProgressList.Add(0);
                _save.ScoreList.Add(0);
            }
            if (levelName == LevelList[i])
            {
                var lastStar = _save.ProgressList[i];
                if (star > lastStar)
                {
                    _save.ProgressList[i] = star;
                    _save.ScoreList[i] = score;
                    _save.totalStar += star - lastStar;
                    _save.completeStar += star - lastStar;
                }
                break;
            }
        }
        Save();

        // Chapter 0 reports the first-level milestone; later chapters report the chapter
        // milestone.
        if (CurrentChapter <= 0)
        {
            GooglePlay.SetFirstLevel();
        }
        else
        {
            GooglePlay.SetChapterComplete();
        }
    }

    /// <summary>
    /// Only recorded indexes are searched, so a level never played gives 0.
    /// </summary>
    public int LoadStar(string levelName)
    {
        for (int i = 0; i < _save.ProgressList.Count; i++)
        {
            if (levelName == LevelList[i])
            {
                return _save.ProgressList[i];
            }
        }
        return 0;
    }

    public int LoadScore(string levelName)
    {
        for (int i = 0; i < _save.ProgressList.Count; i++)
        {
            if (levelName == LevelList[i])
            {
                return _save.ScoreList[i];
            }
        }
        return 0;
    }

    /// <summary>
    /// Returns 0 for levels beyond the next open one, 1 for the next open level or any level with
    /// under 3 stars, and 2 for 3 stars. With 5 levels recorded, index 5 gives 1 and index 6 gives
    /// 0.
    /// </summary>
    public int GetState(int levelIndex)
    {
        if (CompleteCount < levelIndex)
        {
            return 0;
        }
        else if (CompleteCount == levelIndex)
        {
            return 1;
        }
        else
        {
            if (_save.ProgressList[levelIndex] < 3)
            {
                return 1;
            }
            return 2;
        }
    }

    public bool HasItem(string itemName)
    {
        return _save.ShopList.Contains(itemName);
    }

    /// <summary>
    /// An item already owned returns true without charging; otherwise starPrice is taken from the
    /// spendable stars.
    /// </summary>
    public bool BuyItem(string itemName, int starPrice)
    {
        if (_save.ShopList.Contains(itemName))
        {
            return true;
        }

        if (_save.totalStar < starPrice)
        {
            return false;
        }

        _save.totalStar -= starPrice;
        _save.ShopList.Add(itemName);

        Save();

        GooglePlay.SetShopPurchase();
        return true;
    }

    public static void LoadGame()
    {
        Debug.LogFormat("LoadGame");
        SceneManager.LoadSceneAsync("LoadScene");
    }

    /// <summary>
    /// Counts ready charges: one for a pending ad reward of this type, plus each stored entry last
    /// used more than a day ago. A save loaded without the list gets an empty one.
    /// </summary>
    public int GetBooster(BonusType bonus)
    {
        var count = 0;
        if (_adsComplete && _adsBonusType == bonus)
        {
            ++count;
        }
        if (_save.BonusList == null)
        {
            _save.BonusList = new List<PlayerSave.BonusSave>(1);
            return count;
        }


        var prevDay = DateTime.UtcNow.AddDays(-1);
        var localBonusList = _save.BonusList.Where(item => item.bonus == bonus);
        count += localBonusList.Count(item => item.time < prevDay);


        return count;
    }

    /// <summary>
    /// Returns localized status text. When entries exist, the timing uses the most recently used
    /// one. If even that entry is over a day old, all are ready. Otherwise the text gets the entry
    /// count and the hours until that entry recharges; one used 6 hours ago gives 18.
    /// </summary>
    public string GetNextTime(BonusType bonus)
    {
        if (_save.BonusList == null)
        {
            _save.BonusList = new List<PlayerSave.BonusSave>(1);
            return LocalizationManager.Localize("Game.Booster.old");
        }
        var localBonusList = _save.BonusList.Where(item => item.bonus == bonus);
        // The filter keeps only matching entries, so this is true only when there are none.
        if (localBonusList.All(item => item.bonus != bonus))
        {
            return LocalizationManager.Localize("Game.Booster.empty");
        }
        var maxTime = localBonusList.Select(item => item.time).Max();
        var currentTime = DateTime.UtcNow.AddDays(-1);
        if (maxTime <= currentTime)
        {
            return LocalizationManager.Localize("Game.Booster.ready");
        }
        return string.Format( LocalizationManager.Localize("Game.Booster.time")
            , _save.BonusList.Count(item => item.bonus == bonus)
            , (maxTime.AddDays(1) - DateTime.UtcNow).TotalHours );
    }

    public void BuyHard(int value)
    {
        _save.buyHard += value;
        _save.totalHard += value;
        Save();

        GooglePlay.SetCoinPurchase();
    }

    public bool BuyBooster(BonusType bonus)
    {
        if (_save.totalHard <= 0)
        {
            return false;
        }
        // Backdated two days, so a new charge is ready at once.
        _save.BonusList.Add(new PlayerSave.BonusSave { bonus = bonus, time = DateTime.UtcNow.AddDays(-2) });
        _save.totalHard -= 1;

        Save();
        return true;
    }

    /// <summary>
    /// A single ad reward that is never saved. GetBooster counts it, and the next UseBooster of the
    /// same type consumes it; a later AdsBooster call overwrites the type.
    /// </summary>
    bool _adsComplete = false;
    BonusType _adsBonusType = BonusType.Hammer;
    public bool AdsBooster(BonusType bonus)
    {
        _adsComplete = true;
        _adsBonusType = bonus;
        return true;
    }



    /// <summary>
    /// Uses the ad reward first. Otherwise it restamps the first ready stored entry of this type to
    /// now, making it unavailable for a day. Returns false, saving nothing, when none is ready.
    /// </summary>
    public bool UseBooster(BonusType bonus)
    {
        if (_adsComplete && _adsBonusType == bonus)
        {
            _adsComplete = false;
            return true;
        }

        bool complete = true;
        DateTime lastTime = DateTime.UtcNow.AddDays(-1);
        for (int i = 0; i < _save.BonusList.Count; i++)
        {
            if (_save.BonusList[i].bonus == bonus
                && _save.BonusList[i].time < lastTime)
            {
                PlayerSave.BonusSave item = _save.BonusList[i];
                item.time = DateTime.UtcNow;
                _save.BonusList[i] = item;
                complete = false;
                break;
            }
        }
        if (complete)
        {
            return false;
        }
        Save();
        return true;
    }

    public bool BuyFreeTurn()
    {
        if (_save.totalHard <= 0)
        {
            return false;
        }
        _save.totalHard--;
        Save();

        GooglePlay.SetUntimitedTurns();

        return true;
    }

    public void SwitchSound()
    {
        _save.soundSwitch = !_save.soundSwitch;
        Save();
    }

    /// <summary>
    /// With no save, fresh lists are created and sound is on. A loaded save with zero
    /// FirstLoginTicks gets the current time. The second-day milestone fires when exactly one whole
    /// day has passed since first login: 30 hours counts, 50 does not.
    /// </summary>
    void Load()
    {
        string jsonStr = PlayerPrefs.GetString(saveKey, string.Empty);
        if (!string.IsNullOrEmpty(jsonStr))
        {
            _save = JsonUtility.FromJson<PlayerSave>(jsonStr);
            if (DateTime.MinValue == _save.FirstLogin)
            {
                _save.FirstLogin = System.DateTime.Now;
            }
            else if (System.DateTime.Now.Subtract(_save.FirstLogin).Days == 1)
            {
                GooglePlay.SetSecondDay();
            }
        }
        else
        {
            _save = new PlayerSave
            {
                FirstLogin = System.DateTime.Now,
                ProgressList = new List<int>(LevelList.Length),
                ScoreList = new List<int>(LevelList.Length),
                ShopList = new List<string>(1),
                BonusList = new List<PlayerSave.BonusSave>(3),

                soundSwitch = true,
            };
        }
    }

    void Save()
    {
        string jsonStr = JsonUtility.ToJson(_save);
        PlayerPrefs.SetString(saveKey, jsonStr);
    }
}
