/*
 * Stand-in for the Unity engine, written only so the mod can be built and tested without the
 * game. It is not the real engine and draws nothing: lights, renderers, materials, line renderers
 * and particle systems here only keep the state the mod reads and writes, so tests can set it up
 * and check it afterwards.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>How a material's emission takes part in global illumination.</summary>
    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        AnyEmissive = RealtimeEmissive | BakedEmissive,
        EmissiveIsBlack = 4,
    }

    /// <summary>What <see cref="ParticleSystem.Stop(bool, ParticleSystemStopBehavior)"/> does with live particles.</summary>
    public enum ParticleSystemStopBehavior
    {
        /// <summary>Stops emitting and removes every live particle.</summary>
        StopEmittingAndClear = 0,

        /// <summary>Stops emitting; live particles stay until cleared.</summary>
        StopEmitting = 1,
    }

    /// <summary>A light source: on/off, intensity, colour and range.</summary>
    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;

        public Color color { get; set; } = Color.white;

        public float range { get; set; } = 10f;
    }

    /// <summary>
    /// Shading data of a renderer. The stand-in keeps a colour per property name, a set of enabled
    /// shader keywords and the GI flags. There are no shaders: a colour property exists once it has
    /// been set, so <see cref="HasProperty"/> is true exactly for names given to SetColor.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>(StringComparer.Ordinal);
        private readonly HashSet<string> keywords = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Stand-in-only: an empty material with the given name.</summary>
        public Material(string name)
        {
            this.name = name;
        }

        /// <summary>A copy of <paramref name="source"/>: name, colours, keywords and GI flags.</summary>
        public Material(Material source)
        {
            if (source is null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            name = source.name;
            colors = new Dictionary<string, Color>(source.colors, StringComparer.Ordinal);
            keywords = new HashSet<string>(source.keywords, StringComparer.Ordinal);
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        /// <summary>The renderer that made this material as its own instance, if any.</summary>
        internal Renderer InstanceOwner { get; set; }

        public bool HasProperty(string name)
        {
            return colors.ContainsKey(name);
        }

        /// <summary>Sets a colour property, creating it if the material did not have it.</summary>
        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }

        /// <summary>Returns a colour property, or all zeros if the material does not have it.</summary>
        public Color GetColor(string name)
        {
            return colors.TryGetValue(name, out Color value) ? value : default;
        }

        public void EnableKeyword(string keyword)
        {
            keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            keywords.Remove(keyword);
        }

        public bool IsKeywordEnabled(string keyword)
        {
            return keywords.Contains(keyword);
        }
    }

    /// <summary>
    /// Draws a game object with a list of material slots. As in the engine, reading
    /// <see cref="materials"/> replaces every slot that is not yet this renderer's own instance
    /// with a copy named "&lt;name&gt; (Instance)"; <see cref="sharedMaterials"/> gives the slots as
    /// they are, without copying.
    /// </summary>
    public class Renderer : Component
    {
        private Material[] slots = new Material[0];

        public bool enabled { get; set; } = true;

        /// <summary>The material slots as they are. Both get and set copy the array, not the materials.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])slots.Clone();
            set => slots = value == null ? new Material[0] : (Material[])value.Clone();
        }

        /// <summary>
        /// The renderer's own material instances, made on first read of each slot. Setting it
        /// stores the given array as the slots.
        /// </summary>
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < slots.Length; i++)
                {
                    Material shared = slots[i];
                    if (shared != null && !ReferenceEquals(shared.InstanceOwner, this))
                    {
                        slots[i] = new Material(shared)
                        {
                            name = shared.name + " (Instance)",
                            InstanceOwner = this,
                        };
                    }
                }

                return (Material[])slots.Clone();
            }
            set => sharedMaterials = value;
        }
    }

    /// <summary>A renderer that draws a line through a number of points.</summary>
    public class LineRenderer : Renderer
    {
        private int count;

        /// <summary>Number of points of the line; never below zero.</summary>
        public int positionCount
        {
            get => count;
            set => count = Math.Max(0, value);
        }
    }

    /// <summary>A 3D text component; the mod only looks for its presence.</summary>
    public class TextMesh : Component
    {
    }

    /// <summary>
    /// A particle emitter without simulation. It keeps whether it is playing and emitting, the
    /// emission module's switch and a live particle count: <see cref="Emit"/> adds particles and
    /// only clearing removes them, since nothing here ages them. A new system is stopped, has
    /// emission enabled and holds no particles. The withChildren arguments also act on every
    /// particle system below this one, inactive ones included.
    /// </summary>
    public class ParticleSystem : Component
    {
        private bool playing;
        private bool emitting;
        private bool emissionEnabled = true;
        private int liveParticles;

        /// <summary>True from Play until the system is stopped and holds no particles.</summary>
        public bool isPlaying => playing;

        /// <summary>Number of live particles.</summary>
        public int particleCount => liveParticles;

        /// <summary>The emission module; a copy still writes through to this system.</summary>
        public EmissionModule emission => new EmissionModule(this);

        /// <summary>Starts playing and emitting.</summary>
        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem system in Targets(withChildren))
            {
                system.playing = true;
                system.emitting = true;
            }
        }

        /// <summary>
        /// Stops emitting. StopEmittingAndClear also removes the live particles; with
        /// StopEmitting the system keeps playing until it has no particles left.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem system in Targets(withChildren))
            {
                system.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    system.liveParticles = 0;
                }

                system.playing = system.liveParticles > 0;
            }
        }

        /// <summary>Removes every live particle; a stopped system then stops playing.</summary>
        public void Clear(bool withChildren = true)
        {
            foreach (ParticleSystem system in Targets(withChildren))
            {
                system.liveParticles = 0;
                system.playing = system.emitting;
            }
        }

        /// <summary>Adds <paramref name="count"/> live particles at once, playing or not.</summary>
        public void Emit(int count)
        {
            liveParticles += Math.Max(0, count);
        }

        private ParticleSystem[] Targets(bool withChildren)
        {
            return withChildren && !(gameObject is null)
                ? GetComponentsInChildren<ParticleSystem>(true)
                : new[] { this };
        }

        /// <summary>The emission switch of a particle system.</summary>
        public struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system)
            {
                this.system = system;
            }

            /// <summary>Whether the system may emit new particles.</summary>
            public bool enabled
            {
                get => system.emissionEnabled;
                set => system.emissionEnabled = value;
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Whether a renderer casts shadows. Nothing in the stand-in uses it yet; it is here because
    /// the mod imports this namespace, which must hold at least one type to be found.
    /// </summary>
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }
}
