/*
 * Holds a ship's tunable thrust, turn-rate and speed values as a serializable struct, with a
 * Default set of values and Sanitized, which returns a corrected copy.
 */
using System;
using UnityEngine;

namespace Spacefight.Core
{
    [Serializable]
    public struct ShipMotionSettings
    {
        [Header("推进")]
        [Tooltip("推进器最大加速度（米/秒²），同时也是速度保持控制器的加速度限幅")]
        public float thrust;

        [Tooltip("反向推进/减速加速度（米/秒²），通常小于 thrust")]
        public float reverseThrust;

        [Tooltip("横向平移加速度（米/秒²）。当前键位里 A/D 已改作滚转，侧移暂无按键")]
        public float strafeThrust;

        [Header("姿态（单位：度/秒、度/秒²）")]
        [Tooltip("偏航（Yaw）角速度上限（度/秒）")]
        public float yawSpeed;

        [Tooltip("俯仰（Pitch）角速度上限（度/秒）")]
        public float pitchSpeed;

        [Tooltip("滚转（Roll）角速度上限（度/秒）")]
        public float rollSpeed;

        [Tooltip("姿态转速的最大角加速度（度/秒²），越大转向越跟手")]
        public float turnAcceleration;

        [Header("速度（单位：米/秒）")]
        [Tooltip("硬性速度上限（米/秒）")]
        public float maxSpeed;

        [Tooltip("巡航速度：不按 W/S 时自动维持的前进速度。飞船永不静止")]
        public float cruiseSpeed;

        [Tooltip("最低前进速度：按 S 减速的下限，保证'永远向前'而不是停下来")]
        public float minSpeed;

        [Tooltip("速度响应增益：速度误差 × 该值 = 期望加速度。越大越快到达目标速度")]
        public float speedGain;

        [Tooltip("侧向速度阻尼：把不属于机头方向的速度分量拉掉，转弯时飞船会顺滑地'切'进新航向，而不是一直侧滑")]
        public float lateralDamping;

        public static ShipMotionSettings Default => new ShipMotionSettings
        {
            thrust = 30f,
            reverseThrust = 18f,
            strafeThrust = 16f,
            yawSpeed = 110f,
            pitchSpeed = 90f,
            rollSpeed = 140f,
            turnAcceleration = 900f,
            maxSpeed = 90f,
            cruiseSpeed = 40f,
            minSpeed = 15f,
            speedGain = 2.5f,
            lateralDamping = 1.5f
        };

        /// <summary>
        /// 返回修正后的副本：无效（≤0）的值回落到默认值，并把最低/巡航速度钳到速度上限之内。
        /// 巡航速度未设置时，最低速度和侧向阻尼也一并回落到默认值。
        /// </summary>
        public ShipMotionSettings Sanitized()
        {
            // Assigning this copies the struct, so the caller's value stays unchanged.
            ShipMotionSettings defaults = Default;
            ShipMotionSettings result = this;
            // Captured before cruiseSpeed is replaced below, because the minSpeed and
            // lateralDamping checks depend on whether cruise was originally unset.
            bool cruiseUnset = result.cruiseSpeed <= 0f;

            if (result.thrust <= 0f) result.thrust = defaults.thrust;
            if (result.reverseThrust <= 0f) result.reverseThrust = defaults.reverseThrust;
            // Only strafeThrust may stay zero; a negative value is raised to zero rather than
            // taking the default.
            if (result.strafeThrust < 0f) result.strafeThrust = 0f;
            if (result.yawSpeed <= 0f) result.yawSpeed = defaults.yawSpeed;
            if (result.pitchSpeed <= 0f) result.pitchSpeed = defaults.pitchSpeed;
            if (result.rollSpeed <= 0f) result.rollSpeed = defaults.rollSpeed;
            if (result.turnAcceleration <= 0f) result.turnAcceleration = defaults.turnAcceleration;
            if (result.maxSpeed <= 0f) result.maxSpeed = defaults.maxSpeed;
            if (result.speedGain <= 0f) result.speedGain = defaults.speedGain;
            if (result.cruiseSpeed <= 0f) result.cruiseSpeed = defaults.cruiseSpeed;
            // With cruise set, a zero minSpeed or lateralDamping is kept as zero; with cruise
            // unset, both take the defaults.
            if (cruiseUnset && result.minSpeed <= 0f) result.minSpeed = defaults.minSpeed;
            if (cruiseUnset && result.lateralDamping <= 0f) result.lateralDamping = defaults.lateralDamping;
            if (result.minSpeed < 0f) result.minSpeed = 0f;
            if (result.lateralDamping < 0f) result.lateralDamping = 0f;

            // Afterwards 0 ≤ minSpeed ≤ cruiseSpeed ≤ maxSpeed, with maxSpeed at least 1. E.g.
            // maxSpeed 20, minSpeed 25, cruise 40 gives minSpeed 20 and cruise 20.
            result.maxSpeed = Mathf.Max(result.maxSpeed, 1f);
            result.minSpeed = Mathf.Clamp(result.minSpeed, 0f, result.maxSpeed);
            result.cruiseSpeed = Mathf.Clamp(result.cruiseSpeed, result.minSpeed, result.maxSpeed);
            return result;
        }
    }
}
