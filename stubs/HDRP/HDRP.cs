// Stand-in for the HD render pipeline's per-light and per-camera data components: they keep the settings
// the plugin writes (custom frame settings and their override mask); nothing is rendered.
namespace UnityEngine.Rendering
{
    public struct BitArray128
    {
        private ulong _lo, _hi;
        public bool this[uint i]
        {
            get => i < 64 ? (_lo & (1UL << (int)i)) != 0 : (_hi & (1UL << (int)(i - 64))) != 0;
            set { if (i < 64) _lo = value ? _lo | (1UL << (int)i) : _lo & ~(1UL << (int)i); else _hi = value ? _hi | (1UL << (int)(i - 64)) : _hi & ~(1UL << (int)(i - 64)); }
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum FrameSettingsField { AtmosphericScattering = 27, Volumetrics = 28 }
    public struct FrameSettings
    {
        public BitArray128 bitDatas;
        public void SetEnabled(FrameSettingsField f, bool on) => bitDatas[(uint)f] = on;
    }
    public struct FrameSettingsOverrideMask { public BitArray128 mask; }
    public class HDAdditionalCameraData : MonoBehaviour
    {
        public bool customRenderingSettings;
        public FrameSettings renderingPathCustomFrameSettings;
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
    }
    public class HDAdditionalLightData : MonoBehaviour
    {
        public void EnableShadows(bool enabled) { }
    }
}
