/*
 * Builds a panel of three shortcut rows over a given UI root and binds the next key pressed to the
 * row the player chose. Show creates the dimmed overlay and the single static instance, and Build
 * lays out the rows. Each row's button calls StartListening, which arms Update to read the
 * keyboard on a later frame. Update refuses the game's own keys, swaps a clashing key with the
 * other row, writes the config entry, and Refresh redraws every row from the entries. Close,
 * Dismiss and OnDestroy all clear the static instance so Show can open a fresh one.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace GuineaPigsAndTreats.UI
{
    /// <summary>
    /// The keyboard-shortcut panel. Three rows, one row of text each — no sliders, no toggles,
    /// no tabs, nothing to inspect. Choosing a row puts it into listening mode, and the very next
    /// key you press becomes that row's key; the menu, the command wheel and the rear view all
    /// read the same three config entries, so nothing else has to know the panel exists.
    /// </summary>
    internal sealed class KeysOverlay : MonoBehaviour
    {
        /// <summary>
        /// The one live panel; the static properties and Dismiss read it, and it is cleared on
        /// close or destroy so the panel can be shown again.
        /// </summary>
        private static KeysOverlay s_open;

        /// <summary>A panel is up.</summary>
        public static bool IsOpen => s_open != null;

        /// <summary>Waiting for a key to be pressed.</summary>
        public static bool Listening => s_open != null && s_open._listening != null;

        /// <summary>Keys the game already uses; none of them may be taken for a shortcut.</summary>
        private static readonly HashSet<Key> GameKeys = new HashSet<Key>
        {
            Key.W, Key.A, Key.S, Key.D, Key.E, Key.Q, Key.R, Key.T, Key.V,
            Key.Space, Key.Tab, Key.LeftShift, Key.LeftCtrl, Key.Escape, Key.Enter, Key.Backquote,
            Key.UpArrow, Key.DownArrow, Key.LeftArrow, Key.RightArrow,
            Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9,
        };

        /// <summary>Opens the panel over `root`. `onClosed` runs when it's dismissed either way.</summary>
        public static void Show(RectTransform root, Action onClosed)
        {
            // A second call while a panel is up does nothing, so its onClosed is never stored or
            // called.
            if (s_open != null) return;

            var overlay = UiKit.Rect(root, "Keys");
            UiKit.Stretch(overlay);
            // The full-size translucent image sits behind the box and dims everything under it.
            overlay.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.55f);
            s_open = overlay.gameObject.AddComponent<KeysOverlay>();
            s_open._onClosed = onClosed;
            // s_open and _onClosed are both set before Build, so the Done button's Close can use
            // them.
            s_open.Build(overlay);
        }

        /// <summary>
        /// Filled in Build order (menu, commands, rear view); Refresh and the clash check both walk
        /// this list.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();
        private int _listenFrame;                // the frame Listening began, so its own press is not swallowed
        private TextMeshProUGUI _note;           // the shortcuts in force, or the one about to be rejected
        private Action _onClosed;
        /// <summary>
        /// The row awaiting a key, or null; Update does nothing while it is null.
        /// </summary>
        private Row _listening;

        private void Build(RectTransform overlay)
        {
            var box = UiKit.Panel(overlay, "Box", UiKit.Paper);
            var boxRect = box.rectTransform;
            boxRect.anchorMin = boxRect.anchorMax = new Vector2(0.5f, 0.5f);
            boxRect.pivot = new Vector2(0.5f, 0.5f);
            var column = box.gameObject.AddComponent<VerticalLayoutGroup>();
            column.padding = new RectOffset(34, 34, 26, 26);
            column.spacing = 16;
            column.childAlignment = TextAnchor.UpperCenter;
            column.childControlWidth = true;
            column.childControlHeight = true;
            column.childForceExpandWidth = false;
            column.childForceExpandHeight = false;
            // The box takes its preferred size from the column, so it grows with the rows and the
            // note instead of having a fixed size.
            var fit = box.gameObject.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var heading = UiKit.Text(boxRect, Lang.Get("keys.title"), 34, UiKit.Ink, TextAlignmentOptions.Center);
            heading.characterSpacing = 1f;

            // Only the menu row is built with mayBeOff false, so Delete or Backspace never clears
            // it.
            AddRow(boxRect, "keys.menu", Plugin.SummonKey, mayBeOff: false);
            AddRow(boxRect, "keys.commands", Plugin.CommandKey, mayBeOff: true);
            AddRow(boxRect, "keys.look_back", Plugin.RearViewKey, mayBeOff: true);

            _note = UiKit.Text(boxRect, "", 18, new Color(0.45f, 0.35f, 0.25f), TextAlignmentOptions.Center);
            _note.textWrappingMode = TextWrappingModes.Normal;
            _note.gameObject.AddComponent<LayoutElement>().preferredWidth = 640;
            // Fills the note with the hint before any row is chosen.
            ShowNote(null);

            var done = UiKit.Button(boxRect, Lang.Get("keys.done"), 200, () => Close(), out var doneLabel);
            UiKit.Fit(done, doneLabel);
            done.gameObject.GetComponent<LayoutElement>().flexibleWidth = 0;   // centred, not a column-wide bar

            UiKit.ApplyGameFont(gameObject);
            // The key buttons were created with empty text, so Refresh must run once all rows
            // exist.
            Refresh();
            UIInputHandler.SetSelectedObject(done.gameObject);
        }

        /// <summary>One shortcut: its name on the left, its current key on the only button it has.</summary>
        private void AddRow(Transform parent, string labelKey, ConfigEntry<string> entry, bool mayBeOff)
        {
            var line = UiKit.Rect(parent, $"Row_{labelKey}");
            var layout = line.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 20;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            var label = UiKit.Text(line, Lang.Get(labelKey), 23, UiKit.Ink, TextAlignmentOptions.MidlineLeft);
            label.textWrappingMode = TextWrappingModes.Normal;
            var width = label.gameObject.AddComponent<LayoutElement>();
            width.preferredWidth = 440;
            width.minHeight = 52;

            // The button's lambda captures row, so each button starts listening on its own row;
            // Value is filled in only after the button exists.
            var row = new Row { Entry = entry, MayBeOff = mayBeOff };
            var key = UiKit.Button(line, "", 180, () => StartListening(row), out var text);
            UiKit.Fit(key, text);
            row.Value = text;
            _rows.Add(row);
        }

        /// <summary>Choosing a row starts listening for its key; choosing the same row again
        /// stops listening and keeps the old one.</summary>
        private void StartListening(Row row)
        {
            // Choosing a different row while one is listening just moves listening to it, and the
            // first row keeps its key.
            if (_listening == row)
            {
                _listening = null;
                Refresh();
                return;
            }
            _listening = row;
            // Remembered so Update can skip the frame of the press that chose the row.
            _listenFrame = Time.frameCount;
            ShowNote(null);
            Refresh();
        }

        private void Update()
        {
            if (_listening == null) return;

            // The press that chose this row is still registered in the frame listening began;
            // catching it now would bind the row to that key.
            if (Time.frameCount <= _listenFrame) return;

            var keyboard = Keyboard.current;
            if (keyboard == null) return;

            KeyControl pressed = null;
            // Takes the first pressed key in allKeys order; any other keys pressed in the same
            // frame are ignored.
            foreach (var key in keyboard.allKeys)
                if (key != null && key.wasPressedThisFrame) { pressed = key; break; }
            if (pressed == null) return;

            var row = _listening;
            var code = pressed.keyCode;
            // Listening ends before the key is judged, so a refused key also ends listening and
            // the row keeps its old key.
            _listening = null;

            if (code == Key.Delete || code == Key.Backspace)
            {
                // Only rows with an off switch can be cleared; the menu key always has to mean something.
                if (row.MayBeOff) row.Entry.Value = "";
                // For the menu row this branch changes nothing; it only puts the hint back.
                ShowNote(null);
            }
            else if (GameKeys.Contains(code))
            {
                // Escape is in GameKeys, so it lands here and is refused with a note instead of
                // cancelling quietly.
                ShowNote(Lang.Get("keys.taken", ("key", code.ToString())));
            }
            else
            {
                // A key can only have one meaning. A row that already holds it gets this row's
                // old key in exchange.
                var previous = row.Entry.Value;
                // Matching ignores case and surrounding spaces. If the menu row held F1 and the
                // player presses G while the commands row holds " g", the commands row gets F1 and
                // the menu row gets G.
                foreach (var other in _rows)
                    if (other != row && string.Equals(other.Entry.Value.Trim(), code.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        // The menu key may never be off, so a row that is off cannot take it.
                        if (!other.MayBeOff && previous.Trim().Length == 0)
                        {
                            ShowNote(Lang.Get("keys.menu_taken", ("key", code.ToString())));
                            Refresh();
                            return;
                        }
                        other.Entry.Value = previous;
                    }

                // Stored as the Key enum name, such as F1 or G; Refresh upper-cases it for
                // display.
                row.Entry.Value = code.ToString();
                ShowNote(null);
            }
            Refresh();
        }

        /// <summary>The note under the rows always holds something — what is in force when nothing
        /// is wrong, and that it could not be taken when it is — so the panel never comes up empty
        /// while it waits for a key.</summary>
        private void ShowNote(string warning)
        {
            // A warning is wrapped in colour markup; null shows the hint instead, so the note is
            // never blank.
            _note.text = UiKit.KeepKoreanWords(warning != null
                ? $"<color=#B4372B>{warning}</color>"
                : Lang.Get("keys.hint"));
        }

        private void Refresh()
        {
            foreach (var row in _rows)
            {
                // A whitespace-only value counts as off, matching the Trim in the clash check.
                var key = row.Entry.Value.Trim();
                row.Value.text = UiKit.KeepKoreanWords(row == _listening
                    ? Lang.Get("keys.press")
                    : key.Length == 0 ? Lang.Get("keys.off") : key.ToUpperInvariant());
                row.Value.color = row == _listening ? UiKit.Accent : UiKit.Ink;
            }
        }

        /// <summary>Leaves without firing <c>onClosed</c>.</summary>
        public static void Dismiss()
        {
            if (s_open == null) return;
            // Clearing _onClosed keeps the callback from running; the panel is destroyed directly
            // and Close is never called.
            s_open._onClosed = null;
            Destroy(s_open.gameObject);
            s_open = null;
        }

        private void Close()
        {
            // s_open is cleared before the deferred Destroy, so IsOpen is already false and
            // onClosed may call Show again.
            if (s_open == this) s_open = null;
            Destroy(gameObject);
            _onClosed?.Invoke();
        }

        private void OnDestroy()
        {
            // Covers destruction by any other path, such as along with its root, where neither
            // Close nor Dismiss runs.
            if (s_open == this) s_open = null;
        }

        /// <summary>
        /// Ties one config entry to the label that shows its key; MayBeOff says whether Delete or
        /// Backspace may blank it.
        /// </summary>
        private sealed class Row
        {
            public ConfigEntry<string> Entry;
            public TextMeshProUGUI Value;
            public bool MayBeOff;
        }
    }
}
