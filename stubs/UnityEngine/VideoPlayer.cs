// Stand-in for the Unity engine (UnityEngine.Video): VideoPlayer. Prepare makes it prepared at once; Play runs it on
// the unscaled clock until the clip's length has passed (at once without a clip), then it stops and reports
// loopPointReached; a looping player keeps playing.
namespace UnityEngine.Video
{
    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        private bool m_Playing;
        private bool m_Paused;
        private float m_StartTime;
        private double m_StartOffset;

        public event EventHandler prepareCompleted;
        public event EventHandler started;
        public event EventHandler loopPointReached;

        public VideoClip clip { get; set; }
        public bool isLooping { get; set; }
        public float playbackSpeed { get; set; } = 1f;
        public RenderTexture targetTexture { get; set; }
        public bool isPrepared { get; private set; }
        public double length => clip != null ? clip.length : 0.0;
        public double frameRate => clip != null ? clip.frameRate : 0.0;

        public double time
        {
            get
            {
                if (!m_Playing || m_Paused)
                {
                    return m_StartOffset;
                }
                return m_StartOffset + (Time.unscaledTime - m_StartTime) * playbackSpeed;
            }
            set
            {
                m_StartOffset = value;
                m_StartTime = Time.unscaledTime;
            }
        }

        public long frame
        {
            get => (long)(time * frameRate);
            set => time = frameRate > 0.0 ? value / frameRate : 0.0;
        }

        public bool isPlaying
        {
            get
            {
                // End of clip is only detected when isPlaying is read, unlike Unity, which raises
                // loopPointReached from playback itself; a looping player never raises it here,
                // and its time runs on past length instead of wrapping.
                if (m_Playing && !m_Paused && !isLooping && time >= length)
                {
                    m_Playing = false;
                    m_StartOffset = 0.0;
                    loopPointReached?.Invoke(this);
                }
                return m_Playing && !m_Paused;
            }
        }

        public void Prepare()
        {
            isPrepared = true;
            prepareCompleted?.Invoke(this);
        }

        public void Play()
        {
            if (!isPrepared)
            {
                Prepare();
            }
            if (!m_Playing || m_Paused)
            {
                m_StartTime = Time.unscaledTime;
            }
            m_Playing = true;
            m_Paused = false;
            started?.Invoke(this);
        }

        public void Pause()
        {
            if (m_Playing && !m_Paused)
            {
                m_StartOffset = time;
                m_Paused = true;
            }
        }

        public void Stop()
        {
            m_Playing = false;
            m_Paused = false;
            m_StartOffset = 0.0;
            isPrepared = false;
        }
    }
}
