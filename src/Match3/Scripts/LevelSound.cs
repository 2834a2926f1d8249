/*
 * Singleton that plays one-shot sound effects, one public method per game event. Each of them goes
 * through Play, which stays silent while the game's sound setting is off and plays when no
 * GameController exists. PlayOneShot does not stop an earlier clip, so effects can overlap.
 */
using UnityEngine;

public class LevelSound : MonoBehaviour
{
    public static LevelSound instance;

    public AudioClip gameWinClip;
    public AudioClip gameLoseClip;
    public AudioClip matchClip;
    public AudioClip resortingClip;
    public AudioClip hammerClip;
    public AudioClip addCrossClip;
    public AudioClip doubleStrippedClip;
    public AudioClip doubleBombClip;
    public AudioClip superRainbowClip;
    public AudioClip doubleRainbowClip;

    private AudioSource _source;

    void Awake()
    {
        instance = this;
        _source = GetComponent<AudioSource>();
    }

    public void GameWin()
    {
        Play(gameWinClip);
    }

    public void GameLose()
    {
        Play(gameLoseClip);
    }

    public void Match(int comboCount)
    {
        Play(matchClip);
    }

    public void Resorting()
    {
        Play(resortingClip);
    }

    public void Hammer()
    {
        Play(hammerClip);
    }

    public void AddCross()
    {
        Play(addCrossClip);
    }

    public void DoubleStripped()
    {
        Play(doubleStrippedClip);
    }

    public void DoubleBomb()
    {
        Play(doubleBombClip);
    }

    public void SuperRainbow()
    {
        Play(superRainbowClip);
    }

    public void DoubleRainbow()
    {
        Play(doubleRainbowClip);
    }

    private void Play(AudioClip clip)
    {
        if (GameController.Instance != null && !GameController.Instance.IsSound)
        {
            return;
        }

        // The sound setting is checked once per call and the source's mute flag is left alone, so
        // a clip already playing is not cut off when sound is turned off.
        _source.PlayOneShot(clip);
    }
}
