/*
 * Runs the chapter map scene. Awake finds the active scene in GameController.ChapterList to choose
 * the music, and Start moves the camera to the island holding the next level. Each frame, holding
 * the left button drags the camera vertically within 0..maxHeight and shifts every island for
 * parallax. A release with little pointer movement is treated as a click on a level icon, chapter
 * icon or the house, and Escape returns to the room scene. Once any of these starts a scene load,
 * IsSceneLoading blocks all further input.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

public class ChapterController : MonoBehaviour
{
    public IslandController[] islandList;
    /// <summary>
    /// Upper bound on camera y for both dragging and the start shift; the lower bound is 0.
    /// </summary>
    public float maxHeight = 10;

    private Vector3 Origin;
    private Vector3 OriginMouse;
    private Vector3 Diference;
    private bool Drag;

    private bool IsSceneLoading;

    private static GameController Game => GameController.Instance;

    private void Awake()
    {
        // With no GameController the game is loaded from scratch and this scene sets up nothing
        // else.
        if (Game == null)
        {
            GameController.LoadGame();
            return;
        }

        // A scene name not found in ChapterList falls back to index 0.
        var index = 0;
        var name = SceneManager.GetActiveScene().name;
        for (int i = 0; i < Game.ChapterList.Length; i++)
        {
            if (name == Game.ChapterList[i])
            {
                index = i;
                break;
            }
        }

        // Tracks are numbered from 1, so chapter index 0 plays track 1.
        MusicController.Instance.Play(index + 1);
        Game.GooglePlay.SetSkyMap();
    }

    void Start()
    {
        if (Game == null)
        {
            return;
        }

        ShiftToNextLevel();
    }

    void Update()
    {
        if (IsSceneLoading)
        {
            return;
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            RoomController.LoadRoomScene();
            IsSceneLoading = true;
            return;
        }
        else if (Input.GetMouseButtonUp(0))
        {
            // A release within about 3.16 pixels of the press (squared distance under 10) counts
            // as a click; e.g. moving 3 pixels gives 9.
            if ((OriginMouse - Input.mousePosition).sqrMagnitude < 10)
            {
                // Origin is the world point captured at the start of the press, so the click is
                // tested where the press began.
                CheckMouseClick(Origin);
            }
        }
        else if (Input.GetMouseButton(0))
        {
            Vector3 mouseWorldPos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
            // Diference is the pointer's world offset from the camera, recomputed every frame the
            // button is held.
            Diference = mouseWorldPos - Camera.main.transform.position;

            if (!Drag)
            {
                Drag = true;
                // Origin and OriginMouse are captured only on the first held frame and kept for
                // the whole drag.
                Origin = mouseWorldPos;
                OriginMouse = Input.mousePosition;
            }
        }
        else
        {
            Drag = false;
        }

        if (Drag)
        {
            // Places the camera so the grabbed world point stays under the pointer, then locks x
            // to 0 and clamps y; e.g. with maxHeight 10, y 12 becomes 10 and y -3 becomes 0.
            var pos = Origin - Diference;
            pos.x = 0;
            pos.y = Mathf.Max(pos.y, 0);
            pos.y = Mathf.Min(pos.y, maxHeight);
            Camera.main.transform.position = pos;
            for (int i = 0; i < islandList.Length; i++)
            {
                // Each island is shifted by its position in islandList, so later islands move
                // further for the same camera height.
                islandList[i].SetShift(i);
            }

        }
    }

    private void CheckMouseClick(Vector2 mouseWorldPos)
    {
        // A zero-length raycast returns every 2D collider at the point; the first hit that is a
        // level icon, chapter icon or House decides the action.
        var hits = Physics2D.RaycastAll(mouseWorldPos, Vector2.zero);
        foreach (var hit in hits)
        {
            if (hit.transform == null)
            {
                continue;
            }

            var levelIcon = hit.transform.gameObject.GetComponent<LevelIconController>();
            if (levelIcon != null)
            {
                // IsSceneLoading takes the loader's result, so a locked or unnamed level leaves
                // input active.
                IsSceneLoading = levelIcon.LoadLevel();
                return;
            }

            var chapter = hit.transform.gameObject.GetComponent<ChapterIconController>();
            if (chapter != null)
            {
                IsSceneLoading = chapter.LoadChapter();
                return;
            }


            // The house is recognised by its GameObject name, so renaming it in the scene breaks
            // this click.
            if (hit.transform.name == "House")
            {
                IsSceneLoading = true;
                RoomController.LoadRoomScene();
                return;
            }
        }
    }

    /// <summary>
    /// Static so other scenes can call it; Game.CurrentChapter must be a valid index into
    /// ChapterList.
    /// </summary>
    public static void LoadCurrentChapterScene()
    {
        if (Game == null)
        {
            GameController.LoadGame();
            return;
        }

        SceneManager.LoadSceneAsync(Game.ChapterList[Game.CurrentChapter]);
    }

    private void ShiftToNextLevel()
    {
        var island = GetNextIsland();
        if (null == island)
        {
            return;
        }

        // Falls back to 0 when the island found is not in islandList.
        var index = 0;
        for (var i = 0; i < islandList.Length; i++)
        {
            if (island == islandList[i])
            {
                index = i;
                break;
            }
        }

        // Adds the island's camera shift to the current camera position, then clamps it the same
        // way as dragging.
        var camPos = Camera.main.transform.position + island.GetCamShift(index);
        camPos.x = 0;
        camPos.y = Mathf.Max(camPos.y, 0);
        camPos.y = Mathf.Min(camPos.y, maxHeight);
        Camera.main.transform.position = camPos;

        for (int i = 0; i < islandList.Length; i++)
        {
            islandList[i].SetShift(i);
        }
    }

    private IslandController GetNextIsland()
    {
        var levelIconController = GetNextLevel();
        if (levelIconController == null)
        {
            return null;
        }

        return levelIconController.gameObject.GetComponentInParent<IslandController>();
    }

    private LevelIconController GetNextLevel()
    {
        var levelIconList = gameObject.GetComponentsInChildren<LevelIconController>();
        // The next level is the icon whose LevelIndex equals CompleteCount; with no match this
        // returns null and the camera stays put.
        return levelIconList.FirstOrDefault(levelIcon => Game.CompleteCount == levelIcon.LevelIndex);
    }
}
