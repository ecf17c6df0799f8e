/*
 * Builds and drives every screen of the game's interface on one overlay canvas: a menu, an in-game
 * HUD, a pause box, a victory page, a settings page rebuilt on each open, and a black full-screen
 * fade. Init must run first; it creates the canvas, builds each screen hidden and then places the
 * HUD from the stored settings. Button presses only invoke the public callbacks, so the director
 * decides what happens next and calls the Show methods back. Settings controls write straight into
 * Store.Settings and go through Changed, which re-places the HUD and tells the director. Update
 * advances the fade, the toast timer and the fading HUD notes each frame on unscaled time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BRARIRIO
{
    // ============================================================
    //  GameUI: every screen on one screen-space canvas (menu, HUD,
    //  pause, settings, victory) plus the full-screen fade.
    //  The director owns the flow; this only shows things and
    //  reports button presses through the on* callbacks.
    // ============================================================
    public class GameUI : MonoBehaviour
    {
        // Plain fields, assigned and invoked by the director.
        public Action onPlay, onContinue, onNewRun, onQuit;
        /// <summary>
        /// Each button invokes its callback with ?.Invoke, so a callback left unassigned makes the
        /// button do nothing.
        /// </summary>
        public Action onResume, onRestart, onQuitToMenu;
        public Action onVictoryNewRun, onVictoryMenu;
        public Action onSettingsChanged;

        /// <summary>
        /// Option labels whose index is the stored settings value; Corners follows the order
        /// Corner() decodes: odd means right, 2 and up means bottom.
        /// </summary>
        static readonly string[] Qualities = { "LOW", "NORMAL", "HIGH" };
        static readonly string[] DisplayModes = { "FULLSCREEN", "BORDERLESS", "WINDOWED" };
        static readonly string[] Corners = { "TOP LEFT", "TOP RIGHT", "BOTTOM LEFT", "BOTTOM RIGHT" };
        static readonly string[] OffOn = { "OFF", "ON" };

        /// <summary>
        /// A note lives 3.5 seconds, and at most 5 are shown; a sixth pushes the oldest out at
        /// once.
        /// </summary>
        const float NoteLife = 3.5f;
        const int MaxNotes = 5;

        /// <summary>
        /// One HUD note: its label, its full-opacity color, and its age in unscaled seconds that
        /// Update uses to fade and expire it.
        /// </summary>
        class Note
        {
            public Text text;
            public Color color;
            public float age;
        }

        /// <summary>
        /// _settingsFrom is the screen that was hidden when settings opened; it is shown again on
        /// close and is null while settings are closed.
        /// </summary>
        RectTransform _canvas, _settingsHost;
        GameObject _menu, _hud, _pause, _victory, _settings, _settingsFrom;

        // menu
        Text _menuStatus, _menuRun;
        Button _continueBtn, _newRunBtn;

        // HUD
        RectTransform _hudBox, _noteArea;
        Text _hudLevel, _hudName, _hudZone, _toast;
        readonly List<Note> _notes = new List<Note>();
        float _toastT;

        // victory
        Text _victoryLevels, _victoryStats;
        GameObject _victoryButtons;

        // fade: linear progress, eased on screen; starts opaque (the first spawn happens behind it)
        Image _fade;
        /// <summary>
        /// Starts at 1 so the screen is black until the director fades it out.
        /// </summary>
        float _fadeT = 1f, _fadeTarget = 1f, _fadeRate = 1f;

        /// <summary>
        /// Without a fade image this reports the linear progress, not the eased alpha the image
        /// would show.
        /// </summary>
        public float FadeAlpha => _fade ? _fade.color.a : _fadeT;
        public bool SettingsOpen => _settings && _settings.activeSelf;
        /// <summary>
        /// Since expired notes leave the list, this count is the number on screen.
        /// </summary>
        public int VisibleNotes => _notes.Count;   // notes are dropped once faded out

        // ---------- build ----------
        public void Init(GameAssets a)
        {
            // Each role falls back to the other fonts in turn, so one supplied font serves all
            // three; with no assets all three are null.
            Font body = a ? a.uiFont : null, title = a ? a.titleFont : null, hud = a ? a.hudFont : null;
            UIKit.Body = First(body, title, hud);
            UIKit.Title = First(title, body, hud);
            UIKit.Heavy = First(hud, title, body);

            // The canvas is a child of this object, so destroying the GameUI removes the whole
            // interface.
            var cgo = new GameObject("Canvas", typeof(RectTransform));
            cgo.transform.SetParent(transform, false);
            var canvas = cgo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 10;
            var scaler = cgo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Layout is authored for 1920x1080 and scaled by an even blend of screen width and
            // height.
            scaler.matchWidthOrHeight = 0.5f;
            _canvas = (RectTransform)cgo.transform;

            BuildHud();
            BuildMenu();
            BuildPause();
            BuildVictory();
            // The settings page is created later inside this host, which is a sibling before the
            // fade, so it sits above the other screens but under the fade.
            _settingsHost = UIKit.Rect(_canvas, "SettingsHost", Vector2.zero, Vector2.one);

            // built last so it covers everything
            _fade = UIKit.Panel(_canvas, "Fade", Vector2.zero, Vector2.one, Color.black);
            // Unity draws later siblings on top, so the fade covers all screens; with raycasting
            // off it never swallows clicks, even when opaque.
            _fade.raycastTarget = false;

            // The HUD, menu, pause and victory screens start hidden; the director turns on what it
            // needs.
            _menu.SetActive(false); _hud.SetActive(false); _pause.SetActive(false); _victory.SetActive(false);
            // Places the HUD block from the stored settings right after it exists.
            ApplyScale();
        }

        /// <summary>
        /// Returns the first non-null font, or null when every argument is null.
        /// </summary>
        static Font First(params Font[] fonts)
        {
            foreach (var f in fonts) if (f != null) return f;
            return null;
        }

        /// <summary>A label on a horizontal strip of the parent, <paramref name="top"/> pixels down from its top edge.</summary>
        static Text Line(Transform parent, string text, float top, float h, int size, Font f, Color c, TextAnchor a)
        {
            // Example: top 66 and h 32 give a strip spanning 66 to 98 pixels below the parent's
            // top edge, across its full width.
            var t = UIKit.Label(parent, text, size, f, c, a);
            var r = (RectTransform)t.transform;
            r.anchorMin = new Vector2(0, 1); r.anchorMax = new Vector2(1, 1);
            r.offsetMin = new Vector2(0, -top - h); r.offsetMax = new Vector2(0, -top);
            return t;
        }

        /// <summary>
        /// A full-screen black panel with alpha dim, dimming whatever lies under the page.
        /// </summary>
        static GameObject Page(Transform parent, string name, float dim)
        {
            return UIKit.Panel(parent, name, Vector2.zero, Vector2.one, new Color(0, 0, 0, dim)).gameObject;
        }

        void BuildMenu()
        {
            _menu = Page(_canvas, "Menu", 0.25f);
            // The menu column covers the left 34% of the screen in the Glass color.
            var col = UIKit.Panel(_menu.transform, "Column", Vector2.zero, new Vector2(0.34f, 1f), UIKit.Glass).transform;

            var title = Line(col, "BRARIRIO", 110, 130, 96, UIKit.Heavy, UIKit.Ink, TextAnchor.MiddleLeft);
            ((RectTransform)title.transform).offsetMin += new Vector2(70, 0);
            UIKit.Outline(title, 4f, 0.8f);
            _menuRun = Line(col, "", 250, 36, 22, UIKit.Body, UIKit.Dim, TextAnchor.MiddleLeft);
            ((RectTransform)_menuRun.transform).offsetMin += new Vector2(76, 0);

            // The buttons stack in the column between 160 pixels above its bottom and 330 below
            // its top, 48 pixels in from each side.
            var stack = UIKit.Rect(col, "Buttons", new Vector2(0, 0), new Vector2(1, 1), new Vector2(48, 160), new Vector2(-48, -330));
            UIKit.VStack(stack, 6f);
            UIKit.Button(stack, "Play", () => onPlay?.Invoke());
            _continueBtn = UIKit.Button(stack, "Continue", () => onContinue?.Invoke());
            _newRunBtn = UIKit.Button(stack, "New run", () => onNewRun?.Invoke());
            UIKit.Button(stack, "Settings", () => OpenSettings(_menu));
            UIKit.Button(stack, "Quit", () => onQuit?.Invoke());

            // The status line is anchored to the column's bottom edge, 50 to 90 pixels up.
            _menuStatus = UIKit.Label(col, "", 20, UIKit.Body, UIKit.Dim, TextAnchor.MiddleLeft);
            var sr = (RectTransform)_menuStatus.transform;
            sr.anchorMax = new Vector2(1, 0); sr.offsetMin = new Vector2(76, 50); sr.offsetMax = new Vector2(-20, 90);
        }

        void BuildHud()
        {
            _hud = UIKit.Rect(_canvas, "HUD", Vector2.zero, Vector2.one).gameObject;
            // The corner block is 560 by 380; ApplyScale later moves its anchor, pivot and
            // position to the chosen corner.
            _hudBox = UIKit.Rect(_hud.transform, "Corner", Vector2.up, Vector2.up);
            _hudBox.sizeDelta = new Vector2(560, 380);

            _hudLevel = Line(_hudBox, "", 0, 64, 54, UIKit.Heavy, UIKit.Ink, TextAnchor.MiddleLeft);
            _hudName = Line(_hudBox, "", 66, 32, 24, UIKit.Title, UIKit.Ink, TextAnchor.MiddleLeft);
            _hudZone = Line(_hudBox, "", 98, 26, 19, UIKit.Body, UIKit.Dim, TextAnchor.MiddleLeft);
            UIKit.Outline(_hudLevel, 3f); UIKit.Outline(_hudName); UIKit.Outline(_hudZone);
            // Notes fill the block below its first 140 pixels, under the three readout lines.
            _noteArea = UIKit.Rect(_hudBox, "Notes", Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0, -140));

            _toast = UIKit.Label(_hud.transform, "", 26, UIKit.Body, UIKit.Ink, TextAnchor.MiddleCenter);
            var tr = (RectTransform)_toast.transform;
            // The toast spans the middle 60% of the width, 48 pixels tall, centred 12% up from the
            // bottom.
            tr.anchorMin = new Vector2(0.2f, 0.12f); tr.anchorMax = new Vector2(0.8f, 0.12f);
            tr.offsetMin = new Vector2(0, -24); tr.offsetMax = new Vector2(0, 24);
            UIKit.Outline(_toast);
            _toast.gameObject.SetActive(false);
        }

        void BuildPause()
        {
            _pause = Page(_canvas, "Pause", 0.6f);
            // A 520 by 420 box a little above the screen centre.
            var box = UIKit.Rect(_pause.transform, "Box", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-260, -200), new Vector2(260, 220));
            var head = Line(box, "PAUSED", 0, 90, 64, UIKit.Heavy, UIKit.Ink, TextAnchor.MiddleCenter);
            UIKit.Outline(head, 3f);
            var stack = UIKit.Rect(box, "Buttons", Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0, -110));
            UIKit.VStack(stack, 6f);
            UIKit.Button(stack, "Resume", () => onResume?.Invoke());
            UIKit.Button(stack, "Restart", () => onRestart?.Invoke());
            UIKit.Button(stack, "Settings", () => OpenSettings(_pause));
            UIKit.Button(stack, "Quit to menu", () => onQuitToMenu?.Invoke());
        }

        void BuildVictory()
        {
            _victory = Page(_canvas, "Victory", 0.35f);
            // The box spans 10% to 90% of the width, from 300 below to 260 above the vertical
            // centre.
            var box = UIKit.Rect(_victory.transform, "Box", new Vector2(0.1f, 0.5f), new Vector2(0.9f, 0.5f), new Vector2(0, -300), new Vector2(0, 260));
            Line(box, "RUN COMPLETE", 0, 50, 32, UIKit.Title, UIKit.Accent, TextAnchor.MiddleCenter);
            _victoryLevels = Line(box, "", 60, 170, 150, UIKit.Heavy, UIKit.Ink, TextAnchor.MiddleCenter);
            UIKit.Outline(_victoryLevels, 5f, 0.8f);
            _victoryStats = Line(box, "", 250, 40, 26, UIKit.Body, UIKit.Dim, TextAnchor.MiddleCenter);

            var row = UIKit.Rect(box, "Buttons", new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(-200, 0), new Vector2(200, 140));
            UIKit.VStack(row, 6f);
            UIKit.Button(row, "New run", () => onVictoryNewRun?.Invoke());
            UIKit.Button(row, "Menu", () => onVictoryMenu?.Invoke());
            // Kept so ShowVictory can hide the buttons and leave only the result on screen.
            _victoryButtons = row.gameObject;
        }

        // ---------- screens ----------
        public void ShowMenu(bool show, SaveData save, string status)
        {
            // A settings page opened from the menu is closed along with it, so hiding the menu
            // cannot leave it showing.
            if (_settingsFrom == _menu) HideSettings();
            _menu.SetActive(show);
            if (!show) return;
            // Continue appears only for a started, unfinished run; New run appears for any started
            // run, finished or not.
            bool running = save != null && save.hasRun && !save.runCompleted;
            _continueBtn.gameObject.SetActive(running);
            _newRunBtn.gameObject.SetActive(save != null && save.hasRun);
            // No save or no run shows an empty line; an unfinished run shows its level, a finished
            // one the best level and completed runs.
            _menuRun.text = save == null || !save.hasRun ? ""
                : running ? $"RUN IN PROGRESS  -  {LevelText(save.lowLevel <= 0 ? save.lowLevel : save.currentLevel)}"
                : $"BEST LEVEL {save.bestLevel}    RUNS COMPLETED {save.timesCompleted}";
            SetMenuStatus(status);
        }

        public void SetMenuStatus(string status)
        {
            if (_menuStatus) _menuStatus.text = status ?? "";
        }

        public void ShowHud(bool show)
        {
            _hud.SetActive(show);
        }

        public void ShowPause(bool show)
        {
            // As with the menu, settings opened from pause close when pause is shown or hidden.
            if (_settingsFrom == _pause) HideSettings();
            _pause.SetActive(show);
        }

        public void ShowVictory(bool show, string stats, bool buttons)
        {
            _victory.SetActive(show);
            if (!show) return;
            // With a save the count is its best level, never below 1; without one it is the size
            // of the level library.
            int reached = Store.Save != null ? Mathf.Max(Store.Save.bestLevel, 1) : LevelLibrary.Count;
            _victoryLevels.text = $"{reached} LEVELS";
            _victoryStats.text = stats ?? "";
            _victoryButtons.SetActive(buttons);
        }

        // ---------- HUD ----------
        static string LevelText(int shown)
        {
            // Example: 0 reads HUB, 7 reads LEVEL 7, -2 reads LEVEL -2.
            return shown == 0 ? "HUB" : $"LEVEL {shown}";
        }

        /// <summary>0 is the hub, negative numbers are penalty levels.</summary>
        public void SetLevel(int shownLevel, string levelName, string zoneName)
        {
            _hudLevel.text = LevelText(shownLevel);
            // The hub and penalty levels, everything at or below 0, are drawn in the Warn color.
            _hudLevel.color = shownLevel <= 0 ? UIKit.Warn : UIKit.Ink;
            _hudName.text = (levelName ?? "").ToUpperInvariant();
            _hudZone.text = zoneName ?? "";
        }

        /// <summary>A short note under the level readout ("UP 3", "DOWN 2", ...) that fades by itself.</summary>
        public void NotifyGift(string text, bool up)
        {
            var c = up ? UIKit.Good : UIKit.Accent;
            // The note aligns to the side the HUD corner is on, matching ApplyScale.
            var t = UIKit.Label(_noteArea, text, 34, UIKit.Heavy, c, Corner() % 2 == 1 ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft);
            UIKit.Outline(t, 2f);
            // The newest note goes to index 0, which LayoutNotes puts at the top row.
            _notes.Insert(0, new Note { text = t, color = c });
            // Overflow removes from the end of the list, so the oldest notes go first.
            while (_notes.Count > MaxNotes)
            {
                Destroy(_notes[_notes.Count - 1].text.gameObject);
                _notes.RemoveAt(_notes.Count - 1);
            }
            LayoutNotes();
        }

        public void Toast(string text, float seconds)
        {
            _toast.text = text ?? "";
            // The timer is at least 0.1 seconds; a zero or negative length still flashes the toast
            // briefly.
            _toastT = Mathf.Max(0.1f, seconds);
            _toast.gameObject.SetActive(true);
        }

        void LayoutNotes()
        {
            for (int i = 0; i < _notes.Count; i++)
            {
                var r = (RectTransform)_notes[i].text.transform;
                r.anchorMin = new Vector2(0, 1); r.anchorMax = new Vector2(1, 1);
                // Row i sits 44*i to 44*(i+1) pixels below the note area's top; the third note
                // fills 88 to 132.
                r.offsetMin = new Vector2(0, -44 * (i + 1)); r.offsetMax = new Vector2(0, -44 * i);
            }
        }

        /// <summary>
        /// Out-of-range stored values are clamped into 0 to 3; with no settings the HUD sits top
        /// left.
        /// </summary>
        static int Corner() => Store.Settings != null ? Mathf.Clamp(Store.Settings.hudCorner, 0, 3) : 0;

        /// <summary>Places the HUD block by the hud settings: corner, margins from its edges and scale.</summary>
        public void ApplyScale()
        {
            // Returns when the HUD has not been built yet, that is, before Init.
            if (!_hudBox) return;
            var s = Store.Settings;
            int corner = Corner();
            bool right = corner % 2 == 1, bottom = corner >= 2;
            // Example: corner 3 is bottom right and gives anchor (1, 0).
            var at = new Vector2(right ? 1 : 0, bottom ? 0 : 1);
            // The pivot equals the anchor, so the block grows inward from its corner and scaling
            // keeps that corner fixed.
            _hudBox.anchorMin = at; _hudBox.anchorMax = at; _hudBox.pivot = at;
            float mx = s != null ? s.hudMarginX : 36f, my = s != null ? s.hudMarginY : 30f;
            // Margins point inward from the corner: bottom right with margins 36 and 30 gives
            // position (-36, 30).
            _hudBox.anchoredPosition = new Vector2(right ? -mx : mx, bottom ? my : -my);
            _hudBox.localScale = Vector3.one * (s != null ? s.hudScale : 1f);
            var align = right ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
            _hudLevel.alignment = align; _hudName.alignment = align; _hudZone.alignment = align;
            // Notes already on screen are realigned too, so a corner change takes effect at once.
            foreach (var n in _notes) n.text.alignment = align;
        }

        public string DescribeHud()
        {
            var s = Store.Settings;
            // A one-line text dump of the HUD's state; the toast text is included only while its
            // timer runs.
            return $"hud={_hud.activeSelf} level='{_hudLevel.text}' name='{_hudName.text}' zone='{_hudZone.text}' " +
                   $"corner={Corner()} pos={_hudBox.anchoredPosition} scale={_hudBox.localScale.x:F2} " +
                   $"margin={(s != null ? s.hudMarginX : 0):0},{(s != null ? s.hudMarginY : 0):0} notes={VisibleNotes} " +
                   $"toast='{(_toastT > 0 ? _toast.text : "")}' fade={FadeAlpha:F2}";
        }

        // ---------- fade ----------
        /// <summary>Heads for alpha at a rate of a full fade per <paramref name="seconds"/>. Calling it again
        /// with the same target keeps the fade going; it never restarts.</summary>
        public void FadeTo(float alpha, float seconds)
        {
            // Only the target and rate are stored; the current progress is kept, so repeated calls
            // continue from where the fade is.
            _fadeTarget = Mathf.Clamp01(alpha);
            // Zero or negative seconds mean an infinite rate, which Update treats as jumping
            // straight to the target.
            _fadeRate = seconds > 0f ? 1f / seconds : float.PositiveInfinity;
        }

        // ---------- per frame ----------
        void Update()
        {
            float dt = Time.unscaledDeltaTime;   // pause sets timeScale 0; the UI keeps moving

            // Example: FadeTo(0, 0.5) from 1 sets a rate of 2 per second, so the progress drops
            // about 0.032 per frame at 60 fps and reaches 0 after half a second.
            if (_fadeT != _fadeTarget)
                _fadeT = float.IsPositiveInfinity(_fadeRate) ? _fadeTarget : Mathf.MoveTowards(_fadeT, _fadeTarget, _fadeRate * dt);
            if (_fade)
            {
                float a = Mathf.SmoothStep(0f, 1f, _fadeT);   // exact at 0 and 1
                _fade.color = new Color(0, 0, 0, a);
                // The image is disabled at alpha 0, so a clear fade draws nothing.
                _fade.enabled = a > 0f;
            }

            if (_toastT > 0f)
            {
                _toastT -= dt;
                // The toast stays opaque until its last half second, then fades linearly to 0;
                // with 0.25 seconds left its alpha is 0.5.
                var c = _toast.color; c.a = Mathf.Clamp01(_toastT / 0.5f); _toast.color = c;
                if (_toastT <= 0f) _toast.gameObject.SetActive(false);
            }

            bool gone = false;
            // Iterating backwards lets RemoveAt run without skipping the next note.
            for (int i = _notes.Count - 1; i >= 0; i--)
            {
                var n = _notes[i];
                n.age += dt;
                if (n.age >= NoteLife)
                {
                    Destroy(n.text.gameObject);
                    _notes.RemoveAt(i);
                    gone = true;
                    continue;
                }
                var c = n.color;
                // Fades in over 0.15 seconds and out over the last 0.8; at age 3.1 the second
                // factor is (3.5 - 3.1) / 0.8 = 0.5.
                c.a = Mathf.Clamp01(n.age / 0.15f) * Mathf.Clamp01((NoteLife - n.age) / 0.8f);
                n.text.color = c;
            }
            // Removing a note leaves a gap, so the rows are laid out again only when one expired.
            if (gone) LayoutNotes();
        }

        // ---------- settings ----------
        void OpenSettings(GameObject from)
        {
            // rebuilt on every open so it always shows the current values (the bridge can change them)
            if (_settings) Destroy(_settings);
            // The page is built anew from Store.Settings, so it reflects values changed elsewhere
            // since the last open.
            _settings = BuildSettings();
            _settingsFrom = from;
            // The screen the page was opened from is hidden and remembered so CloseSettings can
            // bring it back.
            if (from) from.SetActive(false);
        }

        public void CloseSettings()
        {
            // Read before HideSettings, which clears _settingsFrom.
            var from = _settingsFrom;
            HideSettings();
            if (from) from.SetActive(true);
        }

        void HideSettings()
        {
            // The page is only deactivated here; the next OpenSettings destroys it before building
            // a new one.
            if (_settings) _settings.SetActive(false);
            _settingsFrom = null;
        }

        void Changed()
        {
            // Every control calls this after writing its value: clamp, mark for saving, re-place
            // the HUD with the clamped values, then tell the director.
            Store.Settings.Clamp();
            Store.MarkSettings();
            ApplyScale();
            onSettingsChanged?.Invoke();
        }

        /// <summary>
        /// Example: 0.35 reads 35%.
        /// </summary>
        static string Pct(float v) => $"{v * 100f:0}%";
        /// <summary>
        /// A signed percentage offset: 0.25 reads +25, -0.1 reads -10, and exactly 0 reads 0.
        /// </summary>
        static string Offset(float v) => v == 0f ? "0" : $"{v * 100f:+0;-0}";

        GameObject BuildSettings()
        {
            // Each control starts from the current value and, on change, writes back into
            // Store.Settings itself, not into this local.
            var s = Store.Settings;
            var screen = Page(_settingsHost, "Settings", 0.82f);
            var head = Line(screen.transform, "SETTINGS", 40, 80, 56, UIKit.Heavy, UIKit.Ink, TextAnchor.MiddleCenter);
            UIKit.Outline(head, 3f);

            Transform Column(int i)
            {
                // Columns span 0.03 to 0.33, 0.35 to 0.65 and 0.67 to 0.97 of the width, from 150
                // pixels above the bottom to 140 below the top.
                var r = UIKit.Rect(screen.transform, "Column" + i, new Vector2(0.03f + i * 0.32f, 0), new Vector2(0.01f + (i + 1) * 0.32f, 1),
                                   new Vector2(0, 150), new Vector2(0, -140));
                UIKit.VStack(r, 4f);
                return r;
            }

            // display and controls
            var c = Column(0);
            UIKit.Header(c, "Display");
            UIKit.Cycle(c, "QUALITY", Qualities, s.quality, i => { Store.Settings.quality = i; Changed(); });
            UIKit.Cycle(c, "DISPLAY MODE", DisplayModes, s.displayMode, i => { Store.Settings.displayMode = i; Changed(); });
            var res = SettingsApplier.Resolutions();
            // Entry 0 is NATIVE, so entry i + 1 names resolution i.
            var resNames = new string[res.Count + 1];
            resNames[0] = "NATIVE";
            int resAt = 0;
            for (int i = 0; i < res.Count; i++)
            {
                resNames[i + 1] = $"{res[i].x} x {res[i].y}";
                // A stored size not in the list leaves resAt at 0, so the control starts on
                // NATIVE.
                if (res[i].x == s.resWidth && res[i].y == s.resHeight) resAt = i + 1;
            }
            UIKit.Cycle(c, "RESOLUTION", resNames, resAt, i =>
            {
                // NATIVE is stored as 0 by 0; any other choice i stores the size of res[i - 1].
                Store.Settings.resWidth = i == 0 ? 0 : res[i - 1].x;
                Store.Settings.resHeight = i == 0 ? 0 : res[i - 1].y;
                Changed();
            });
            UIKit.Cycle(c, "VSYNC", OffOn, s.vsync ? 1 : 0, i => { Store.Settings.vsync = i == 1; Changed(); });
            // The limit is stored as a whole number, and 0 is labelled NONE.
            UIKit.Slider(c, "FPS LIMIT", 0f, 360f, s.fpsLimit, v => { Store.Settings.fpsLimit = Mathf.RoundToInt(v); Changed(); },
                         v => Mathf.RoundToInt(v) == 0 ? "NONE" : $"{Mathf.RoundToInt(v)}");
            UIKit.Header(c, "Controls");
            UIKit.Slider(c, "MOUSE SENSITIVITY", 0.05f, 5f, s.mouseSensitivity, v => { Store.Settings.mouseSensitivity = v; Changed(); }, v => $"{v:0.00}");
            UIKit.Cycle(c, "INVERT Y", OffOn, s.invertY ? 1 : 0, i => { Store.Settings.invertY = i == 1; Changed(); });
            // Field of view is rounded to a whole degree before it is stored.
            UIKit.Slider(c, "FIELD OF VIEW", 60f, 110f, s.fov, v => { Store.Settings.fov = Mathf.Round(v); Changed(); }, v => $"{v:0}");
            UIKit.Slider(c, "CAMERA SHAKE", 0f, 1f, s.cameraShake, v => { Store.Settings.cameraShake = v; Changed(); }, Pct);

            // audio and scares
            c = Column(1);
            UIKit.Header(c, "Audio");
            UIKit.Slider(c, "MASTER", 0f, 1f, s.masterVolume, v => { Store.Settings.masterVolume = v; Changed(); }, Pct);
            UIKit.Slider(c, "MUSIC", 0f, 1f, s.musicVolume, v => { Store.Settings.musicVolume = v; Changed(); }, Pct);
            UIKit.Slider(c, "AMBIENCE", 0f, 1f, s.ambientVolume, v => { Store.Settings.ambientVolume = v; Changed(); }, Pct);
            UIKit.Slider(c, "EFFECTS", 0f, 1f, s.sfxVolume, v => { Store.Settings.sfxVolume = v; Changed(); }, Pct);
            UIKit.Slider(c, "MONSTER", 0f, 1f, s.monsterVolume, v => { Store.Settings.monsterVolume = v; Changed(); }, Pct);
            UIKit.Slider(c, "MONSTER VOICE", 0f, 1f, s.monsterVoiceVolume, v => { Store.Settings.monsterVoiceVolume = v; Changed(); }, Pct);
            UIKit.Slider(c, "JUMPSCARE", 0f, 1f, s.jumpscareVolume, v => { Store.Settings.jumpscareVolume = v; Changed(); }, Pct);
            UIKit.Header(c, "Scares");
            UIKit.Cycle(c, "JUMPSCARES", OffOn, s.jumpscares ? 1 : 0, i => { Store.Settings.jumpscares = i == 1; Changed(); });
            UIKit.Cycle(c, "REDUCED SCARES", OffOn, s.reducedJumpscare ? 1 : 0, i => { Store.Settings.reducedJumpscare = i == 1; Changed(); });
            UIKit.Slider(c, "SCARE INTENSITY", 0f, 1f, s.jumpscareIntensity, v => { Store.Settings.jumpscareIntensity = v; Changed(); }, Pct);
            // Water survival time is shown in seconds with one decimal, from 0 to 10.
            UIKit.Slider(c, "WATER SURVIVAL", 0f, 10f, s.waterSurvivalTime, v => { Store.Settings.waterSurvivalTime = v; Changed(); }, v => $"{v:0.0} S");
            UIKit.Cycle(c, "MONSTER TAUNTS", OffOn, s.monsterTaunting ? 1 : 0, i => { Store.Settings.monsterTaunting = i == 1; Changed(); });

            // look and HUD
            c = Column(2);
            UIKit.Header(c, "Look");
            UIKit.Cycle(c, "STYLE", VisualPresets.Names, s.visualPreset, i => { Store.Settings.visualPreset = i; Changed(); });
            UIKit.Cycle(c, "BACKGROUND", Waterpark.Names, s.background, i => { Store.Settings.background = i; Changed(); });
            // The six look sliders range from -0.5 to 0.5 and display through Offset.
            UIKit.Slider(c, "BRIGHTNESS", -0.5f, 0.5f, s.brightness, v => { Store.Settings.brightness = v; Changed(); }, Offset);
            UIKit.Slider(c, "EXPOSURE", -0.5f, 0.5f, s.exposure, v => { Store.Settings.exposure = v; Changed(); }, Offset);
            UIKit.Slider(c, "FOG", -0.5f, 0.5f, s.fogDensity, v => { Store.Settings.fogDensity = v; Changed(); }, Offset);
            UIKit.Slider(c, "WATER CLARITY", -0.5f, 0.5f, s.waterClarity, v => { Store.Settings.waterClarity = v; Changed(); }, Offset);
            UIKit.Slider(c, "SATURATION", -0.5f, 0.5f, s.saturation, v => { Store.Settings.saturation = v; Changed(); }, Offset);
            UIKit.Slider(c, "CONTRAST", -0.5f, 0.5f, s.contrast, v => { Store.Settings.contrast = v; Changed(); }, Offset);
            UIKit.Header(c, "HUD");
            UIKit.Slider(c, "HUD SCALE", 0.6f, 1.6f, s.hudScale, v => { Store.Settings.hudScale = v; Changed(); }, Pct);
            // The corner index follows the Corners labels, which Corner() decodes.
            UIKit.Cycle(c, "HUD CORNER", Corners, s.hudCorner, i => { Store.Settings.hudCorner = i; Changed(); });
            // Margins are stored as whole pixels from 0 to 400.
            UIKit.Slider(c, "HUD MARGIN X", 0f, 400f, s.hudMarginX, v => { Store.Settings.hudMarginX = Mathf.Round(v); Changed(); }, v => $"{v:0}");
            UIKit.Slider(c, "HUD MARGIN Y", 0f, 400f, s.hudMarginY, v => { Store.Settings.hudMarginY = Mathf.Round(v); Changed(); }, v => $"{v:0}");

            var back = UIKit.Rect(screen.transform, "Back", new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(-160, 50), new Vector2(160, 114));
            UIKit.VStack(back, 0f);
            // Back goes through CloseSettings, which shows the screen the page was opened from.
            UIKit.Button(back, "Back", CloseSettings);
            return screen;
        }
    }
}
