/*
 * Decides the battle outcome from two events: the player's Health Died gives Defeat, and the
 * spawner's AllCleared gives Victory. Awake caches the player's components and finds a spawner,
 * and OnEnable and OnDisable attach and detach the handlers. SetState publishes the first outcome
 * through a result sound and StateChanged, and OnGUI draws a temporary result panel while the
 * banner flag is on.
 */
using System;
using Spacefight.AI;
using Spacefight.Core;
using Spacefight.Ship;
using Spacefight.Weapons;
using UnityEngine;

namespace Spacefight.Game
{
    /// <summary>
    /// 战斗流程：胜利 / 失败判定。
    ///
    /// 只负责「判定」，不负责「决定下一步做什么」—— 胜利 / 失败由 UI 或重开逻辑消费。
    /// </summary>
    public class BattleFlow : MonoBehaviour
    {
        /// <summary>
        /// Fighting is the only non-final state; the handlers never move Victory or Defeat back to
        /// it.
        /// </summary>
        public enum BattleState { Fighting, Victory, Defeat }

        [Header("引用")]
        [Tooltip("玩家飞船的根物体")]
        [SerializeField] private Transform playerRoot;
        [Tooltip("波次生成器。留空则从场景里自动找一个")]
        [SerializeField] private EnemySpawner spawner;

        [Header("行为")]
        [Tooltip("玩家阵亡后是否冻结其驾驶与开火输入")]
        [SerializeField] private bool freezePlayerOnDefeat = true;
        [Tooltip("临时结果横幅（正式战斗 UI 完成后删掉）")]
        [SerializeField] private bool showTemporaryBanner = true;

        public BattleState State { get; private set; } = BattleState.Fighting;
        public event Action<BattleState> StateChanged;

        private Health _playerHealth;
        private PlayerShipMotor _playerMotor;
        private PlayerWeaponInput _playerWeapons;

        public bool IsFinished => State != BattleState.Fighting;
        /// <summary>开启 / 关闭临时结果横幅</summary>
        public void SetTemporaryBanner(bool value) => showTemporaryBanner = value;
        /// <summary>设置玩家根物体。Awake 读取它，所以要在物体激活前调用。</summary>
        public void SetPlayerRoot(Transform root) => playerRoot = root;

        private void Awake()
        {
            State = BattleState.Fighting;

            // If no EnemySpawner is found, no AllCleared handler is attached and Victory is never
            // reached through this class.
            if (spawner == null) spawner = FindObjectOfType<EnemySpawner>();
            // Components are looked up only once; if playerRoot is unset at this point, no Died
            // handler is attached and Defeat cannot be detected.
            if (playerRoot != null)
            {
                _playerHealth = playerRoot.GetComponent<Health>();
                _playerMotor = playerRoot.GetComponent<PlayerShipMotor>();
                _playerWeapons = playerRoot.GetComponent<PlayerWeaponInput>();
            }
        }

        private void OnEnable()
        {
            if (_playerHealth != null) _playerHealth.Died += HandlePlayerDied;
            if (spawner != null) spawner.AllCleared += HandleAllWavesCleared;
        }

        private void OnDisable()
        {
            if (_playerHealth != null) _playerHealth.Died -= HandlePlayerDied;
            if (spawner != null) spawner.AllCleared -= HandleAllWavesCleared;
        }

        private void HandlePlayerDied()
        {
            // The first outcome wins: a player death after all waves are cleared leaves the state
            // at Victory.
            if (IsFinished) return;

            if (spawner != null) spawner.StopSpawning();

            if (freezePlayerOnDefeat)
            {
                // Only the enabled flags change; the components stay on the player object.
                if (_playerMotor != null) _playerMotor.enabled = false;
                if (_playerWeapons != null) _playerWeapons.enabled = false;
            }

            SetState(BattleState.Defeat);
        }

        private void HandleAllWavesCleared()
        {
            if (IsFinished) return;
            SetState(BattleState.Victory);
        }

        private void SetState(BattleState state)
        {
            // Guards against repeating the log, sound and event for a state that is already set.
            if (State == state) return;
            State = state;
            Debug.Log($"[BattleFlow] 战斗结束：{state}");
            Spacefight.Audio.GameAudio.BattleResult(State == BattleState.Victory);
            // Invoked after State is assigned, so listeners reading State or IsFinished see the
            // new outcome.
            StateChanged?.Invoke(state);
        }

        // ------------------------------------------------------------------
        // 临时结果横幅 —— 正式战斗 UI 接入后删除
        // ------------------------------------------------------------------

        private void OnGUI()
        {
            if (!showTemporaryBanner || State == BattleState.Fighting) return;

            string title = State == BattleState.Victory ? "VICTORY" : "DEFEAT";
            string sub = State == BattleState.Victory ? "All waves cleared" : "Your ship was destroyed";

            // A 460×130 panel centred horizontally with its top at 28% of screen height; on
            // 1920×1080 it spans x 730–1190 starting at y 302.4.
            var rect = new Rect(Screen.width * 0.5f - 230f, Screen.height * 0.28f, 460f, 130f);
            var oldColor = GUI.color;
            GUI.color = State == BattleState.Victory
                ? new Color(0.35f, 0.75f, 0.40f, 0.85f)
                : new Color(0.75f, 0.25f, 0.22f, 0.85f);
            GUI.Box(rect, GUIContent.none);
            // GUI.color applies to all later GUI drawing, so it is restored before the labels and
            // any other OnGUI code draw.
            GUI.color = oldColor;

            var titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 36,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperCenter
            };
            var subStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 15,
                alignment = TextAnchor.LowerCenter
            };

            // The title sits 26 px below the panel top and the subtitle 44 px above its bottom,
            // both across the full panel width.
            GUI.Label(new Rect(rect.x, rect.y + 26f, rect.width, 48f), title, titleStyle);
            GUI.Label(new Rect(rect.x, rect.yMax - 44f, rect.width, 28f), sub, subStyle);
        }
    }
}
