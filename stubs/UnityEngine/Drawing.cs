// A stand-in for Unity, not the engine: meshes, renderers and particles, kept as data that can be
// read back. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Bounds
    {
        public Vector3 min, max;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; private set; } = new Vector3[0];
        public Color[] colors { get; private set; } = new Color[0];
        public int[] triangles { get; private set; } = new int[0];
        public Bounds bounds { get; private set; }

        public void MarkDynamic() { }

        public void Clear()
        {
            vertices = new Vector3[0];
            colors = new Color[0];
            triangles = new int[0];
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        /// <summary>
        /// The submesh index is ignored and the single triangle list is replaced, unlike Unity,
        /// which sets the triangles of the given submesh.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();

        public void RecalculateBounds()
        {
            Bounds box = new Bounds();
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 v = vertices[i];
                if (i == 0) box.min = box.max = v;
                box.min = new Vector3(MathF.Min(box.min.x, v.x), MathF.Min(box.min.y, v.y), MathF.Min(box.min.z, v.z));
                box.max = new Vector3(MathF.Max(box.max.x, v.x), MathF.Max(box.max.y, v.y), MathF.Max(box.max.z, v.z));
            }
            bounds = box;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader in this stub, unlike Unity, which gives null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { name = shader.name; }
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { }
    }

    public class Renderer : Component
    {
        private bool seen = true;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public int sortingOrder { get; set; }

        // Whether a camera sees it: while enabled on an active object, unless the host has
        // turned the camera away.
        public bool isVisible
        {
            get => seen && enabled && gameObject.activeInHierarchy;
            set => seen = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public enum ParticleSystemSimulationSpace { Local, World }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        private GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f) };
        private GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        // Each channel eased between the keys either side of the time.
        public Color Evaluate(float time)
        {
            Color color = colorKeys[0].color;
            for (int i = 1; i < colorKeys.Length && time > colorKeys[i - 1].time; i++)
            {
                float t = Mathf.InverseLerp(colorKeys[i - 1].time, colorKeys[i].time, time);
                Color from = colorKeys[i - 1].color, to = colorKeys[i].color;
                color = new Color(Mathf.Lerp(from.r, to.r, t), Mathf.Lerp(from.g, to.g, t), Mathf.Lerp(from.b, to.b, t), 1f);
            }
            color.a = alphaKeys[0].alpha;
            for (int i = 1; i < alphaKeys.Length && time > alphaKeys[i - 1].time; i++)
            {
                color.a = Mathf.Lerp(alphaKeys[i - 1].alpha, alphaKeys[i].alpha,
                    Mathf.InverseLerp(alphaKeys[i - 1].time, alphaKeys[i].time, time));
            }
            return color;
        }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        private readonly List<Particle> alive = new List<Particle>();
        private float gravityModifier;
        private int maxParticles = 1000;
        private Color startColor = Color.white;
        private bool fading;
        private Gradient fade;

        public bool isPlaying { get; private set; } = true;
        public int particleCount => alive.Count;

        public MainModule main => new MainModule(this);
        /// <summary>
        /// A new, unlinked module each time, so setting enabled on it changes nothing, and
        /// particles come only from Emit; in Unity modules write through to the system and emission
        /// spawns particles at its rate.
        /// </summary>
        public EmissionModule emission => new EmissionModule();
        public ShapeModule shape => new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public struct Particle
        {
            public Vector3 position, velocity;
            public float startSize, startLifetime, remainingLifetime;
            public Color startColor;

            // Its start colour, faded over its life.
            public Color GetCurrentColor(ParticleSystem system)
            {
                Color color = startColor;
                if (system.fading && system.fade != null)
                {
                    // Only alpha is faded here; Unity's colour over lifetime multiplies all four
                    // channels by the gradient's colour.
                    color.a *= system.fade.Evaluate(1f - remainingLifetime / startLifetime).a;
                }
                return color;
            }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
        }

        public struct MinMaxCurve
        {
            public float constant;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve { constant = constant };
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) { this.system = system; }

            /// <summary>
            /// loop, playOnAwake and simulationSpace are kept but nothing in this stub reads them,
            /// and the system plays from the start either way; in Unity they set looping, playing
            /// on awake and the space particles move in.
            /// </summary>
            public bool loop { get; set; }
            public bool playOnAwake { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public MinMaxCurve gravityModifier { get => system.gravityModifier; set => system.gravityModifier = value.constant; }
            public int maxParticles { get => system.maxParticles; set => system.maxParticles = value; }
            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value.color; }
        }

        public struct EmissionModule
        {
            public bool enabled { get; set; }
        }

        public struct ShapeModule
        {
            public bool enabled { get; set; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem system;

            internal ColorOverLifetimeModule(ParticleSystem system) { this.system = system; }

            public bool enabled { get => system.fading; set => system.fading = value; }
            public MinMaxGradient color { get => system.fade; set => system.fade = value.gradient; }
        }

        public void Play() => isPlaying = true;

        /// <summary>
        /// withChildren is ignored, and after StopEmitting the living particles freeze, since Step
        /// returns early while not playing; in Unity they move on until their lifetime ends.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) alive.Clear();
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && alive.Count < maxParticles; i++)
            {
                alive.Add(new Particle
                {
                    position = emitParams.position, velocity = emitParams.velocity, startSize = emitParams.startSize,
                    startLifetime = emitParams.startLifetime, remainingLifetime = emitParams.startLifetime,
                    startColor = startColor,
                });
            }
        }

        public int GetParticles(Particle[] particles)
        {
            int count = Math.Min(particles.Length, alive.Count);
            alive.CopyTo(0, particles, 0, count);
            return count;
        }

        // Moves under gravity, ages, and is gone past its lifetime.
        internal void Step(float dt)
        {
            if (!isPlaying) return;
            for (int i = alive.Count - 1; i >= 0; i--)
            {
                Particle particle = alive[i];
                particle.remainingLifetime -= dt;
                if (particle.remainingLifetime <= 0f)
                {
                    alive.RemoveAt(i);
                    continue;
                }
                // Gravity comes from Physics2D and z of position and velocity is dropped each
                // step; Unity's particles use the 3D Physics.gravity and keep z.
                particle.velocity = (Vector2)particle.velocity + Physics2D.gravity * (gravityModifier * dt);
                particle.position = (Vector2)particle.position + (Vector2)particle.velocity * dt;
                alive[i] = particle;
            }
        }
    }
}
