using ImExTkDotNet;

namespace SelsaLin
{
    /// <summary>
    /// A view generator's PTZ limit options. A value type: a saved copy stays as it was while the
    /// options in use change.
    /// </summary>
    public struct PtzLimitOptions
    {
        public PtzLimitMode PtzMode { get; set; }
        public bool AutoZoomInWithPanTilt { get; set; }
        public bool AutoZoomOutWithPanTilt { get; set; }
        public bool AutoPanTiltWithZoomOut { get; set; }
    }
}
