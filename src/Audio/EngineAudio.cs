/*
 * Plays a looping engine sound whose volume and pitch follow the ship's forward speed. Start adds
 * its own non-spatial AudioSource and gives it the engine clip from GameAudio. Each Update turns
 * the ship's speed into a smoothed 0..1 ratio and maps it onto the idle-to-full volume and pitch
 * ranges. Volume is then scaled by GameAudio.Master, and the loop is stopped or restarted to match
 * the global mute.
 */
using Spacefight.Core;
using Spacefight.Ship;
using UnityEngine;

namespace Spacefight.Audio
{
    /// <summary>
    /// 一个会动的声音：引擎转速随飞船速度变化。
    ///
    /// 为什么不用 3D AudioSource 挂在船底：玩家相机永远离自己的船 7 m，3D 衰减会把它削弱得
    /// 几乎没声音，却又只作用在自己身上——等于没听见。引擎声是**自己机体**的声音，做成
    /// 「绑在本船上的 2D 底噪」才对。
    /// </summary>
    [RequireComponent(typeof(ShipController))]
    [DisallowMultipleComponent]
    public class EngineAudio : MonoBehaviour
    {
        /// <summary>
        /// Both volumes are multiplied by GameAudio.Master in Update; at ratio 0.5 with master 0.7
        /// the source plays at (0.1 + 0.5 × 0.32) × 0.7 = 0.182, and the pitch is 0.78 + 0.5 × 0.52
        /// = 1.04.
        /// </summary>
        [Header("音量")]
        [Tooltip("最低速时的引擎音量（还要乘 GameAudioHost 的总音量）")]
        [Range(0f, 1f)]
        [SerializeField] private float idleVolume = 0.1f;
        [Tooltip("满速时的引擎音量")]
        [Range(0f, 1f)]
        [SerializeField] private float fullVolume = 0.42f;

        [Header("音高")]
        [Tooltip("最低速时的音高。小于 1 = 更低沉")]
        [Range(0.3f, 1.5f)]
        [SerializeField] private float idlePitch = 0.78f;
        [Tooltip("满速时的音高。大于 1 = 更尖利")]
        [Range(0.3f, 2f)]
        [SerializeField] private float fullPitch = 1.30f;

        [Header("响应")]
        [Tooltip("音量/音高跟随速度变化的平滑时间（秒）。太小会随速度抖，太大又感觉不到推力")]
        [Range(0.02f, 1f)]
        [SerializeField] private float smoothing = 0.25f;

        private ShipController _controller;
        private Health _health;
        private AudioSource _source;

        private float _speedRatio;

        /// <summary>当前平滑后的速度比（0..1）。</summary>
        public float SpeedRatio { get { return _speedRatio; } }

        // ------------------------------------------------------------

        private void Awake()
        {
            _controller = GetComponent<ShipController>();
            _health = GetComponent<Health>();
        }

        private void Start()
        {
            AudioClip clip = GameAudio.GetClip(Sfx.EngineLoop);
            // With no clip, _source stays null, so Update returns at once for the whole life of
            // this component.
            if (clip == null) return; // GameAudioHost 不在场（headless 验收 / 单测），静默

            _source = gameObject.AddComponent<AudioSource>();
            _source.clip = clip;
            _source.loop = true;
            _source.playOnAwake = false;
            _source.spatialBlend = 0f;   // 自己的底噪，不做 3D
            _source.dopplerLevel = 0f;
            _source.priority = 64;
            _source.bypassEffects = true;
            _source.bypassListenerEffects = true;
            _source.bypassReverbZones = true;
            _source.volume = 0f;
            _source.pitch = idlePitch;

            // Left stopped while muted; Update starts it once mute is cleared.
            if (GameAudio.Muted) return; // 静音时不白白占一路在播
            _source.Play();
        }

        private void Update()
        {
            if (_source == null) return;

            float target = 0f;
            // A dead ship, or one without a controller, targets 0, so the sound eases back to idle
            // volume and pitch rather than to silence.
            if (_controller != null && !(_health != null && _health.IsDead))
            {
                // The floor of 1 keeps the division finite; with MaxSpeed 90 and ForwardSpeed -45
                // the target is 0.5, since reverse speed counts too.
                float max = Mathf.Max(1f, _controller.MaxSpeed);
                target = Mathf.Clamp01(Mathf.Abs(_controller.ForwardSpeed) / max);
            }

            // 速度变化本身是 Rigidbody 上的阻尼，这里再平滑一次，避免引擎声逐帧抖
            float a = smoothing <= 0.0001f ? 1f : 1f - Mathf.Exp(-Time.deltaTime / smoothing);
            // This is an exponential approach that does not depend on frame rate: with smoothing
            // 0.25 and a 60 fps frame, a = 1 − e^(−0.0667) ≈ 0.065 of the remaining gap per frame.
            _speedRatio = Mathf.Lerp(_speedRatio, target, a);

            float master = GameAudio.Master;
            _source.volume = Mathf.Lerp(idleVolume, fullVolume, _speedRatio) * master;
            _source.pitch = Mathf.Lerp(idlePitch, fullPitch, _speedRatio);

            if (GameAudio.Muted)
            {
                if (_source.isPlaying) _source.Stop();
            }
            else if (!_source.isPlaying)
            {
                _source.Play();
            }
        }
    }
}
