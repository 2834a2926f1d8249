/*
 * Moves an island with the camera for a parallax effect, measured from its position at Awake.
 */
using UnityEngine;

public class IslandController : MonoBehaviour
{
    private Vector3 Origin;

    void Awake()
    {
        Origin = transform.position;
    }

    public void SetShift(int index)
    {
        var camPos = Camera.main.transform.position;
        camPos.z = 0;
        camPos.x = 0;
        // The offset grows with index; e.g. index 0 never moves, and index 2 at camera y 5 moves
        // up 1 unit.
        transform.position = Origin + camPos * 0.1f * index;
    }

    public Vector3 GetCamShift(int index)
    {
        // Scales the start position and keeps only y; e.g. Origin.y 20 at index 1 gives a shift of
        // 22.
        var pos = Origin * (1 + 0.1f * index);
        pos.x = 0;
        pos.z = 0;
        return pos;
    }
}
