/*
 * Static front door for sound effects: each semantic method, such as CannonShot, resolves the host
 * through Host and forwards an Sfx id, a position and an optional volume scale to
 * GameAudioHost.Play. In play mode the host is found or created on first use and then cached.
 * Outside play mode it stays null, so every call does nothing, Master reads 0, Muted reads false
 * and GetClip returns null.
 */
using UnityEngine;

namespace Spacefight.Audio
{
    /// <summary>
    /// 全局音效入口。战斗代码只调这里的 static 方法，**不持有 AudioSource、也不知道有没有音频**。
    ///
    /// 为什么做成这层而不是让每个脚本自己 AddComponent&lt;AudioSource&gt;()：
    ///  1. 单例型战斗脚本（WeaponSystem、FleetController、HUD 组件…）没有合适的挂载点；
    ///     逐个脚本各养一路声源，场上几十个小怪就是几十路，且没有任何统一的静音 / 音量开关。
    ///  2. 做素材替换（见 SFX_MANIFEST.md）时只动 Sfx / GameAudioHost / SfxSynth，
    ///     上百处调用点纹丝不动。
    /// 这里只缓存宿主引用，其余状态都放在 GameAudioHost 这个 MonoBehaviour 里。
    /// </summary>
    public static class GameAudio
    {
        /// <summary>
        /// Unity's overloaded null check makes a destroyed host compare equal to null, so the
        /// getter searches again instead of returning a dead reference.
        /// </summary>
        private static GameAudioHost _host;

        /// <summary>当前的音频宿主。场景里没有就在 **Play 模式下**自动补一个——这样从别的场景
        /// 跳进战斗场景时也有声音，而且调用点不用关心「场景里挂没挂 prefab」。</summary>
        public static GameAudioHost Host
        {
            get
            {
                if (_host != null) return _host;
                if (!Application.isPlaying) return null; // 编辑器验收脚本 / headless 单测不碰真实音频

                // A host already placed in the scene is used before a new one is created.
                _host = Object.FindObjectOfType<GameAudioHost>();
                if (_host == null)
                {
                    var go = new GameObject("GameAudio (auto)");
                    // Adding the component to a new active object runs its Awake at once, which
                    // registers Instance and builds the voice pool before the host is returned.
                    _host = go.AddComponent<GameAudioHost>();
                }

                return _host;
            }
        }

        /// <summary>总音量（0..1）。供 EngineAudio 这类常驻声源跟随，不另开音量通道。</summary>
        public static float Master
        {
            get { return Host != null ? Host.Master : 0f; }
        }

        public static bool Muted { get { return Host != null && Host.Muted; } }

        // ------------------------------------------------------------
        // 对外以语义方法为主，调用点不用关心具体的音效编号。
        // ------------------------------------------------------------

        public static void CannonShot(Vector3 position)            { Play(Sfx.CannonShot, position); }
        public static void MissileLaunch(Vector3 position)         { Play(Sfx.MissileLaunch, position); }
        public static void ExplosionSmall(Vector3 position)        { Play(Sfx.ExplosionSmall, position); }
        public static void ExplosionLarge(Vector3 position)        { Play(Sfx.ExplosionLarge, position); }
        public static void HullHit(Vector3 position, float strength01)
        {
            // Strength is clamped here and again inside Host.Play; 0.3 plays the cue at 30% of its
            // normal volume.
            Play(Sfx.HullHit, position, Mathf.Clamp01(strength01));
        }
        public static void ShieldHit(Vector3 position, float strength01)
        {
            Play(Sfx.ShieldHit, position, Mathf.Clamp01(strength01));
        }
        public static void ShieldBreak(Vector3 position)           { Play(Sfx.ShieldBreak, position); }

        /// <summary>
        /// Non-spatial cues ignore position, so the origin only fills the argument.
        /// </summary>
        public static void LockAcquired()                          { Play(Sfx.LockAcquired, Vector3.zero); }
        public static void WaveAlarm()                             { Play(Sfx.WaveAlarm, Vector3.zero); }
        public static void BattleResult(bool victory)              { Play(victory ? Sfx.Victory : Sfx.Defeat, Vector3.zero); }

        /// <summary>直接拿某个音效的剪辑（少数调用方需要自己指派 AudioSource.clip，如 EngineAudio）。</summary>
        public static AudioClip GetClip(Sfx id)
        {
            var host = Host;
            return host != null ? host.GetClip(id) : null;
        }

        public static void ToggleMute()
        {
            if (Host != null) Host.ToggleMute();
        }

        private static void Play(Sfx id, Vector3 position, float volumeScale = 1f)
        {
            var host = Host;
            if (host != null) host.Play(id, position, volumeScale);
        }
    }
}
