/*
 * Controls the shop scene. Tapping an item opens the sheep chat with its text, and a second tap on
 * the same item starts the store purchase. _isPurchased keeps that second tap from starting the
 * purchase more than once. Purchase callbacks are installed on enable and removed on disable. A
 * successful purchase credits the hardPrice of the child IAPItem whose key matches the product id.
 * Escape, the flower button or a tap on ShopSheep return to the room scene.
 */
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class IAPController : MonoBehaviour
{
    public Button SheepChat;
    public Button FlowerButton;
    public Text StarText;

    private const string SceneName = "IAPScene";
    private bool IsSceneLoading;

    private Vector3 _mouseClickPos;
    /// <summary>
    /// The item tapped last; tapping a different item replaces it and resets _isPurchased.
    /// </summary>
    private IAPItem _lasItem;
    /// <summary>
    /// Set once Buy starts for _lasItem. Only a failure clears it, so after a success the same item
    /// cannot be bought again until another item is tapped.
    /// </summary>
    private bool _isPurchased;

    private void Start()
    {
        // With no GameController the buttons are never wired and the game is loaded instead.
        if (GameController.Instance == null)
        {
            GameController.LoadGame();
            return;
        }

        FlowerButton.onClick.AddListener(BackToRoomScene);
        StarText.text = GameController.Instance.TotalHard.ToString();
        SheepChat.onClick.AddListener(OnClickChat);
        SheepChat.GetComponentInChildren<Text>().text = LocalizationManager.Localize("Iap.Welcome");
    }

    private void Update()
    {
        if (IsSceneLoading)
        {
            return;
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            BackToRoomScene();
        }
        else if (Input.GetMouseButtonDown(0))
        {
            _mouseClickPos = Input.mousePosition;
        }
        //Если отпустили левую кнопку мыши START
        else if (Input.GetMouseButtonUp(0))
        {
            // A release within 10 pixels of the press (squared distance under 100) counts as a
            // tap.
            if ((Input.mousePosition - _mouseClickPos).sqrMagnitude < 100)
            {
                var mouseWorldPos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
                CheckMouseClick(mouseWorldPos);
            }
        }
    }

    private void OnEnable()
    {
        if (GameController.Instance != null)
        {
            // Both handlers are set unconditionally, replacing whatever other screens had
            // assigned.
            GameController.Instance.Purchase.OnFail = OnFail;
            GameController.Instance.Purchase.OnSuccess = OnSuccess;
        }
    }

    private void OnDisable()
    {
        if (GameController.Instance != null)
        {
            GameController.Instance.Purchase.OnFail = null;
            GameController.Instance.Purchase.OnSuccess = null;
        }
    }

    private void CheckMouseClick(Vector2 mouseWorldPos)
    {
        var hits = Physics2D.RaycastAll(mouseWorldPos, Vector2.zero);
        foreach (var hit in hits)
        {
            if (hit.transform == null)
            {
                continue;
            }

            var boxCollider = hit.transform.gameObject.GetComponent<BoxCollider2D>();
            if (boxCollider == null)
            {
                // Hits without a BoxCollider2D are skipped and the next hit is tried.
                continue;
            }

            if (boxCollider.gameObject.name == "ShopSheep")
            {
                BackToRoomScene();
                return;
            }

            var iapItem = hit.transform.gameObject.GetComponent<IAPItem>();
            if (iapItem == null)
            {
                // A box-collider hit that is not an item ends the search, leaving later hits
                // unchecked.
                return;
            }

            SheepChat.gameObject.SetActive(true);
            if (_lasItem != iapItem)
            {
                _lasItem = iapItem;
                _isPurchased = false;
                SheepChat.GetComponentInChildren<Text>().text = iapItem.ChatText;
            }
            else if (!_isPurchased)
            {
                _isPurchased = true;
                // The result arrives later through OnSuccess or OnFail.
                GameController.Instance.Purchase.Buy(iapItem.iapGoogleKey);
            }

            // Only the first matching item is handled.
            return;
        }
    }

    public static bool LoadShopScene()
    {
        // The shop opens only once the store is initialized; false tells the caller nothing was
        // loaded.
        if (!GameController.Instance.Purchase.IsReady)
        {
            return false;
        }
        Debug.LogFormat("LoadShopScene");
        SceneManager.LoadSceneAsync(SceneName);
        return true;
    }

    private void OnClickChat()
    {
        SheepChat.gameObject.SetActive(false);
    }

    private void BuyHard(int hardPrice)
    {
        GameController.Instance.BuyHard(hardPrice);
        StarText.text = GameController.Instance.TotalHard.ToString();
    }

    private void BackToRoomScene()
    {
        IsSceneLoading = true;
        RoomController.LoadRoomScene();
    }

    private void OnFail(string productId)
    {
        _isPurchased = false;
        SheepChat.GetComponentInChildren<Text>().text = LocalizationManager.Localize("Iap.Fail");
    }

    private void OnSuccess(string productId)
    {
        SheepChat.GetComponentInChildren<Text>().text = LocalizationManager.Localize("Iap.Sucess");
        // The item is looked up among this object's children by key, so a product with no item
        // here credits nothing.
        var item = gameObject.GetComponentsInChildren<IAPItem>().FirstOrDefault(iapItem => iapItem.iapGoogleKey == productId);

        if (null != item)
        {
            BuyHard(item.hardPrice);
        }
    }
}
