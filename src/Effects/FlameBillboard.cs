using UnityEngine;

namespace Spacefight.Effects
{
    // Keeps a flame's surface turned toward the camera, rolled by a fixed angle about the view axis.
    //
    // Transform.rotation is assigned, not accumulated, so the rotation is rebuilt every frame:
    // no per-frame drift, and a reused object never carries a stale turn.
    [DisallowMultipleComponent]
    public class FlameBillboard : MonoBehaviour
    {
        private static Transform _sharedCamera;

        private float _roll;
        private bool _followCameraRoll = true;

        public void Init(float rollDegrees, bool followCameraRoll)
        {
            _roll = rollDegrees;
            _followCameraRoll = followCameraRoll;
            Snap();
        }

        /// <summary>
        /// LateUpdate runs after all Update calls, so camera motion from Update is already applied.
        /// </summary>
        private void LateUpdate()
        {
            Snap();
        }

        private void Snap()
        {
            var cam = CameraTransform;
            if (cam == null) return;

            if (_followCameraRoll)
            {
                // This copies the camera's own roll, then adds the fixed roll.
                transform.rotation = cam.rotation * Quaternion.Euler(0f, 0f, _roll);
            }
            else
            {
                var forward = cam.forward;
                // Vector3.up fixes the roll here, so any camera roll is ignored.
                if (forward.sqrMagnitude < 0.0001f) return;
                transform.rotation = Quaternion.LookRotation(forward, Vector3.up) * Quaternion.Euler(0f, 0f, _roll);
            }
        }

        private static Transform CameraTransform
        {
            get
            {
                // One cache serves every instance. A destroyed camera compares as null and
                // triggers a new lookup.
                if (_sharedCamera != null) return _sharedCamera;
                var cam = Camera.main;
                // This falls back to the first active camera when none is tagged MainCamera.
                if (cam == null && Camera.allCamerasCount > 0)
                {
                    var all = Camera.allCameras;
                    if (all.Length > 0) cam = all[0];
                }
                _sharedCamera = cam != null ? cam.transform : null;
                return _sharedCamera;
            }
        }
    }
}
