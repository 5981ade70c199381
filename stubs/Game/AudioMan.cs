// Stand-in for the game's AudioMan (game): the audio singleton and its mixer groups.
using UnityEngine;
using UnityEngine.Audio;

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;

    public AudioMixerGroup m_ambientMixer;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }
}
