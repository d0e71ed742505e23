// Stand-in for Unity's cameras, textures, UGUI and HDRP camera data. Nothing is drawn: each keeps
// the state a screen would show, and ScreenView reads it back.
using UnityEngine.UI;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float depth { get; set; }
        public RenderTexture? targetTexture { get; set; }
        public bool allowDynamicResolution { get; set; }

        // The enabled camera tagged MainCamera.
        public static Camera? main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        /// <summary>
        /// Copies only these four settings and the pose. Unity's CopyFrom copies every camera
        /// setting.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            (fieldOfView, depth, targetTexture, allowDynamicResolution) = (other.fieldOfView, other.depth, other.targetTexture, other.allowDynamicResolution);
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// The depth argument is ignored here. Unity uses it for the bit count of the depth buffer.
        /// </summary>
        public RenderTexture(int width, int height, int depth) => (this.width, this.height) = (width, height);
        // Nothing is drawn, so there is no picture memory to make or free.
        public bool Create() => true;
        public void Release() { }
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    // The UGUI layout of a rectangle in its parent's rectangle, in canvas units.
    public class RectTransform : Component
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new(100, 100);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var move = value - offsetMin;
                sizeDelta = sizeDelta - move;
                anchoredPosition = anchoredPosition + Vector2.Scale(move, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var move = value - offsetMax;
                sizeDelta = sizeDelta + move;
                anchoredPosition = anchoredPosition + Vector2.Scale(move, pivot);
            }
        }

        internal Rect ScreenRect()
        {
            var outer = transform.parent?.gameObject.GetComponent<RectTransform>() is { } p ? p.ScreenRect() : new Rect(0, 0, Screen.width, Screen.height);
            var scale = GetComponentInParent<CanvasScaler>()?.ScaleFactor() ?? 1f;
            var (size, start) = (new Vector2(outer.width, outer.height), new Vector2(outer.x, outer.y));
            var (lo, hi) = (start + Vector2.Scale(size, anchorMin), start + Vector2.Scale(size, anchorMax));
            var own = hi - lo + sizeDelta * scale;
            var at = lo + Vector2.Scale(hi - lo, pivot) + anchoredPosition * scale - Vector2.Scale(own, pivot);
            return new Rect(at.x, at.y, own.x, own.y);
        }
    }

    public class LineRenderer : Component
    {
        private Vector3[] _points = Array.Empty<Vector3>();
        public int positionCount { get => _points.Length; set => Array.Resize(ref _points, value); }
        public Vector3 GetPosition(int index) => _points[index];
        public void SetPosition(int index, Vector3 position) => _points[index] = position;
    }

    // Stand-in only: what the screen shows over the player's own view, read off the active
    // overlay canvases, for the example and the tests.
    public sealed record Overlay(Rect Window, bool FullScreen, float Alpha, Color? Frame, float FrameWidth, RenderTexture? Picture, Camera? Camera);

    public static class ScreenView
    {
        public static Overlay? Current()
        {
            var image = Object.FindObjectsOfType<RawImage>().FirstOrDefault(i => i.enabled && i.GetComponentInParent<Canvas>() != null);
            if (image == null)
                return null;
            var rect = image.GetComponent<RectTransform>()!.ScreenRect();
            var frame = image.transform.parent?.gameObject.GetComponent<Image>();
            var frameWidth = frame != null && frame.enabled ? (frame.GetComponent<RectTransform>()!.ScreenRect().width - rect.width) / 2f : 0f;
            var picture = image.texture as RenderTexture;
            var camera = picture == null ? null : Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.targetTexture == picture);
            var full = rect.x <= 0.5f && rect.y <= 0.5f && rect.width >= Screen.width - 1 && rect.height >= Screen.height - 1;
            return new Overlay(rect, full, image.color.a, frame != null && frame.enabled ? frame.color : null, frameWidth, picture, camera);
        }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new(800, 600);
        public float matchWidthOrHeight { get; set; }

        // Canvas units to screen pixels: width and height blended in log space, as UGUI does.
        internal float ScaleFactor()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize)
                return 1f;
            var w = MathF.Log2(Screen.width / referenceResolution.x);
            var h = MathF.Log2(Screen.height / referenceResolution.y);
            return MathF.Pow(2f, w + (h - w) * matchWidthOrHeight);
        }
    }

    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic { }

    public class RawImage : Graphic
    {
        public Texture? texture { get; set; }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum FrameSettingsField
    {
        Volumetrics, ReprojectionForVolumetrics, SSR, SSAO, ContactShadows, ScreenSpaceShadows,
        MotionVectors, MotionBlur, DepthOfField, SubsurfaceScattering,
    }

    public struct BitArray128
    {
        private ulong _low, _high;

        public bool this[uint index]
        {
            get => ((index < 64 ? _low : _high) >> (int)(index % 64) & 1) != 0;
            set
            {
                var bit = 1UL << (int)(index % 64);
                if (index < 64)
                    _low = value ? _low | bit : _low & ~bit;
                else
                    _high = value ? _high | bit : _high & ~bit;
            }
        }
    }

    public struct FrameSettings
    {
        private BitArray128 _enabled;
        public bool IsEnabled(FrameSettingsField field) => _enabled[(uint)field];
        public void SetEnabled(FrameSettingsField field, bool value) => _enabled[(uint)field] = value;
    }

    public struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public bool allowDynamicResolution;
        public bool allowDeepLearningSuperSampling;
        public bool hasPersistentHistory;
        public bool customRenderingSettings;
        public FrameSettings renderingPathCustomFrameSettings;
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;

        /// <summary>
        /// Copies only these six fields. HDRP's CopyTo also copies the rest of the camera data's
        /// settings.
        /// </summary>
        public void CopyTo(HDAdditionalCameraData data)
            => (data.allowDynamicResolution, data.allowDeepLearningSuperSampling, data.hasPersistentHistory, data.customRenderingSettings,
                data.renderingPathCustomFrameSettings, data.renderingPathCustomFrameSettingsOverrideMask)
             = (allowDynamicResolution, allowDeepLearningSuperSampling, hasPersistentHistory, customRenderingSettings,
                renderingPathCustomFrameSettings, renderingPathCustomFrameSettingsOverrideMask);
    }
}
