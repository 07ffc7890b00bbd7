/*
 * Owns all one-shot sound playback through a pool of 16 child AudioSources reused in rotation,
 * plus a cache of clips built on first request by SfxSynth.Create. Play runs a chain of early
 * returns: mute, no listener, id out of range, the per-effect minimum interval, a missing clip and
 * near-zero volume. Only then does it take the next voice, set its 2D/3D blend and jittered pitch,
 * and call PlayOneShot. The per-cue volume, the bus level and the master volume multiply together.
 * Update polls the mute key, and OnGUI draws a label while muted.
 */
using UnityEngine;

namespace Spacefight.Audio
{
    /// <summary>
    /// 全局音频宿主：一个常驻声源池 + 延迟合成的剪辑表。
    ///
    /// 同一音效有最小播放间隔，声源池轮流复用，避免大量同相位叠加爆音。
    /// 想一键静音设 <see cref="muteKey"/> 对应按键（默认见 Inspector）。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GameAudioHost : MonoBehaviour
    {
        /// <summary>
        /// Multiplies every one-shot volume in Play and is also read by EngineAudio through
        /// GameAudio.Master.
        /// </summary>
        [Header("总线音量")]
        [Tooltip("总音量。所有音效都乘它")]
        [Range(0f, 1f)]
        [SerializeField] private float masterVolume = 0.7f;
        [Range(0f, 1f)]
        [SerializeField] private float weaponVolume = 0.55f;
        [Range(0f, 1f)]
        [SerializeField] private float explosionVolume = 0.75f;
        [Tooltip("锁定音、波次警报、胜负音属于这条总线")]
        [Range(0f, 1f)]
        [SerializeField] private float uiVolume = 0.55f;

        [Header("开关")]
        [SerializeField] private KeyCode muteKey = KeyCode.F4;
        [Tooltip("静音时在屏幕右上角显示一行提示")]
        [SerializeField] private bool showMuteIndicator = true;

        [Tooltip("进游戏就静音（方便先看画面不看命）")]
        [SerializeField] private bool startMuted;

        /// <summary>
        /// Copied onto each voice only when the pool is built in Awake, so later Inspector changes
        /// do not reach existing voices.
        /// </summary>
        [Header("3D 音频")]
        [Tooltip("多普勒强度。飞船速度 90 m/s，开多普勒会有很怪的音高啸叫，默认关")]
        [Range(0f, 1f)]
        [SerializeField] private float dopplerLevel;

        /// <summary>常驻声源数。轮流复用，池子转满一圈时最旧的那一路会被新的播放截断。</summary>
        private const int VoiceCount = 16;

        private AudioSource[] _voices;
        private int _nextVoice;

        /// <summary>
        /// Both arrays are indexed by (int)Sfx and sized in Awake to the number of Sfx values.
        /// </summary>
        private AudioClip[] _clips;
        private float[] _lastPlayed;

        private bool _muted;

        /// <summary>
        /// EnsureListener searches only once; these two flags hold the answer for the host's
        /// lifetime.
        /// </summary>
        private bool _listenerChecked;
        private bool _listenerOk;

        private GUIStyle _muteStyle;

        public static GameAudioHost Instance { get; private set; }

        public bool Muted { get { return _muted; } }
        public float Master { get { return masterVolume; } }

        // ------------------------------------------------------------

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // Destroys only this duplicate component, leaving its GameObject in place.
                Destroy(this);
                return;
            }

            Instance = this;

            int count = System.Enum.GetValues(typeof(Sfx)).Length;
            _clips = new AudioClip[count];
            _lastPlayed = new float[count];
            // A time far in the past lets the first play of every effect pass the minimum-interval
            // check.
            for (int i = 0; i < count; i++) _lastPlayed[i] = -999f;

            BuildVoices();
            _muted = startMuted;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        // ------------------------------------------------------------

        private void BuildVoices()
        {
            _voices = new AudioSource[VoiceCount];
            for (int i = 0; i < VoiceCount; i++)
            {
                var go = new GameObject(string.Format("Voice{0:D2}", i));
                go.transform.SetParent(transform, false);

                var src = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.loop = false;
                src.volume = 1f;
                src.spatialBlend = 0f; // 默认 2D，Play 时按音效自己的 Cue 切换
                src.dopplerLevel = dopplerLevel;
                // Linear rolloff brings a spatial cue down to silence at its MaxDistance.
                src.rolloffMode = AudioRolloffMode.Linear;
                src.priority = 100;
                src.bypassEffects = true;
                src.bypassListenerEffects = true;
                src.bypassReverbZones = true;

                _voices[i] = src;
            }
        }

        private void Update()
        {
            // KeyCode.None disables the hotkey; ToggleMute can still be called through GameAudio.
            if (muteKey != KeyCode.None && Controls.InputReader.GetKeyDown(muteKey))
            {
                ToggleMute();
            }
        }

        // ------------------------------------------------------------
        // 播放
        // ------------------------------------------------------------

