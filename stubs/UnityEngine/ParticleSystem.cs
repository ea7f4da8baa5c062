// Stand-in for the Unity engine (UnityEngine): ParticleSystem; holds its module settings and plays on the
// scaled clock: after Play it reports playing until startDelay + duration have passed (forever when looping).
// No particles are simulated; particleCount is 1 while playing. Defaults follow the engine (5 s, looping).
namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        private float m_Duration = 5f;
        private bool m_Loop = true;
        private MinMaxCurve m_StartDelay;
        private float m_SimulationSpeed = 1f;
        private Vector3 m_ShapeScale = Vector3.one;
        private bool m_ShapeEnabled = true;
        private bool m_TrailsEnabled;

        private bool m_Playing;
        private bool m_Paused;
        private float m_StartTime;
        private float m_PausedElapsed;

        public MainModule main => new MainModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public TrailModule trails => new TrailModule(this);

        private float Elapsed => m_Paused ? m_PausedElapsed : (Time.time - m_StartTime) * m_SimulationSpeed;

        private bool Running => m_Playing && (m_Loop || Elapsed < m_StartDelay.constant + m_Duration);

        public bool isPlaying => Running && !m_Paused;
        public int particleCount => isPlaying ? 1 : 0;
        public float time => Running ? Elapsed : 0f;

        private ParticleSystem[] Targets(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Targets(withChildren))
            {
                if (system.m_Paused && system.m_Playing)
                {
                    system.m_StartTime = Time.time - system.m_PausedElapsed / system.m_SimulationSpeed;
                }
                else if (!system.Running)
                {
                    system.m_StartTime = Time.time;
                }
                system.m_Playing = true;
                system.m_Paused = false;
            }
        }

        public void Pause() => Pause(true);

        public void Pause(bool withChildren)
        {
            foreach (ParticleSystem system in Targets(withChildren))
            {
                if (system.Running && !system.m_Paused)
                {
                    system.m_PausedElapsed = system.Elapsed;
                    system.m_Paused = true;
                }
            }
        }

        public void Stop() => Stop(true);

        public void Stop(bool withChildren)
        {
            foreach (ParticleSystem system in Targets(withChildren))
            {
                // Stopping ends playback at once here and particleCount drops to 0; in Unity the
                // default Stop only stops emitting, and live particles remain until they expire.
                system.m_Playing = false;
                system.m_Paused = false;
            }
        }

        public void Clear() => Clear(true);

        /// <summary>
        /// Clear does nothing here, so particleCount stays 1 while playing; in Unity, Clear removes
        /// every live particle.
        /// </summary>
        public void Clear(bool withChildren)
        {
        }

        public struct MinMaxCurve
        {
            public float constant;
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_System;

            internal MainModule(ParticleSystem system)
            {
                m_System = system;
            }

            public float duration { get => m_System.m_Duration; set => m_System.m_Duration = value; }
            public bool loop { get => m_System.m_Loop; set => m_System.m_Loop = value; }
            public MinMaxCurve startDelay { get => m_System.m_StartDelay; set => m_System.m_StartDelay = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_System;

            internal ShapeModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled { get => m_System.m_ShapeEnabled; set => m_System.m_ShapeEnabled = value; }
            public Vector3 scale { get => m_System.m_ShapeScale; set => m_System.m_ShapeScale = value; }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem m_System;

            internal TrailModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled { get => m_System.m_TrailsEnabled; set => m_System.m_TrailsEnabled = value; }
        }
    }
}
