/*
 * Spins the object it sits on slowly around a tilted local axis every frame, so a sky layer drifts
 * instead of staying fixed. It only rotates and never moves the transform.
 */
using UnityEngine;

namespace Spacefight.Sky
{
    /// <summary>
    /// 给星空子层加上**极慢的自转 + 倾斜轴**，让背景缓慢漂移，而不是一张僵死的贴图。
    ///
    /// 绕本地轴旋转（Space.Self），与 <see cref="SkyEnvironment"/> 只跟随位置的做法不冲突。
    /// 默认使用不受 timeScale 影响的真实时间。
    /// </summary>
    public class SkyDrift : MonoBehaviour
    {
        [Tooltip("自转轴（物体本地空间）。稍微倾斜一点，星空看起来才不是被规则地拧着转。")]
        public Vector3 axis = new Vector3(0.22f, 1f, 0.08f);

        [Tooltip("自转速度，度/秒。星点壳建议 0.05~0.4，星云壳 0.1~0.8，远景行星 0.5~3。")]
        public float degreesPerSecond = 0.3f;

        [Tooltip("勾选则使用不受 timeScale 影响的真实时间。太空背景不该被子弹时间/暂停影响。")]
        public bool useUnscaledTime = true;

        private void Update()
        {
            if (degreesPerSecond == 0f) { return; }
            float dt = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            // At the default 0.3 degrees per second, a full turn takes 1200 seconds, about twenty
            // minutes.
            transform.Rotate(axis, degreesPerSecond * dt, Space.Self);
        }
    }
}
