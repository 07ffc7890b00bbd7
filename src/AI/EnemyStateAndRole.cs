/*
 * Declares the enemy flight states and the formation roles that EnemySpawner.RoleForIndex hands to
 * each ship's pilot.
 */
namespace Spacefight.AI
{
    /// <summary>敌机的飞行状态。</summary>
    public enum EnemyState
    {
        Patrol,
        Pursue,
        Attack,
        BreakOff,
        Evade,
    }

    /// <summary>敌机在编队中的角色。</summary>
    public enum EnemyRole
    {
        Leader,
        Wingman,
        Flanker,
    }
}
