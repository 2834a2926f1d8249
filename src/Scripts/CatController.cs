/*
 * Shows a cat's speech bubble with one line chosen from the game progress held by the
 * GameController singleton, and remembers for each cat what it last reacted to. The state of all
 * cats is one static array, loaded once from PlayerPrefs as JSON and indexed by each cat's
 * chapterIndex. It is written back after every bubble. Start hides cats of chapters not yet
 * reached and opens the bubble only for the current chapter's cat. Pointer callbacks toggle a
 * smile animation and reopen the bubble on release.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Assets.SimpleLocalization;

public class CatController : MonoBehaviour
{
    [SerializeField]
    public int chapterIndex;
    [SerializeField]
    private Button CatChat = null;
    private Text catText;
    private Animator catAnimator;

    /// <summary>
    /// JsonUtility serializes objects, not top-level arrays, so the per-cat records travel inside
    /// this struct.
    /// </summary>
    [System.Serializable]
    private struct StateSaveList
    {
        [System.Serializable]
        public struct StateSave
        {
            public bool secondShow;
            public int lastShopCount;
            public int lastChapter;
            public int lastHardCount;
        }
        public StateSave[] catList;
    }

    private const string saveKey = "CatStateListKey";

    /// <summary>
    /// Each of these properties reads or writes the record at chapterIndex, so chapterIndex must be
    /// below catNumber and Load must have filled catList first.
    /// </summary>
    private bool SecondShow
    {
        get { return data.catList[chapterIndex].secondShow; }
        set { data.catList[chapterIndex].secondShow = value; }
    }
    private int LastShopCount
    {
        get { return data.catList[chapterIndex].lastShopCount; }
        set { data.catList[chapterIndex].lastShopCount = value; }
    }
    private int LastChapter
    {
        get { return data.catList[chapterIndex].lastChapter; }
        set { data.catList[chapterIndex].lastChapter = value; }
    }
    private int LastHardCount
    {
        get { return data.catList[chapterIndex].lastHardCount; }
        set { data.catList[chapterIndex].lastHardCount = value; }
    }

    /// <summary>
    /// Fixed length of the saved array; Load ignores a stored list of any other length.
    /// </summary>
    const int catNumber = 5;
    public string[] helloList = new string[]
    {
        @"Я - Барсик! =^_^=",
        @"Мяу! Привет умнице справа =^_^=",
        @"Мяу! Привет чудику слева =^_^=",
        @"Мяу! Привет игрунья слева =^_^=",
        @"Мяу! Привет красавчик справа =^_^=",
    };
    public string firstShowText = "Доброе утро! Нажми на карту, чтобы играть!";
    public string navigateShowText = @"Поробуй! Пролистай пальцем влево-вправо, осмотри комнату.";
    public string shopShowText = @"Чудесно! Нажми на картинку с цветами справа - попадешь в лавку.";
    public string[] hintBuyHardText = new string[] { @"Нажми на сундук с монетками и попадешь в бонусную лавку!"};
    public string[] hintMoreHardText = new string[] { @"Купи золотых монеток. С бонусами играть - веселее!"};
    public string[] afterShopBuyText = new string[] { @"Милая покупка! ^_^ Мур-мур-мур!" };
    public string[] afterHardBuyText = new string[] { @"Новых {0} монеток. Блеск!" };
    public string[] hintPlayText = new string[] { @"Играй, чтобы заработать недостающие цветы в магазине." };

    /// <summary>
    /// Static, so every cat and every reload of the scene share one copy; once it is filled, later
    /// Load calls leave it untouched.
    /// </summary>
    static StateSaveList data;

    void Awake()
    {
        CatChat.onClick.AddListener(OnClickChat);
        catText = CatChat.GetComponentInChildren<Text>();
        catAnimator = GetComponent<Animator>();
    }

    void Start()
    {
        // Without the GameController singleton, or for a chapter not yet reached, the cat and its
        // bubble are both hidden and the state is never loaded.
        if (null == GameController.Instance)
        {
            gameObject.SetActive(false);
            CatChat.gameObject.SetActive(false);
            return;
        }
        if ( chapterIndex > GameController.Instance.CurrentChapter)
        {
            gameObject.SetActive(false);
            CatChat.gameObject.SetActive(false);
            return;
        }
        // Load must run before ShowChat because the state properties index into data.catList.
        Load();
        if (chapterIndex == GameController.Instance.CurrentChapter )
        {
            ShowChat();
        }
        else
        {
            CatChat.gameObject.SetActive(false);
        }
    }

    private void OnClickChat()
    {
        CatChat.gameObject.SetActive(false);
    }
    public void OnColliderDown()
    {
        catAnimator.SetBool("IsSmile", true);
    }
    public void OutCollider()
    {
        catAnimator.SetBool("IsSmile", false);
    }
    public void OnColliderUp()
    {
        ShowChat();
    }

    /// <summary>
    /// Takes the first case that matches, in priority order: first show ever, newly bought gold
    /// coins, new shop items, a newly reached chapter, all stars collected, early game, no coins
    /// bought, none left, otherwise a play hint. Each "last" counter is raised to the current value
    /// so that a reaction fires only once. For example, CompleteHard 5 with LastHardCount 2 formats
    /// the coin line with 3 and stores 5. The result is saved at once.
    /// </summary>
    private void ShowChat()
    {
        if (!SecondShow)
        {
            catText.text = LocalizationManager.Localize(firstShowText);
            SecondShow = true;
        }
        else if (GameController.Instance.CompleteHard > LastHardCount)
        {
            catText.text = string.Format(GetRnd(afterHardBuyText), GameController.Instance.CompleteHard - LastHardCount);
            LastHardCount = GameController.Instance.CompleteHard;
        }
        else if (GameController.Instance.ShopItemCount > LastShopCount)
        {
            catText.text = GetRnd(afterShopBuyText);
            LastShopCount = GameController.Instance.ShopItemCount;
        }
        else if (LastChapter < GameController.Instance.CurrentChapter)
        {
            LastChapter = GameController.Instance.CurrentChapter;
            // helloList is indexed by chapter number, so it needs an entry for every value
            // CurrentChapter can return.
            catText.text = LocalizationManager.Localize(helloList[LastChapter]);
        }
        else if (GameController.Instance.CompleteStar == GameController.Instance.TotalStar
            && GameController.Instance.TotalStar > 1)
        {
            // Reached only when no earned star has been spent (TotalStar equals CompleteStar) and
            // more than one star exists.
            catText.text = LocalizationManager.Localize(shopShowText);
        }
        else if (GameController.Instance.CompleteStar <= 3)
        {
            catText.text = LocalizationManager.Localize(navigateShowText);
        }
        else if (GameController.Instance.CompleteHard <= 0)
        {
            catText.text = GetRnd(hintBuyHardText);
        }
        else if (GameController.Instance.TotalHard <= 0)
        {
            catText.text = GetRnd(hintMoreHardText);
        }
        else
        {
            catText.text = GetRnd(hintPlayText);
        }
        CatChat.gameObject.SetActive(true);
        Save();
    }

    /// <summary>
    /// The integer Random.Range excludes its upper bound, so any index from 0 to Length-1 can be
    /// picked; the array must not be empty.
    /// </summary>
    string GetRnd(string[] strList)
    {
        return LocalizationManager.Localize(strList[Random.Range(0, strList.Length)]);
    }

    /// <summary>
    /// Creates a zeroed array of catNumber records before reading, so a missing save or one of the
    /// wrong length leaves every cat in its first-show state.
    /// </summary>
    private void Load()
    {
        if(data.catList != null )
        {
            return;
        }

        data.catList = new StateSaveList.StateSave[catNumber];

        string jsonStr = PlayerPrefs.GetString(saveKey, string.Empty);
        if (string.IsNullOrEmpty(jsonStr))
        {
            return;
        }

        StateSaveList jsonList = JsonUtility.FromJson<StateSaveList>(jsonStr);
        if (jsonList.catList.Length == catNumber)
        {
            data = jsonList;
        }
    }

    /// <summary>
    /// Replaces the bubble text directly, without changing saved state or visibility.
    /// </summary>
    public void Say(string message)
    {
        catText.text = message;
    }

    private void Save()
    {
        string jsonStr = JsonUtility.ToJson(data);
        PlayerPrefs.SetString(saveKey, jsonStr);
    }
}
