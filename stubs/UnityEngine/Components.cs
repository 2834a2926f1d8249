// Stand-in for the Unity engine's built-in components (Camera, Screen, renderers and sprites, Animator,
// Animation, ParticleSystem, AudioSource, colliders and raycasts, Gizmos). Nothing is drawn or heard: each
// keeps the state that the scripts set and read, and a camera maps the screen to the world orthographically.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width = 1080;
        public static int height = 1920;
        public static int sleepTimeout;
    }

    public class Camera : Behaviour
    {
        public float orthographicSize = 5;

        public static Camera main => Object.FindObjectOfType<Camera>();

        private float UnitsPerPixel => 2 * orthographicSize / Screen.height;

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            var center = transform.position;
            return new Vector3(center.x + (position.x - Screen.width / 2f) * UnitsPerPixel, center.y + (position.y - Screen.height / 2f) * UnitsPerPixel, position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var center = transform.position;
            return new Vector3(Screen.width / 2f + (position.x - center.x) / UnitsPerPixel, Screen.height / 2f + (position.y - center.y) / UnitsPerPixel, position.z - center.z);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            var origin = ScreenToWorldPoint(position);
            origin.z = transform.position.z;
            return new Ray { origin = origin, direction = new Vector3(0, 0, 1) };
        }
    }

    public class Renderer : Component
    {
        public string sortingLayerName = "Default";
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;

        public Bounds bounds
        {
            get
            {
                var size = sprite == null ? Vector3.zero : new Vector3(sprite.rect.width / sprite.pixelsPerUnit, sprite.rect.height / sprite.pixelsPerUnit);
                var offset = sprite == null ? Vector3.zero : new Vector3((0.5f - sprite.pivot.x) * size.x, (0.5f - sprite.pivot.y) * size.y);
                return new Bounds { center = transform.position + offset, size = size };
            }
        }
    }

    public class ParticleSystem : Component
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    // The scripts only hand a texture on to Sprite.Create; its pixels are never read.
    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        // The pivot is given in parts of the rect (0,0 the bottom left, 0.5,0.5 the centre).
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture.name };
    }

    public class AnimatorControllerParameter
    {
        public string name;
    }

    public class Animator : Behaviour
    {
        // The controller's parameters, given as data by whoever builds the object.
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        // Host side: the last state that Play was asked for.
        public string PlayedState { get; private set; }

        public void SetBool(string name, bool value) => bools[name] = value;

        public bool GetBool(string name) => bools.TryGetValue(name, out var value) && value;

        public void Play(string stateName, int layer = -1) => PlayedState = stateName;
    }

    // Nothing plays here: the clip is only stopped.
    public class Animation : Behaviour
    {
        public void Stop()
        {
        }
    }

    public class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name };
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public bool mute;

        public bool isPlaying { get; private set; }

        // Host side: every clip played, on its own or once, in order.
        public readonly List<AudioClip> Played = new List<AudioClip>();

        public void Play()
        {
            isPlaying = true;
            Played.Add(clip);
        }

        public void PlayOneShot(AudioClip oneShot) => Played.Add(oneShot);
    }

    // Editor drawing: nothing to draw here.
    public static class Gizmos
    {
        public static Color color;

        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
        }
    }

    public class BoxCollider : Component
    {
        public Vector3 size = Vector3.one;
    }

    public class BoxCollider2D : Component
    {
        public Vector2 size = new Vector2(1, 1);

        internal bool Contains(Vector2 point)
        {
            var center = transform.position;
            return System.Math.Abs(point.x - center.x) <= size.x / 2 && System.Math.Abs(point.y - center.y) <= size.y / 2;
        }
    }

    public struct RaycastHit
    {
        public Transform transform;
    }

    public struct RaycastHit2D
    {
        public Transform transform;
    }

    public static class Physics
    {
        // The nearest active box collider under the ray (the ray runs along z).
        public static bool Raycast(Ray ray, out RaycastHit hit)
        {
            var found = Object.FindObjectsOfType<BoxCollider>()
                .Where(box => System.Math.Abs(ray.origin.x - box.transform.position.x) <= box.size.x / 2
                    && System.Math.Abs(ray.origin.y - box.transform.position.y) <= box.size.y / 2)
                .OrderBy(box => box.transform.position.z)
                .FirstOrDefault();
            hit = new RaycastHit { transform = found == null ? null : found.transform };
            return found != null;
        }
    }

    public static class Physics2D
    {
        // Every active 2D box collider at the point, the nearest to the camera first.
        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction) =>
            Object.FindObjectsOfType<BoxCollider2D>()
                .Where(box => box.Contains(origin))
                .OrderBy(box => box.transform.position.z)
                .Select(box => new RaycastHit2D { transform = box.transform })
                .ToArray();
    }
}
