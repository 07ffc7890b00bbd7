// Stand-in for Unity's engine API (not Unity): editor gizmos. OnDrawGizmos* methods are editor-only
// and never called here, so these draw nothing.
namespace UnityEngine
{
    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}
