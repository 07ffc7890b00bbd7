/*
 * Serializable bundle of missile tuning values covering damage, splash, flight, fuse, hit
 * filtering and effects. Default is a property that builds a new struct on every read, so editing
 * one copy never changes the defaults handed out later.
 */
using UnityEngine;

namespace Spacefight.Weapons
{
    /// <summary>
    /// 导弹参数：伤害、飞行性能、引信和特效。<see cref="Default"/> 给出默认调校值。
    /// </summary>
    [System.Serializable]
    public struct MissileSpec
    {
        [Header("伤害")]
        public float damage;
        public float splashRadius;
        public float splashDamage;

        [Header("飞行")]
        public float speed;
        public float acceleration;
        [Tooltip("最大转向速率（度/秒）。越小越容易被高速目标甩掉")]
        public float turnRateDeg;
        public float lifetime;
        [Tooltip("近炸引信半径（米）")]
        public float proximityFuse;
        [Tooltip("出膛后多久才武装（秒），避免贴着发射者爆炸")]
        public float armDelay;

        [Header("过滤与特效")]
        public LayerMask hitMask;
        /// <summary>
        /// Default gives this colour an alpha of 0.55, so tint and transparency are tuned together.
        /// </summary>
        public Color explosionColor;
        public float explosionDuration;
        public float trailWidth;

        /// <summary>默认导弹参数。</summary>
        public static MissileSpec Default => new MissileSpec
        {
            damage = 55f,
            splashRadius = 14f,
            splashDamage = 30f,
            speed = 150f,
            acceleration = 300f,
            turnRateDeg = 150f,
            lifetime = 9f,
            proximityFuse = 3.5f,
            armDelay = 0.2f,
            hitMask = ~0,
            explosionColor = new Color(1f, 0.62f, 0.25f, 0.55f),
            explosionDuration = 0.45f,
            trailWidth = 0.4f
        };
    }
}
