/*
 * Fades a LineRenderer's start alpha to zero over a set duration while keeping its end fully
 * transparent, then destroys the GameObject this script is on.
 */
using UnityEngine;

namespace Spacefight.Weapons
{
    /// <summary>
    /// 给一次性激光 LineRenderer 用的淡出自毁脚本。
    /// </summary>
    public class LineFader : MonoBehaviour
    {
        private LineRenderer _line;
        private Color _color;
        private float _duration;
        private float _age;

        public void Init(LineRenderer line, Color color, float duration)
        {
            _line = line;
            _color = color;
            // The 0.01 floor keeps the division in Update finite.
            _duration = Mathf.Max(0.01f, duration);
        }

        private void Update()
        {
            // This check also fires when Update runs before Init, because _line is still null
            // then. Init therefore has to follow AddComponent directly.
            if (_line == null)
            {
                Destroy(gameObject);
                return;
            }

            _age += Time.deltaTime;
            float remain = 1.0f - Mathf.Clamp01(_age / _duration);
            _line.startColor = new Color(_color.r, _color.g, _color.b, _color.a * remain);
            _line.endColor = new Color(_color.r, _color.g, _color.b, 0.0f);

            if (_age >= _duration)
            {
                Destroy(gameObject);
            }
        }
    }
}
