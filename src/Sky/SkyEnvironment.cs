/*
 * Keeps a sky object centred on a target transform by copying only the target's position in
 * LateUpdate, so child layers such as SkyDrift can still turn freely. On Awake it falls back to
 * the main camera when no target is set. It then optionally walks every child renderer, swaps
 * shaders the render pipeline cannot use, and logs one warning with the count.
 */
using UnityEngine;

namespace Spacefight.Sky
{
    /// <summary>
    /// 让整个星空环境跟随某个 Transform（通常是主摄像机）的位置，使它**永远绕摄像机存在**。
    ///
    /// 星空本质是一个**无限远的球壳**——只有球心一直跟着摄像机走，才不会感知到"位置"。
    /// 否则玩家一飞远，背景就会像一张贴在远处的平面。
    ///
    /// 启动时还可以自检子物体材质，把与当前渲染管线不匹配的着色器就地替换掉。
    /// </summary>
    [DefaultExecutionOrder(10000)]   // 在任何摄像机脚本之后跑，避免拿到上一帧的摄像机位置
    [DisallowMultipleComponent]
    public class SkyEnvironment : MonoBehaviour
    {
        [Tooltip("跟随目标，一般填 Main Camera 的 Transform。留空则运行时自动取 Camera.main。")]
        public Transform target;

        [Tooltip("运行时自检：子物体材质若用了与当前渲染管线不匹配的着色器（会渲染成洋红），就地替换掉。")]
        public bool repairStaleMaterials = true;

        private void Awake()
        {
            if (target == null)
            {
                Camera cam = Camera.main;
                // Camera.main is read only once, here. If no camera is found at this point, target
                // stays null and LateUpdate leaves the sky where it is.
                if (cam != null) { target = cam.transform; }
            }

            if (repairStaleMaterials)
            {
                RepairStaleMaterials();
            }
        }

        /// <summary>
        /// 兜底：场景里可能还挂着 URP 着色器的材质（`Universal Render Pipeline/Unlit`），
        /// 而渲染管线是 Built-in —— 这种材质在 Built-in 下**恒渲染成洋红**。
        /// 这里在运行时替换着色器并提示重新生成材质资产，
        /// 避免"换了管线星空一片粉"却找不到原因。
        /// </summary>
        private void RepairStaleMaterials()
        {
            // Passing true includes inactive children, so disabled sky layers are checked too.
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            int repaired = 0;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r.sharedMaterial == null) { continue; }
                if (Core.RenderShaderUtil.IsShaderUsable(r.sharedMaterial.shader)) { continue; }
                Material m = r.material;   // 访问 .material 会先实例化，不污染共享资产
                bool isParticle = r is ParticleSystemRenderer;
                // Only successful repairs are counted, so the warning is skipped when nothing was
                // replaced.
                if (Core.RenderShaderUtil.RepairMaterialShader(m, isParticle)) { repaired++; }
            }
            if (repaired > 0)
            {
                Debug.LogWarning("[Spacefight] 星空有 " + repaired + " 个材质用了与当前渲染管线不匹配的着色器"
                    + "（Built-in 管线下挂 URP 着色器会渲染成洋红），已在运行时替换。"
                    + "这只是兜底 —— 请先停止播放，再执行菜单 Spacefight/测试场景/6 - 生成星空环境，"
                    + "把材质资产本身也修好。");
            }
        }

        private void LateUpdate()
        {
            if (target == null) { return; }
            // Rotation is not copied, so the sky keeps its own orientation and its children's
            // local rotations.
            transform.position = target.position;
        }
    }
}
