/*
 * Supplies fixed configuration for each camera type. Each CameraInfo bundles a display name base
 * with parallel lists of stream order, faces, widths, heights and layout strings. GetCamInfo maps
 * a CameraType to one of six static instances, built once at type initialization and shared, so
 * every caller asking for a type gets the same object. Any unlisted type yields null, which
 * callers must check. Within each instance the per-entry lists have equal counts: two for the 180
 * type, four for 270, five for 360 and one for each low-resolution type.
 */
using ImExTkDotNet;
using System.Collections.Generic;

namespace SelsaLin
{
    /// <summary>
    /// The readonly fields only stop reassignment. The List objects themselves stay mutable, and
    /// because instances are shared, an edit made through one caller is seen by all the others.
    /// </summary>
    public class CameraInfo
    {
        public readonly CameraType camType;
        public readonly string displayNameBase;
        /// <summary>
        /// For the 180 type this matches faces. For 270 and 360 it holds the same faces in a
        /// different order, so the two lists cannot be used interchangeably by index.
        /// </summary>
        public readonly List<VideoStream.CUBEFACE> streamOrder;
        /// <summary>
        /// RecordPluginInstance walks this list to look up one stream per face before it sends a
        /// recording command to that stream.
        /// </summary>
        public readonly List<VideoStream.CUBEFACE> faces;
        /// <summary>
        /// Indexed alongside the face lists: in the 270 type the square 2144 by 2144 entry is the
        /// fourth, and BOTTOM is fourth in both face lists.
        /// </summary>
        public readonly List<int> widths;
        public readonly List<int> heights;
        /// <summary>
        /// Holds one layout string per entry, stored and returned verbatim; nothing here parses it.
        /// </summary>
        public readonly List<string> layouts;

        /// <summary>
        /// Stores the caller's list references directly, without copying them or checking that
        /// their counts match.
        /// </summary>
        public CameraInfo(CameraType thisCamType, 
                          string thisDisplayNameBase, 
                          List<VideoStream.CUBEFACE> thisStreamOrder, 
                          List<VideoStream.CUBEFACE> theseFaces,
                          List<int> theseWidths,
                          List<int> theseHeights,
                          List<string> theseLayouts)
        {
            camType = thisCamType;
            displayNameBase = thisDisplayNameBase;
            streamOrder = thisStreamOrder;
            faces = theseFaces;
            widths = theseWidths;
            heights = theseHeights;
            layouts = theseLayouts;
        }
    }

    public static class CamCfg
    {
        /// <summary>
        /// Returns the shared instance for the type, or null from the default branch for any other
        /// value. The static fields below are initialized before this method can first run, so it
        /// never sees them unset.
        /// </summary>
        public static CameraInfo GetCamInfo(CameraType ct)
        {
            switch (ct)
            {
                case CameraType.CAMTYPE180LOWRES:
                    return s_camera180LR;
                case CameraType.CAMTYPE270LOWRES:
                    return s_camera270LR;
                case CameraType.CAMTYPE360LOWRES:
                    return s_camera360LR;
                case CameraType.CAMTYPE180:
                    return s_camera180;
                case CameraType.CAMTYPE270:
                    return s_camera270;
                case CameraType.CAMTYPE360:
                    return s_camera360;
                default:
                    return null;
            }
        }

        private static readonly CameraInfo s_camera180 = new CameraInfo(CameraType.CAMTYPE180, 
            "Optera 180", 
            new List<VideoStream.CUBEFACE>() {VideoStream.CUBEFACE.FACE_FRONT, VideoStream.CUBEFACE.FACE_LEFT},
            new List<VideoStream.CUBEFACE>() {VideoStream.CUBEFACE.FACE_FRONT, VideoStream.CUBEFACE.FACE_LEFT},
            new List<int>() {4064, 4064},
            new List<int>() {2016, 2016},
            new List<string>() {"v1.0,1, 4,0,0,1,1,0,0.251,1,0.497", "v1.0,1, 1,0,0,1,1,0,0.251,1,0.497"}
            );

        /// <summary>
        /// Low-resolution types carry a single entry whose face is the enum's default value rather
        /// than a named face, with one combined layout string.
        /// </summary>
        private static readonly CameraInfo s_camera180LR = new CameraInfo(CameraType.CAMTYPE180LOWRES, 
            "Optera 180LR",
            new List<VideoStream.CUBEFACE>() {default(VideoStream.CUBEFACE)},
            new List<VideoStream.CUBEFACE>() {default(VideoStream.CUBEFACE)},
            new List<int>() {1280},
            new List<int>() {1280},
            new List<string>() {"v1.0, 2,1,0,0.004,1,0.492,0,0.251,1,0.497,4,0,0.504,1,0.492,0,0.251,1,0.497"}
            );

