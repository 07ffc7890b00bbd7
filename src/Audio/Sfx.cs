/*
 * Names each sound effect as an enum id; the members take implicit values 0 to 11 in declaration
 * order, so inserting one earlier shifts every later value.
 */
namespace Spacefight.Audio
{
    /// <summary>
    /// 音效 id。id 是接口，AudioClip 是数据。
    /// </summary>
    public enum Sfx
    {
        CannonShot,
        MissileLaunch,
        ExplosionSmall,
        ExplosionLarge,
        HullHit,
        ShieldHit,
        ShieldBreak,
        EngineLoop,
        LockAcquired,
        WaveAlarm,
        Victory,
        Defeat,
    }
}
