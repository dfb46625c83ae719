// Stand-in for the game engine's particle system (UnityEngine.ParticleSystem), written from this project's calls.
namespace UnityEngine
{
    /// <summary>
    /// Emitter settings, kept as data; no particle is simulated. The modules are views that write
    /// through to the system, as in the engine.
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private bool loop = true;
        private bool playOnAwake = true;
        private ParticleSystemSimulationSpace simulationSpace;
        private int maxParticles = 1000;
        private float startLifetime = 5f;
        private float startSpeed = 5f;
        private float startSize = 1f;
        private Color startColor = Color.white;
        private float gravityModifier;
        private bool emissionEnabled = true;
        private float rateOverTime = 10f;
        private ParticleSystemShapeType shapeType;
        private Vector3 shapeScale = Vector3.one;


        public MainModule main => new MainModule(this);

        public EmissionModule emission => new EmissionModule(this);

        public ShapeModule shape => new ShapeModule(this);

        /// <summary>Would start emitting; nothing is simulated.</summary>
        public void Play()
        {
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool loop { get { return system.loop; } set { system.loop = value; } }
            public bool playOnAwake { get { return system.playOnAwake; } set { system.playOnAwake = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return system.simulationSpace; } set { system.simulationSpace = value; } }
            public int maxParticles { get { return system.maxParticles; } set { system.maxParticles = value; } }
            /// <summary>
            /// Here this is a plain float. In Unity, startLifetime, startSpeed, startSize and
            /// gravityModifier are MinMaxCurve values, as is emission's rateOverTime, and
            /// startColor is a MinMaxGradient. A float or Color converts into these when assigned,
            /// but reading the property in Unity returns the wrapper rather than the plain number.
            /// </summary>
            public float startLifetime { get { return system.startLifetime; } set { system.startLifetime = value; } }
            public float startSpeed { get { return system.startSpeed; } set { system.startSpeed = value; } }
            public float startSize { get { return system.startSize; } set { system.startSize = value; } }
            public Color startColor { get { return system.startColor; } set { system.startColor = value; } }
            public float gravityModifier { get { return system.gravityModifier; } set { system.gravityModifier = value; } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled { get { return system.emissionEnabled; } set { system.emissionEnabled = value; } }
            public float rateOverTime { get { return system.rateOverTime; } set { system.rateOverTime = value; } }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem system;

            internal ShapeModule(ParticleSystem system)
            {
                this.system = system;
            }

            public ParticleSystemShapeType shapeType { get { return system.shapeType; } set { system.shapeType = value; } }
            public Vector3 scale { get { return system.shapeScale; } set { system.shapeScale = value; } }
        }
    }
}