        private static readonly CameraInfo s_camera270 = new CameraInfo(CameraType.CAMTYPE270,
            "Optera 270",
            new List<VideoStream.CUBEFACE>() {VideoStream.CUBEFACE.FACE_FRONT, VideoStream.CUBEFACE.FACE_LEFT, VideoStream.CUBEFACE.FACE_RIGHT, VideoStream.CUBEFACE.FACE_BOTTOM},
            new List<VideoStream.CUBEFACE>() {VideoStream.CUBEFACE.FACE_LEFT, VideoStream.CUBEFACE.FACE_RIGHT, VideoStream.CUBEFACE.FACE_FRONT, VideoStream.CUBEFACE.FACE_BOTTOM},
            new List<int>() {2144, 2144, 2144, 2144},
            new List<int>() {1440, 1440, 1440, 2144},
            new List<string>() {"v2.0,0,0,1, 1, 0,0, 1,1, 0,0.3284, 1,0.6716", 
                "v2.0,0,0,1, 3, 0,0, 1,1, 0,0.3284, 1,0.6716", 
                "v2.0,0,0,1, 4, 0,0, 1,1, 0,0.3284, 1,0.6716", 
                "v2.0,0,0,1, 6, 0,0, 1,1, 0,0,      1,1"}
            );

        private static readonly CameraInfo s_camera270LR = new CameraInfo(CameraType.CAMTYPE270LOWRES,
            "Optera 270LR",
            new List<VideoStream.CUBEFACE>() {default(VideoStream.CUBEFACE)},
            new List<VideoStream.CUBEFACE>() {default(VideoStream.CUBEFACE)},
            new List<int>() {864},
            new List<int>() {2680},
            new List<string>() {"v2.0,0,0,4,1, 0,0,       1,0.21653, 0,0.3284, 1,0.6716,3, 0,0.22615, 1,0.21653, 0,0.3284, 1,0.6716,4, 0,0.45231, 1,0.21653, 0,0.3284, 1,0.6716,6, 0,0.66883, 1,0.32239, 0,0,      1,1"} 
            );

        private static readonly CameraInfo s_camera360 = new CameraInfo(CameraType.CAMTYPE360,
            "Optera 360",
            new List<VideoStream.CUBEFACE>() {VideoStream.CUBEFACE.FACE_FRONT, VideoStream.CUBEFACE.FACE_LEFT, VideoStream.CUBEFACE.FACE_RIGHT, VideoStream.CUBEFACE.FACE_BOTTOM, VideoStream.CUBEFACE.FACE_BACK},
            new List<VideoStream.CUBEFACE>() {VideoStream.CUBEFACE.FACE_LEFT, VideoStream.CUBEFACE.FACE_RIGHT, VideoStream.CUBEFACE.FACE_BACK, VideoStream.CUBEFACE.FACE_BOTTOM, VideoStream.CUBEFACE.FACE_FRONT},
            new List<int>() {2048, 2048, 2048, 2048, 2048},
            new List<int>() {1152, 1152, 1152, 2048, 1152},
            new List<string>() {"v2.0,0,0,1, 1, 0,0, 1,1, 0,0.4375, 1,0.5625", 
                "v2.0,0,0,1, 3, 0,0, 1,1, 0,0.4375, 1,0.5625", 
                "v2.0,0,0,1, 2, 0,0, 1,1, 0,0.4375, 1,0.5625", 
                "v2.0,0,0,1, 6, 0,0, 1,1, 0,0,      1,1", 
                "v2.0,0,0,1, 4, 0,0, 1,1, 0,0.4375, 1,0.5625" }
            );

        private static readonly CameraInfo s_camera360LR = new CameraInfo(CameraType.CAMTYPE360LOWRES,
            "Optera 360LR",
            new List<VideoStream.CUBEFACE>() {default(VideoStream.CUBEFACE)},
            new List<VideoStream.CUBEFACE>() {default(VideoStream.CUBEFACE)},
            new List<int>() {800},
            new List<int>() {2680},
            new List<string>() {"v2.0,0,0,5,1, 0,0,       1,0.16791, 0,0.4375, 1,0.5625,3, 0,0.17724, 1,0.16791, 0,0.4375, 1,0.5625,2, 0,0.35448, 1,0.16791, 0,0.4375, 1,0.5625,4, 0,0.53172, 1,0.16791, 0,0.4375, 1,0.5625,6, 0,0.69963, 1,0.29851, 0,0,      1,1"} 
            );

    }
}
