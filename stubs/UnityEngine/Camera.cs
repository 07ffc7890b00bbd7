// Stand-in for Unity's engine API (not Unity): cameras project world points to screen pixels with
// a pinhole model (vertical field of view, screen aspect); nothing is rendered.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> _cameras = new List<Camera>();

        internal Camera() => _cameras.Add(this);

        internal float fieldOfView { get; set; } = 60f;

        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main => Enabled().FirstOrDefault(c => c.CompareTag("MainCamera"));

        public static Camera[] allCameras => Enabled().ToArray();
        public static int allCamerasCount => Enabled().Count();

        private static IEnumerable<Camera> Enabled()
        {
            _cameras.RemoveAll(c => c.destroyed);
            return _cameras.Where(c => c.isActiveAndEnabled);
        }

        /// <summary>Pixels from the bottom-left corner; z is the depth in world units.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tanHalf = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = Screen.width / (float)Screen.height;
            float x = local.x / (local.z * tanHalf * aspect);
            float y = local.y / (local.z * tanHalf);
            return new Vector3((x + 1f) * 0.5f * Screen.width, (y + 1f) * 0.5f * Screen.height, local.z);
        }
    }

    public sealed class AudioListener : Behaviour { }
}
