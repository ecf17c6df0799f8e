/*
 * STAND-IN for the Unity engine: cameras (Camera.main found by tag, perspective WorldToViewportPoint on a
 * fixed 1920x1080 screen), lights, reflection probes, and the screen, display, quality, cursor and capture
 * statics. Values set are stored and read back; nothing is rendered.
 */
using System;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>The first enabled camera on an active object tagged "MainCamera", looked up at call time.</summary>
        public static Camera main =>
            (Camera)Live(typeof(Camera), false).FirstOrDefault(o => o is Camera c && c.enabled && c.gameObject.tag == "MainCamera");

        /// <summary>x, y in 0..1 across the view (inside the frustum), z the distance along the camera's forward.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * p.z;
            if (Mathf.Abs(h) < 1e-6f) h = 1e-6f;
            return new Vector3(0.5f + 0.5f * p.x / (h * aspect), 0.5f + 0.5f * p.y / h, p.z);
        }
    }

    public enum LightType { Directional, Point }
    public enum LightShadows { None, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
    }

    public sealed class ReflectionProbe : Behaviour
    {
        public ReflectionProbeMode mode { get; set; }
        public ReflectionProbeRefreshMode refreshMode { get; set; }
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; }
        public ReflectionProbeClearFlags clearFlags { get; set; } = ReflectionProbeClearFlags.Skybox;
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public int resolution { get; set; } = 128;
        public bool hdr { get; set; } = true;
        public int importance { get; set; } = 1;
        /// <summary>Always null: nothing is rendered.</summary>
        public Texture texture => null;
        public int RenderProbe() => 0;
    }

    public struct Resolution
    {
        public int width;
        public int height;
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, Windowed }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static Resolution[] resolutions => new[] { new Resolution { width = 1920, height = 1080 } };

        public static void SetResolution(int w, int h, FullScreenMode mode)
        {
            width = w;
            height = h;
        }
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    public static class QualitySettings
    {
        private static int _level = 1;
        public static string[] names => new[] { "Low", "Medium", "High" };
        public static int vSyncCount { get; set; }
        public static int GetQualityLevel() => _level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => _level = Math.Clamp(index, 0, names.Length - 1);
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class ScreenCapture
    {
        /// <summary>Writes an empty PNG-named file at the path (nothing is rendered to put in it).</summary>
        public static void CaptureScreenshot(string filename) => System.IO.File.WriteAllBytes(filename, Array.Empty<byte>());
    }
}
