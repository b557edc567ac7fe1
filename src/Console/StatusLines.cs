/*
 * Renders colored, pipe-separated status rows directly into the mod console's SGUI tree instead of
 * as plain log text. Each row is a horizontal SGroup appended to the first GUI child. Its text is
 * split at spaces and pipes into separate labels, so the header, body and pipes each get their own
 * color. BeginBlock and EndBlock share an open flag that limits the pre-row spacer to one per
 * block. After each row, a coroutine waits one frame and then focuses the second GUI child.
 */
using System.Collections;
using System.Collections.Generic;
using SGUI;
using UnityEngine;

namespace LoopTheGungeon.Console
{
    public static class StatusLines
    {
        // Wide, one-line-tall size for each status row.
        private static readonly Vector2 BigSize = new Vector2(20000f, LineHeight);
        /// <summary>
        /// This is a const, so the BigSize initializer above already sees 28 despite the order.
        /// Spacers in a row use the same height.
        /// </summary>
        private const float LineHeight = 28f;

        // Spacer height added after a row.
        private const float GapHeight = 4f;

        // Spacer sizes around StatusLines blocks.
        private const float PreBlockPad = 0.1f;
        /// <summary>
        /// Only used when isLastInBlock is true: -11.5 + 4 gives -7.5, which is clamped to 0, so no
        /// spacer is added.
        /// </summary>
        private const float PostBlockPad = -11.5f;

        /// <summary>
        /// Shared by all rows. Calling BeginBlock twice without EndBlock adds only one spacer.
        /// </summary>
        private static bool _blockOpen;

        public static void BeginBlock()
        {
            // With no console root, nothing is added and the flag is left unchanged.
            if (!TryGetRoot(out var root)) return;

            // Idempotent: don't stack pre-spacers across nested calls.
            if (_blockOpen) return;
            _blockOpen = true;

            root.Children.Add(new SRect(Color.clear) { Size = new Vector2(1f, PreBlockPad) });
        }

        public static void EndBlock()
        {
            // The flag is cleared even without a root, so a later BeginBlock is not blocked.
            if (!TryGetRoot(out var root))
            {
                _blockOpen = false;
                return;
            }
            if (!_blockOpen) return;
            _blockOpen = false;
            // No post-spacer here — the next block emits its own pre-spacer.
        }

        /// <summary>
        /// The root is the first GUI child cast to SGroup. A missing console, missing GUI, wrong
        /// type or any exception while reading all return false.
        /// </summary>
        private static bool TryGetRoot(out SGroup root)
        {
            root = null;
            try
            {
                var console = ETGModConsole.Instance;
                if (console is null || console.GUI is null) return false;
                root = console.GUI[0] as SGroup;
                return root != null;
            }
            catch { return false; }
        }

        private static Color Hex(string hex)
        {
            // Null, empty or unparsable strings fall back to white.
            if (string.IsNullOrEmpty(hex)) return Color.white;
            return ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.white;
        }

        // Splits text at spaces and inserts fixed-width spacers so the gaps are kept.
        private const float SpaceW = 8f;

        /// <summary>
        /// Each space becomes an 8-wide transparent rect. For example, "a  b" yields label a, two
        /// spacers and label b, and a leading space yields a spacer with no label before it.
        /// </summary>
        private static void AddTextPreserveSpaces(SGroup container, string text, Color color)
        {
            if (string.IsNullOrEmpty(text)) return;
            int runStart = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == ' ')
                {
                    if (i > runStart)
                        container.Children.Add(new SLabel(text.Substring(runStart, i - runStart)) { Foreground = color });
                    container.Children.Add(new SRect(Color.clear) { Size = new Vector2(SpaceW, LineHeight) });
                    runStart = i + 1;
                }
            }
            if (runStart < text.Length)
                container.Children.Add(new SLabel(text.Substring(runStart)) { Foreground = color });
        }

        // Always go through SGUI.
        public static void LogWithColoredPipes(string header, string headerHex, string body, string bodyHex, string pipeHex, bool isLastInBlock = false)
        {
            if (!TryGetRoot(out var root)) return;
            try
            {
                var headerColor = Hex(headerHex);
                var bodyColor   = Hex(bodyHex);
                var pipeColor   = Hex(pipeHex);

                // Wide group forces horizontal layout on one line.
                var container = new SGroup { Size = BigSize, AutoLayoutPadding = 0 };
                container.Background = new Color(0, 0, 0, 0);
                container.AutoLayout = (g) => g.AutoLayoutHorizontal;

                AddTextPreserveSpaces(container, header ?? "", headerColor);
                // A fixed 10-wide gap separates the header from the body.
                container.Children.Add(new SRect(Color.clear) { Size = new Vector2(10f, LineHeight) });

                var text = body ?? "";
                var last = 0;
                // For example, "HP=+20% | X |" becomes the text run, a pipe label, the run " X ",
                // and another pipe label. Text after the last pipe is added below.
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i] == '|')
                    {
                        if (i > last) AddTextPreserveSpaces(container, text.Substring(last, i - last), bodyColor);
                        container.Children.Add(new SLabel("|") { Foreground = pipeColor });
                        last = i + 1;
                    }
                }
                if (last < text.Length) AddTextPreserveSpaces(container, text.Substring(last), bodyColor);

                root.Children.Add(container);

                // With the default false, a 4-high spacer follows the row.
                var postSpacerH = isLastInBlock ? Mathf.Max(0f, PostBlockPad + GapHeight) : GapHeight;
                if (postSpacerH > 0f) root.Children.Add(new SRect(Color.clear) { Size = new Vector2(1f, postSpacerH) });

                // Focus is requested again after every row that is added.
                RefocusNextFrame();
            }
            catch { /* swallow — the wrapper isn't critical */ }
        }

        public static void RefocusNextFrame()
        {
            try
            {
                var ec = ETGModConsole.Instance;
                if (ec == null) return;
                // The coroutine runs on GameManager.Instance. A missing GameManager throws, and
                // the exception is swallowed.
                GameManager.Instance.StartCoroutine(RefocusCR());
            }
            catch { }
        }
        private static IEnumerator RefocusCR()
        {
            // Waits one frame, so the focus happens after the newly added children.
            yield return null;
            try
            {
                var ec = ETGModConsole.Instance;
                if (ec == null || ec.GUI == null) yield break;
                // At least two GUI children are needed, because the second one is focused.
                if (ec.GUI.Children.Count <= 1) yield break;
                var focusTarget = ec.GUI[1];
                if (focusTarget == null) yield break;
                focusTarget.Focus();
            }
            catch { }
        }
    }
}
