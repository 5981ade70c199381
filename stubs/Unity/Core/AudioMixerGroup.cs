// Stand-in for UnityEngine.Audio.AudioMixerGroup (engine): an output group for AudioSource.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
