/*
 * Turns a Health death into a one-time teardown: on the first death of the Health on this object
 * it spawns an explosion and sound, optionally switches off every collider, raises its own Died
 * event, then destroys the object, after destroyDelay when that is positive.
 */
using UnityEngine;
using Spacefight.Core;
using Spacefight.Weapons;

namespace Spacefight.Effects
{
    /// <summary>单位死亡：爆炸特效 + 发出事件 + 销毁本体</summary>
    [RequireComponent(typeof(Health))]
    public class DeathHandler : MonoBehaviour
    {
        [Header("爆炸")]
        [Tooltip("爆炸视觉半径（米）")]
        [SerializeField] private float explosionRadius = 9f;
        [SerializeField] private Color explosionColor = new Color(1f, 0.55f, 0.2f, 1f);
        [Tooltip("爆炸可见时长（秒）")]
        [SerializeField] private float explosionDuration = 0.55f;

        [Header("销毁")]
        [Tooltip("死亡后延迟多久销毁物体（秒）。留一点时间让爆炸能被看到")]
        [SerializeField] private float destroyDelay = 0.4f;
        [Tooltip("死亡时是否连带失活所有碰撞体，避免残骸在延迟销毁的这段时间里继续被撞、被导弹锁定")]
        [SerializeField] private bool disableCollidersOnDeath = true;

        private Health _health;
        public event System.Action<DeathHandler> Died;
        public bool IsDead { get; private set; }

        private void Awake() => _health = GetComponent<Health>();
        private void OnEnable() => _health.Died += HandleDied;
        private void OnDisable() => _health.Died -= HandleDied;

        private void HandleDied()
        {
            // Guards against a second Died from Health, so the explosion, event and Destroy run
            // only once.
            if (IsDead) return;
            IsDead = true;

            WeaponFx.SpawnExplosion(transform.position, explosionRadius, explosionColor, explosionDuration);
            Spacefight.Audio.GameAudio.ExplosionLarge(transform.position);

            if (disableCollidersOnDeath)
            {
                // Passing true also collects colliders on inactive children.
                var cols = GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < cols.Length; i++)
                    if (cols[i] != null) cols[i].enabled = false;
            }

            // Raised before Destroy, so listeners still receive a live object; removal happens
            // after the delay or at the end of the frame.
            Died?.Invoke(this);
            if (destroyDelay > 0f) Destroy(gameObject, destroyDelay);
            else Destroy(gameObject);
        }
    }
}
