/*
 * Holds physics layer numbers and scene names as compile-time constants. The AI components build
 * layer masks from these with 1 << layer, so LayerEnemy 9 becomes mask 512.
 */
namespace Spacefight.Core
{
    /// <summary>
    /// 层号与场景名常量。
    /// </summary>
    public static class GameConstants
    {
        public const int LayerDefault    = 0;
        public const int LayerShip       = 8;
        public const int LayerEnemy      = 9;
        public const int LayerAsteroid   = 10;
        public const int LayerPlayerShot = 11;
        public const int LayerEnemyShot  = 12;
        public const int LayerScenery    = 13;

        public const string SceneMainMenu = "MainMenu";
        public const string SceneBattle   = "Battle";
    }
}
