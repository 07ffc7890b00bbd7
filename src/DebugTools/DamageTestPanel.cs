/*
 * Removes whatever object carries this component as soon as it wakes, so nothing of it survives
 * into play.
 */
using UnityEngine;

namespace Spacefight.DebugTools
{
    /// <summary>
    /// 测试面板只保留组件声明用于兼容旧场景；Awake 只会销毁宿主对象。
    /// </summary>
    public class DamageTestPanel : MonoBehaviour
    {
        private void Awake()
        {
            Destroy(gameObject);
        }
    }
}
