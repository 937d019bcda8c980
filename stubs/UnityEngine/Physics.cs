// Stand-in for the game engine's physics queries and audio: rays meet the box colliders of active
// objects; audio sources record the sounds they start.
using System;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's ray queries and audio. Physics.Raycast tests each enabled collider on
    /// active objects through that collider's own Raycast and keeps the nearest hit. Audio sources
    /// add a line to EngineLoop.SoundsStarted instead of playing sound.
    /// </summary>
    public enum QueryTriggerInteraction { Ignore = 1 }

    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger;
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
        /// <summary>
        /// Only BoxCollider overrides this, so a CapsuleCollider is never hit and reports zero-size
        /// bounds at its position; the engine's capsules are hit and have real bounds.
        /// </summary>
        internal virtual bool Raycast(Vector3 origin, Vector3 direction, out float distance) { distance = 0; return false; }
    }

    public class CapsuleCollider : Collider { }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        /// <summary>The world-aligned box around the eight rotated corners.</summary>
        public override Bounds bounds
        {
            get
            {
                Vector3 half = size * .5f; Bounds result = default; bool first = true;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z));
                    if (first) { result = new Bounds(corner, Vector3.zero); first = false; } else result.Encapsulate(corner);
                }
                return result;
            }
        }
        /// <summary>Slab test in the box's own space.</summary>
        internal override bool Raycast(Vector3 origin, Vector3 direction, out float distance)
        {
            distance = 0f;
            Vector3 o = transform.InverseTransformPoint(origin) - center;
            Vector3 d = transform.InverseTransformPoint(origin + direction) - center - o;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z, da = axis == 0 ? d.x : axis == 1 ? d.y : d.z, h = (axis == 0 ? size.x : axis == 1 ? size.y : size.z) * .5f;
                if (Math.Abs(da) < 1e-8f) { if (oa < -h || oa > h) return false; continue; }
                float t1 = (-h - oa) / da, t2 = (h - oa) / da;
                near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2));
            }
            if (near > far || far < 0f) return false;
            // An origin inside the box clamps to distance zero and counts as a hit; the engine's
            // raycasts do not detect colliders that contain the origin.
            distance = Math.Max(0f, near) * direction.magnitude;
            return true;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 unit = direction.normalized; bool found = false;
            foreach (Collider collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (!collider.Raycast(origin, unit, out float distance) || distance > maxDistance || found && distance >= hitInfo.distance) continue;
                hitInfo = new RaycastHit { point = origin + unit * distance, distance = distance, collider = collider };
                found = true;
            }
            return found;
        }
        /// <summary>Transforms are read directly by queries, so there is nothing to flush.</summary>
        public static void SyncTransforms() { }
    }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "Default_small", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle" };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
    }

    public class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels + data.Length > _data.Length) return false;
            Array.Copy(data, 0, _data, offsetSamples * channels, data.Length);
            return true;
        }
    }

    public enum AudioRolloffMode { Linear = 1 }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true, loop;
        public float spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, pitch = 1f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (!clip || !isActiveAndEnabled) return;
            EngineLoop.SoundsStarted.Add($"{clip.name} ({clip.length:F2} s) at {transform.position} volume {volumeScale:F2} via {(outputAudioMixerGroup ? outputAudioMixerGroup.name : "no mixer")}");
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
    public class AudioMixer : Object
    {
        public readonly System.Collections.Generic.List<AudioMixerGroup> Groups = new();
        /// <summary>Groups whose path contains the given text; an empty text matches every group.</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => Groups.Where(g => g && g.name.IndexOf(subPath ?? "", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>The plugin imports this namespace; this is its one stand-in type.</summary>
    public enum ShadowCastingMode { Off, On }
}
