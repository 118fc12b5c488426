// Stand-in for Unity's audio: clips and sources keep their settings and play nothing.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool loop { get; set; }
        /// <summary>
        /// Stays false even after Play, while in Unity it is true as long as a clip plays.
        /// </summary>
        public bool isPlaying => false;

        public void Play()
        {
        }

        public void Stop()
        {
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
        }
    }
}
