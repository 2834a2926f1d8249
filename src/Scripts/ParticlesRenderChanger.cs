/*
 * On start, visits its own transform and every descendant recursively, moving each
 * ParticleSystem's renderer onto the "Particles" sorting layer.
 */
using UnityEngine;

public class ParticlesRenderChanger : MonoBehaviour
{
    private void Start()
    {
        SetAllRender(transform);
    }

    void SetAllRender(Transform obj)
    {
        if (null == obj) return;
        if (null != obj.GetComponent<ParticleSystem>())
        {
            obj.GetComponent<ParticleSystem>().GetComponent<Renderer>().sortingLayerName = "Particles";
        }

        int childrenCount = obj.childCount;
        for (int i = 0; i < childrenCount; ++i)
        {
            SetAllRender(obj.GetChild(i));
        }
    }
}