        public void Play(Sfx id, Vector3 position, float volumeScale = 1f)
        {
            if (_muted || _voices == null) return;
            if (!EnsureListener()) return;

            int index = (int)id;
            if (index < 0 || index >= _clips.Length) return;

            Cue cue = GetCue(id);
            float now = Time.unscaledTime;
            // Uses unscaled time, so the throttle still advances while the game is paused. Two
            // CannonShot calls 0.02 s apart drop the second, since 0.02 < 0.03.
            if (now - _lastPlayed[index] < cue.MinInterval) return;
            // The timestamp is stored before the clip and volume checks, so a call dropped below
            // for silence still starts a new interval.
            _lastPlayed[index] = now;

            AudioClip clip = GetClip(id);
            if (clip == null) return;

            float busVolume = GetBusVolume(cue.Bus);
            // A full-strength CannonShot gives 0.5 × 1 × 0.55 × 0.7 ≈ 0.19, and a HullHit at
            // strength 0.2 gives 0.55 × 0.2 × 0.55 × 0.7 ≈ 0.042. EngineLoop's cue volume of 0
            // always returns at the next check.
            float volume = cue.Volume * Mathf.Clamp01(volumeScale) * busVolume * masterVolume;
            if (volume <= 0.0005f) return;

            AudioSource src = _voices[_nextVoice];
            // The cursor advances even when the slot is null; with 16 voices, the 17th rapid play
            // lands on voice 0 again.
            _nextVoice = (_nextVoice + 1) % _voices.Length;
            if (src == null) return;

            // Stop cuts whatever the reused voice was still playing before its position, blend and
            // pitch are changed.
            src.Stop();
            src.transform.position = position;
            // For non-spatial cues the position has no effect, and the distance settings keep
            // whatever the last spatial cue left.
            src.spatialBlend = cue.Spatial ? 1f : 0f;
            if (cue.Spatial)
            {
                src.minDistance = cue.MinDistance;
                src.maxDistance = cue.MaxDistance;
            }
            // Jitter is relative: CannonShot's 0.08 draws a pitch between 0.92 and 1.08.
            src.pitch = cue.Pitch * (1f + Random.Range(-cue.PitchJitter, cue.PitchJitter));

            // PlayOneShot takes the computed volume per sound, so each voice's own volume stays at
            // 1.
            src.PlayOneShot(clip, volume);
        }

        /// <summary>延迟合成 + 缓存。同一剪辑全场共享一份，不会每发炮弹合成一次。</summary>
        public AudioClip GetClip(Sfx id)
        {
            int index = (int)id;
            if (_clips == null || index < 0 || index >= _clips.Length) return null;

            // A failed synthesis leaves the slot null, so the next request tries Create again and
            // logs the warning again.
            if (_clips[index] == null)
            {
                _clips[index] = SfxSynth.Create(id);
                if (_clips[index] == null)
                {
                    Debug.LogWarning("[Spacefight] 音效合成失败：" + id);
                }
            }

            return _clips[index];
        }

        public void ToggleMute()
        {
            _muted = !_muted;
            // Muting also cuts sounds already playing on the pool; unmuting restarts nothing, and
            // only later Play calls are heard.
            if (_muted && _voices != null)
            {
                for (int i = 0; i < _voices.Length; i++)
                {
                    if (_voices[i] != null) _voices[i].Stop();
                }
            }

            Debug.Log("[Spacefight] 音效：" + (_muted ? "已静音（F4 恢复）" : "已开启"));
        }

        // ------------------------------------------------------------

        private bool EnsureListener()
        {
            // A listener added after the first Play is not noticed, because the result is never
            // recomputed.
            if (_listenerChecked) return _listenerOk;
            _listenerChecked = true;
            _listenerOk = FindObjectOfType<AudioListener>() != null;
            if (!_listenerOk)
            {
                Debug.LogWarning("[Spacefight] 场景里没有 AudioListener，音效已关闭。主相机上应当有一个（用「2 - 搭建测试场景」生成的自带）。");
            }
            return _listenerOk;
        }

        private float GetBusVolume(Bus bus)
        {
            switch (bus)
            {
                case Bus.Weapon: return weaponVolume;
                case Bus.Explosion: return explosionVolume;
                case Bus.Ui: return uiVolume;
                // Every Bus value has a case, so the 1 applies only to values outside the enum.
                default: return 1f;
            }
        }

