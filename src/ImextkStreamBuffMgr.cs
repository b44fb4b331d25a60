using System;
using System.Collections.Generic;
using ImExTkDotNet;
using static ImExTkDotNet.VideoStream;

namespace SelsaLin
{
    /// <summary>
    /// Knows every frame buffer of a video stream's faces, so that a buffer still out (a frame
    /// dropped after gl_getFrameBuffer) can be given back to the stream.
    /// </summary>
    public class ImextkStreamBuffMgr
    {
        private readonly VideoStream _stream;
        private readonly Dictionary<CUBEFACE, List<IntPtr>> _buffers = new Dictionary<CUBEFACE, List<IntPtr>>();

        public ImextkStreamBuffMgr(VideoStream stream, List<CUBEFACE> faces)
        {
            _stream = stream;
            foreach (CUBEFACE face in faces)
            {
                // Takes out every buffer of the face, to learn them, and gives them all back.
                var buffers = new List<IntPtr>();
                while (stream.gl_getFrameBuffer(face, out IntPtr luma, out _, out _) == Result.OK && luma != IntPtr.Zero)
                {
                    buffers.Add(luma);
                }
                foreach (IntPtr luma in buffers)
                {
                    stream.gl_releaseFrameBuffer(face, luma, false);
                }
                _buffers[face] = buffers;
            }
        }

        /// <summary>
        /// Gives back each buffer of the face that is still out; the stream refuses the others.
        /// </summary>
        public void GlReleaseBuffer(CUBEFACE face, bool update)
        {
            if (_buffers.TryGetValue(face, out List<IntPtr> buffers))
            {
                foreach (IntPtr luma in buffers)
                {
                    _stream.gl_releaseFrameBuffer(face, luma, update);
                }
            }
        }

        public void GlReleaseAllBuffers()
        {
            foreach (CUBEFACE face in _buffers.Keys)
            {
                GlReleaseBuffer(face, false);
            }
        }
    }
}
