using System;
using System.Collections.Generic;
using VideoOS.Platform;
using VideoOS.Platform.Data;

namespace SelsaLin
{
    /// <summary>
    /// In setup mode a tile has no session: the previewer shows one still image for each face of
    /// the tile's camera, the newest recorded frame of its stream, or a vacant face.
    /// </summary>
    public class Previewer
    {
        private readonly UserCtrl _usrCtl;
        private readonly Dictionary<string, BitmapVideoSource> _sources = new Dictionary<string, BitmapVideoSource>();
        private bool _held = true;

        public Previewer(UserCtrl userCtrl)
        {
            _usrCtl = userCtrl;
        }

        public void Refresh()
        {
            _held = false;
            OpteraCamera cam = _usrCtl.ViewItemManager.GetCamera();
            if (cam == null)
            {
                return;
            }

            CameraInfo info = cam.GetCameraInfo();
            for (int i = 0; i < info.faces.Count && !_held; i++)
            {
                Item stream = cam.GetStream(info.faces[i]);
                BitmapData frame = stream == null ? null : GetSource(stream, info.widths[i], info.heights[i])?.GetEnd();
                if (frame == null)
                {
                    _usrCtl.VacantToImextk(info.widths[i] * info.heights[i], info.faces[i]);
                    continue;
                }
                _usrCtl.YUVToImextk(frame, info.faces[i]);
                frame.Dispose();
            }
        }

        /// <summary>
        /// Shows nothing more until the next Refresh.
        /// </summary>
        public void Hold()
        {
            _held = true;
        }

        public void Shutdown()
        {
            Hold();
            foreach (BitmapVideoSource source in _sources.Values)
            {
                source.Close();
            }
            _sources.Clear();
        }

        /// <summary>
        /// The stream's recordings at that size, opened once; null when the server refuses.
        /// </summary>
        private BitmapVideoSource GetSource(Item stream, int width, int height)
        {
            string key = stream.FQID.ObjectId + "/" + width + "x" + height;
            if (!_sources.TryGetValue(key, out BitmapVideoSource source))
            {
                source = new BitmapVideoSource(stream);
                source.SetKeepAspectRatio(false, false);
                try
                {
                    source.Init(width, height, BitmapFormat.YUYV);
                }
                catch (Exception)
                {
                    return null;
                }
                _sources[key] = source;
            }
            return source;
        }
    }
}