        /// <summary>每个音效的播放配方。调音只改这里。</summary>
        private static Cue GetCue(Sfx id)
        {
            // A fresh Cue is built on each call; ids without a case fall through to the default UI
            // recipe.
            switch (id)
            {
                case Sfx.CannonShot:
                    return new Cue
                    {
                        Bus = Bus.Weapon, Volume = 0.5f, Spatial = true, MinDistance = 6f, MaxDistance = 900f,
                        Pitch = 1f, PitchJitter = 0.08f, MinInterval = 0.03f
                    };
                case Sfx.MissileLaunch:
                    return new Cue
                    {
                        Bus = Bus.Weapon, Volume = 0.75f, Spatial = true, MinDistance = 10f, MaxDistance = 1100f,
                        Pitch = 1f, PitchJitter = 0.04f, MinInterval = 0.06f
                    };
                case Sfx.ExplosionSmall:
                    return new Cue
                    {
                        Bus = Bus.Explosion, Volume = 0.85f, Spatial = true, MinDistance = 25f, MaxDistance = 1500f,
                        Pitch = 1f, PitchJitter = 0.09f, MinInterval = 0.05f
                    };
                case Sfx.ExplosionLarge:
                    return new Cue
                    {
                        Bus = Bus.Explosion, Volume = 1f, Spatial = true, MinDistance = 40f, MaxDistance = 2000f,
                        Pitch = 1f, PitchJitter = 0.06f, MinInterval = 0.08f
                    };
                case Sfx.HullHit:
                    return new Cue
                    {
                        Bus = Bus.Weapon, Volume = 0.55f, Spatial = true, MinDistance = 6f, MaxDistance = 600f,
                        Pitch = 1f, PitchJitter = 0.14f, MinInterval = 0.045f
                    };
                case Sfx.ShieldHit:
                    return new Cue
                    {
                        Bus = Bus.Weapon, Volume = 0.55f, Spatial = true, MinDistance = 10f, MaxDistance = 800f,
                        Pitch = 1f, PitchJitter = 0.10f, MinInterval = 0.05f
                    };
                case Sfx.ShieldBreak:
                    return new Cue
                    {
                        Bus = Bus.Weapon, Volume = 0.85f, Spatial = true, MinDistance = 15f, MaxDistance = 1000f,
                        Pitch = 1f, PitchJitter = 0.05f, MinInterval = 0.2f
                    };
                case Sfx.LockAcquired:
                    return new Cue { Bus = Bus.Ui, Volume = 0.55f, Spatial = false, Pitch = 1f, PitchJitter = 0f, MinInterval = 0.18f };
                case Sfx.WaveAlarm:
                    return new Cue { Bus = Bus.Ui, Volume = 0.6f, Spatial = false, Pitch = 1f, PitchJitter = 0f, MinInterval = 1.5f };
                case Sfx.Victory:
                    return new Cue { Bus = Bus.Ui, Volume = 0.85f, Spatial = false, Pitch = 1f, PitchJitter = 0f, MinInterval = 1.5f };
                case Sfx.Defeat:
                    return new Cue { Bus = Bus.Ui, Volume = 0.85f, Spatial = false, Pitch = 1f, PitchJitter = 0f, MinInterval = 1.5f };
                // Pitch is left at 0 here, but the zero volume makes Play return before the pitch
                // is used.
                case Sfx.EngineLoop:
                    // 引擎循环由 EngineAudio 自己驱动 AudioSource（音高/音量随速度变化），
                    // 这条配方只给 GetClip / 兜底播放用。
                    return new Cue { Bus = Bus.Weapon, Volume = 0f, Spatial = false, MinInterval = 999f };
                default:
                    return new Cue { Bus = Bus.Ui, Volume = 0.6f, Spatial = false, Pitch = 1f, MinInterval = 0.05f };
            }
        }

        // ------------------------------------------------------------

        private void OnGUI()
        {
            // The style is built inside OnGUI because GUI.skin can only be read during GUI calls.
            if (!showMuteIndicator || !_muted) return;

            if (_muteStyle == null)
            {
                _muteStyle = new GUIStyle(GUI.skin.label);
                _muteStyle.fontSize = 13;
                _muteStyle.fontStyle = FontStyle.Bold;
                _muteStyle.alignment = TextAnchor.UpperRight;
            }

            // Depth and colour are saved and restored so the tint and depth apply only to this
            // label.
            int oldDepth = GUI.depth;
            Color oldColor = GUI.color;
            GUI.depth = 5;
            GUI.color = new Color(1f, 0.72f, 0.25f, 0.85f);
            // The text is right-aligned in a 210-pixel box whose left edge sits 220 pixels from
            // the screen's right side.
            GUI.Label(new Rect(Screen.width - 220f, 6f, 210f, 22f), "AUDIO MUTED  (F4)", _muteStyle);
            GUI.color = oldColor;
            GUI.depth = oldDepth;
        }

        private enum Bus
        {
            /// <summary>武器与击中反馈。最吵的一条，也是同屏声音最多的一条——调它要先想压爆音。</summary>
            Weapon,
            Explosion,
            Ui,
        }

        private struct Cue
        {
            public Bus Bus;
            public float Volume;
            public bool Spatial;
            public float MinDistance;   // 这两个只在 Spatial = true 时有效
            public float MaxDistance;
            public float Pitch;
            public float PitchJitter;   // 基准音高 × (1 ± jitter) 的随机抖动；"错开相位" 靠它
            public float MinInterval;   // 同音效两次播放的最小间隔（秒）
        }
    }
}
