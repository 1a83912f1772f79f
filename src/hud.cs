/*
 * Draws text, filled boxes and a fading full-screen hit flash with Unity's immediate-mode GUI, so
 * the drawing calls belong inside OnGUI. Boxes and the flash share one 1×1 white texture tinted
 * through GUI.color; Flash only arms a 0.25 s timer that DrawFlash counts down in unscaled time
 * while it paints.
 */
using UnityEngine;

namespace FlatPlayer
{
    /// <summary>On-screen labels, boxes and the hit flash, drawn with plain Unity GUI.</summary>
    public static class Hud
    {
        static Texture2D _px;
        static GUIStyle _style;
        static Color _flash;
        static float _flashT;

        static Texture2D Px
        {
            get
            {
                // Built lazily and flagged so that unloading unused assets does not drop it.
                if (_px == null)
                {
                    _px = new Texture2D(1, 1);
                    _px.SetPixel(0, 0, Color.white);
                    _px.Apply();
                    _px.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                return _px;
            }
        }

        public static void Label(Rect r, string s, int size, Color c, TextAnchor a)
        {
            if (_style == null) _style = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
            _style.fontSize = size;
            _style.alignment = a;
            var old = GUI.color;
            // A black copy offset 2 px down and right, at 80% of the text's alpha, serves as a
            // drop shadow.
            GUI.color = new Color(0, 0, 0, 0.8f * c.a);
            GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), s, _style);
            GUI.color = c;
            GUI.Label(r, s, _style);
            GUI.color = old;
        }

        public static void Box(Rect r, Color c)
        {
            var old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Px);
            GUI.color = old;
        }

        /// <summary>A full-screen flash for a hit.</summary>
        public static void Flash(Color c) { _flash = c; _flashT = 0.25f; }

        public static void DrawFlash()
        {
            if (_flashT <= 0f) { return; }
            _flashT -= Time.unscaledDeltaTime;
            // Alpha falls from 0.7 to 0; with 0.125 s left it is 0.35.
            Box(new Rect(0, 0, Screen.width, Screen.height), new Color(_flash.r, _flash.g, _flash.b, Mathf.Clamp01(_flashT / 0.25f) * 0.7f));
        }
    }
}
