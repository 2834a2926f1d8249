/*
 * Background-music singleton that loops clips chosen by index. Play restarts only for a different
 * clip or a stopped source. Mute follows the game's sound setting every frame and before each
 * Play, and stays off without a GameController.
 */
using UnityEngine;

public class MusicController : MonoBehaviour
{
    public static MusicController Instance;

    public AudioClip[] clipList;

    private AudioSource _source;

    void Awake()
    {
        Instance = this;
        _source = GetComponent<AudioSource>();
    }

    void Update()
    {
        UpdateSound();
    }

    public void Play(int index)
    {
        UpdateSound();
        var clip = clipList[index];
        if (_source.clip == clip && _source.isPlaying)
        {
            return;
        }

        _source.clip = clip;
        _source.loop = true;
        _source.Play();
    }

    private void UpdateSound()
    {
        _source.mute = GameController.Instance != null && !GameController.Instance.IsSound;
    }
}
