/*
 * Two SGUI modifiers animate a single element: WaveY moves it up and down on a sine wave, and
 * RainbowShift cycles its hue. IntroWave builds a one-line strip of single-character labels that
 * carry both modifiers and appends it to the console root once. Both modifiers time themselves
 * from Time.realtimeSinceStartup, so Time.timeScale does not affect them.
 */
using SGUI;
using UnityEngine;

namespace LoopTheGungeon.Console
{
    // Per-glyph vertical wave for SGUI elements.
    public sealed class WaveY : SModifier
    {
        private float _startTime;
        private Vector2 _basePos;
        /// <summary>
        /// The base position is captured on the first Update, not in Init. After that, each Update
        /// overwrites any other change to the element's position.
        /// </summary>
        private bool _hasBase;
        private readonly float _amp;
        private readonly float _speed;
        private readonly float _phaseOffset;

        public WaveY(float amp, float speed, float phaseOffset)
        {
            _amp = amp;
            _speed = speed;
            _phaseOffset = phaseOffset;
        }

        public override void Init()
        {
            _startTime = Time.realtimeSinceStartup;
            _hasBase = false;
        }

        public override void Update()
        {
            if (!_hasBase)
            {
                _basePos = Elem.Position;
                _hasBase = true;
            }
            // The phase is elapsed * 3 * speed + offset. At speed 1.5 that is 4.5 rad/s, a period
            // of about 1.4 s, and with amp 2 the element moves ±2 units.
            var offset = Mathf.Sin((Time.realtimeSinceStartup - _startTime) * 3f * _speed + _phaseOffset) * _amp;
            Elem.Position = new Vector2(_basePos.x, _basePos.y + offset);
        }
    }

    // Cycles the element's hue continuously.
    public sealed class RainbowShift : SModifier
    {
        private float _startTime;
        private readonly float _hue0;
        private readonly float _sat;
        private readonly float _val;
        private readonly float _hueSpeed;

        public RainbowShift(float baseHue, float saturation, float value, float hueSpeed)
        {
            _hue0 = baseHue;
            _sat = saturation;
            _val = value;
            _hueSpeed = hueSpeed;
        }

        public override void Init()
        {
            _startTime = Time.realtimeSinceStartup;
        }

        public override void Update()
        {
            var elapsed = Time.realtimeSinceStartup - _startTime;
            // Repeat wraps the hue into [0, 1), so 0.9 plus 0.2 becomes 0.1. At a speed of 0.25 a
            // full cycle takes 4 seconds.
            var h = Mathf.Repeat(_hue0 + elapsed * _hueSpeed, 1f);
            Elem.Foreground = Color.HSVToRGB(h, _sat, _val);
        }
    }

    // Floating rainbow text wave in the SGUI console. Logged at most once.
    public static class IntroWave
    {
        /// <summary>
        /// Set before text and console are checked, so an empty text or an early return still uses
        /// up the single call.
        /// </summary>
        private static bool _logged;

        public static void LogIntro(string text, int chunkSize = 1, float amplitude = 2f, float speed = 1.5f, float phaseStep = 0.2f, float saturation = 0.95f, float value = 1f, float hueOffset = -1f)
        {
            if (_logged) return;
            _logged = true;
            if (string.IsNullOrEmpty(text)) return;
            // Values below 1 become 1, so the division at the phase step is never by zero.
            if (chunkSize < 1) chunkSize = 1;
            try
            {
                var console = ETGModConsole.Instance;
                if (console is null || console.GUI is null) return;
                var root = console.GUI[0];
                if (root is null) return;

                // A negative offset is taken from the current ticks modulo 1,000,000, divided by
                // 1,000,000, which gives a start hue in [0, 1).
                if (hueOffset < 0f) hueOffset = (System.DateTime.UtcNow.Ticks % 1000000L) / 1000000f;

                var strip = new SGroup { Size = new Vector2(20000f, 32f), AutoLayoutPadding = 0 };
                strip.Background = new Color(0, 0, 0, 0);
                // Wide group with horizontal layout keeps all glyphs on one line.
                strip.AutoLayout = (g) => g.AutoLayoutHorizontal;

                var n = text.Length;
                var idx = 0;
                for (var i = 0; i < n; i++)
                {
                    var c = text[i];
                    // Spaces get a 10x10 clear rect and do not advance idx, so the hue and phase
                    // continue from the previous glyph.
                    if (c == ' ')
                    {
                        // Spacer preserves inter-word gaps
                        strip.Children.Add(new SRect(Color.clear) { Size = Vector2.one * 10f });
                        continue;
                    }
                    // n counts spaces too, so with spaces the last glyph stays below t = 1. For
                    // "ab", t is 0 and then 1, and both wrap to the same hue.
                    var t  = n <= 1 ? 0f : (idx / Mathf.Max(1f, n - 1f));
                    var h  = Mathf.Repeat(hueOffset + t, 1f);
                    // Phase grows by phaseStep / chunkSize per glyph. With the defaults, the fifth
                    // glyph (idx 4) gets 0.8 rad. chunkSize has no other effect.
                    var ph = idx * (phaseStep / Mathf.Max(1, chunkSize));
                    var lbl = new SLabel(c.ToString())
                    {
                        Foreground = Color.HSVToRGB(h, saturation, value),
                    };
                    lbl.With.Add(new WaveY(amplitude, speed, ph));
                    // The hue speed is fixed at 0.25 regardless of the parameters, and each glyph
                    // starts from its own hue.
                    lbl.With.Add(new RainbowShift(h, saturation, value, 0.25f));
                    strip.Children.Add(lbl);
                    idx++;
                }

                root.Children.Add(strip);
            }
            catch
            {
                // swallow all errors so the console still loads
            }
        }
    }
}
