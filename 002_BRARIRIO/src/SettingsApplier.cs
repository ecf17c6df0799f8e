/*
 * Pushes a GameSettings object into Unity's quality, frame-rate, camera, URP pipeline and screen
 * state, and lists the resolutions a menu can offer. Apply does everything in one call and ends
 * with ApplyDisplay, which remembers the last size and mode it set so that repeated calls do not
 * reset the window.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace BRARIRIO {
    public static class SettingsApplier {
        /// <summary>Distinct resolutions of the display at least 1024 wide; 1920x1080 if there are none.</summary>
        public static List<Vector2Int> Resolutions() {
            var list = new List<Vector2Int>();
            foreach (var r in Screen.resolutions) {
                var v = new Vector2Int(r.width, r.height);
                // Screen.resolutions can list one size several times at different refresh rates;
                // only the first is kept, and sizes narrower than 1024 are left out.
                if (v.x >= 1024 && !list.Contains(v)) list.Add(v);
            }
            if (list.Count == 0) list.Add(new Vector2Int(1920, 1080));
            return list;
        }

        public static void Apply(GameSettings s, Camera cam) {
            // The level is switched only when at least three levels exist, since quality values 0
            // to 2 are used directly as indexes.
            if (QualitySettings.names.Length >= 3 && QualitySettings.GetQualityLevel() != s.quality) QualitySettings.SetQualityLevel(s.quality, true);
            QualitySettings.vSyncCount = s.vsync ? 1 : 0;
            // -1 leaves the frame rate to the platform default.
            Application.targetFrameRate = s.fpsLimit > 0 ? s.fpsLimit : -1;
            if (cam) {
                var d = cam.GetUniversalAdditionalCameraData();
                // High quality uses SMAA, while low and normal use FXAA.
                d.antialiasing = s.quality >= 2 ? AntialiasingMode.SubpixelMorphologicalAntiAliasing : AntialiasingMode.FastApproximateAntialiasing;
                d.antialiasingQuality = AntialiasingQuality.High;
                d.renderPostProcessing = true;
            }
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset u) {
                // Low quality renders at 85% resolution; shadows reach 30, 45 or 60 units for low,
                // normal and high.
                u.renderScale = s.quality == 0 ? 0.85f : 1f;
                u.shadowDistance = s.quality == 0 ? 30f : (s.quality == 1 ? 45f : 60f);
            }
            ApplyDisplay(s);
        }

        /// <summary>
        /// Starting at -1 makes the first call always apply.
        /// </summary>
        static int _appliedW = -1, _appliedH = -1, _appliedMode = -1;

        /// <summary>Sets the resolution and display mode; skipped in the editor, in batch mode and when
        /// nothing changed since the last call.</summary>
        public static void ApplyDisplay(GameSettings s) {
            if (Application.isEditor || Application.isBatchMode) return;
            int w = s.resWidth > 0 ? s.resWidth : Display.main.systemWidth;
            int h = s.resHeight > 0 ? s.resHeight : Display.main.systemHeight;
            // windowed with no fixed size: 75% of the display
            if (s.displayMode == 2 && s.resWidth == 0) { w = Mathf.RoundToInt(w * 0.75f); h = Mathf.RoundToInt(h * 0.75f); }
            if (w == _appliedW && h == _appliedH && s.displayMode == _appliedMode) return;
            FullScreenMode mode = s.displayMode == 0 ? FullScreenMode.ExclusiveFullScreen
                                : s.displayMode == 1 ? FullScreenMode.FullScreenWindow
                                : FullScreenMode.Windowed;
            Screen.SetResolution(w, h, mode);
            _appliedW = w; _appliedH = h; _appliedMode = s.displayMode;
        }
    }
}
