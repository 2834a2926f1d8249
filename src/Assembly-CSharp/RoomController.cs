/*
 * Turns taps in the room scene into actions. A press on a cat goes to that cat, and dragging off
 * it cancels the press. Releasing over objects named Map or Chest loads the chapter or shop scene.
 * GetHits casts a zero-length 2D ray at the pointer's world point, so it returns every collider
 * under it. Start hands over to GameController.LoadGame when no game instance exists yet.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

public class RoomController : MonoBehaviour
{
    private const string SceneName = "RoomScene";
    private const string MapName = "Map";
    private const string ChestName = "Chest";

    private CatController _pressedCat;
    private bool IsSceneLoading;

    private void Start()
    {
        if (GameController.Instance == null)
        {
            GameController.LoadGame();
            return;
        }

        MusicController.Instance.Play(0);
    }

    private void Update()
    {
        // Once a load has begun, input is ignored, so a second tap cannot start another one.
        if (IsSceneLoading)
        {
            return;
        }

        if (Input.GetMouseButtonDown(0))
        {
            // Only the first hit carrying a CatController counts, so with overlapping cats the
            // order RaycastAll returns decides which one is pressed.
            _pressedCat = GetHits().Select(hit => hit.GetComponent<CatController>()).FirstOrDefault(cat => cat != null);
            if (_pressedCat != null)
            {
                _pressedCat.OnColliderDown();
            }
        }
        else if (Input.GetMouseButtonUp(0))
        {
            CheckMouseUp();
        }
        else if (Input.GetMouseButton(0) && _pressedCat != null && !GetHits().Contains(_pressedCat.transform))
        {
            // The button is still held but the pointer has left the pressed cat, so the press is
            // cancelled and the later release will not reach that cat.
            _pressedCat.OutCollider();
            _pressedCat = null;
        }
    }

    private void CheckMouseUp()
    {
        var hits = GetHits();
        var cat = _pressedCat;
        // The press is cleared before any branch runs, so every release ends it.
        _pressedCat = null;
        if (cat != null)
        {
            // A release over the same cat completes its tap and returns, so a Map or Chest under
            // that cat is not opened by the same release.
            if (hits.Any(hit => hit.GetComponent<CatController>() == cat))
            {
                cat.OnColliderUp();
                return;
            }
            cat.OutCollider();
        }

        foreach (var hit in hits)
        {
            if (hit.name == MapName)
            {
                IsSceneLoading = true;
                ChapterController.LoadCurrentChapterScene();
                return;
            }

            if (hit.name == ChestName)
            {
                // The flag takes LoadShopScene's result, so when that returns false, taps keep
                // being handled.
                IsSceneLoading = IAPController.LoadShopScene();
                return;
            }
        }
    }

    private Transform[] GetHits()
    {
        var mouseWorldPos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
        return Physics2D.RaycastAll(mouseWorldPos, Vector2.zero)
            .Select(hit => hit.transform)
            .Where(hit => hit != null)
            .ToArray();
    }

    public static void LoadRoomScene()
    {
        Debug.LogFormat("LoadRoomScene");
        SceneManager.LoadSceneAsync(SceneName);
    }
}
