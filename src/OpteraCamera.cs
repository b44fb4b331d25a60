/*
 * Models a camera built from several separate video streams, one per cube face, with the set of
 * faces and their order taken from the CameraInfo that CamCfg returns for the camera type. Streams
 * are assigned face by face through SetStream, or all together through SetStreams, which derives
 * successive stream names by incrementing the trailing number of a mosaic stream's name. After
 * each assignment the smallest and largest trailing stream numbers are recomputed, and
 * GetDisplayName builds its label from them. Every change raises PropertyChanged with a null
 * property name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using VideoOS.Platform;

using static ImExTkDotNet.VideoStream;

namespace SelsaLin
{
    public class OpteraCamera : INotifyPropertyChanged
    {
        private readonly CameraInfo             _info;
        private String                          _rootName;
        /// <summary>
        /// Holds one entry per face in _info.faces, with null meaning the face is unassigned; the
        /// keys are fixed at construction, so indexing by a face of this camera does not throw.
        /// </summary>
        private readonly Dictionary<CUBEFACE,Item>  _streams;
        /// <summary>
        /// Smallest and largest trailing number among the assigned stream names, both -1 when no
        /// assigned name ends in digits.
        /// </summary>
        private int                             _minStreamNum;
        private int                             _maxStreamNum;

        public event PropertyChangedEventHandler PropertyChanged;

        public OpteraCamera (CameraType camType)
        {
            _info = CamCfg.GetCamInfo (camType);
            _rootName = null;

            // Every face is prefilled with null so AreAllFacesOccupied reports unassigned faces as
            // empty.
            _streams = new Dictionary<CUBEFACE,Item>();
            foreach (CUBEFACE aFace in _info.faces) {
                _streams[aFace] = null;
            }
            _minStreamNum = -1;
            _maxStreamNum = -1;
        }

        /// <summary>
        /// Compares typeKey with the enum names exactly, so matching is case-sensitive; an unknown
        /// key returns null.
        /// </summary>
        public static OpteraCamera CameraFactory (String typeKey)
        {
            OpteraCamera theCam = null;

            if (CameraType.CAMTYPE180.ToString() == typeKey) {
                theCam = new OpteraCamera (CameraType.CAMTYPE180);
            } else if (CameraType.CAMTYPE270.ToString() == typeKey) {
                theCam = new OpteraCamera (CameraType.CAMTYPE270);
            } else if (CameraType.CAMTYPE360.ToString() == typeKey) {
                theCam = new OpteraCamera (CameraType.CAMTYPE360);
            } else if (CameraType.CAMTYPE180LOWRES.ToString() == typeKey) {
                theCam = new OpteraCamera (CameraType.CAMTYPE180LOWRES);
            } else if (CameraType.CAMTYPE270LOWRES.ToString() == typeKey) {
                theCam = new OpteraCamera (CameraType.CAMTYPE270LOWRES);
            } else if (CameraType.CAMTYPE360LOWRES.ToString() == typeKey) {
                theCam = new OpteraCamera (CameraType.CAMTYPE360LOWRES);
            }

            return theCam;
        }

        //////////////////////////////////////////////////////// HighLevelAccessor

        public  CameraInfo      GetCameraInfo       ()              { return _info; }
        public  String          GetCameraNameRoot   ()              { return _rootName; }
        public  void            SetCameraNameRoot   (String name, Boolean extractRoot = false)
        {
            if (null == name) {
                _rootName = null;
            }
            else {
                String extRoot;
                int    extNum;
                // With extractRoot, "Cam 12" stores the root "Cam " including its trailing space;
                // a name without trailing digits is kept whole.
                if (extractRoot && SplitStreamName (name, out extRoot, out extNum)) {
                    _rootName = extRoot;
                } else {
                    _rootName = name;
                }
            }

            NotifyConfigChanged ();
        }

        public  String  GetDisplayName  (Boolean shortName = false)
        {
            String displayName;
            if (shortName) {
                displayName = _info.displayNameBase;
            }
            else {
                // The short name ignores configuration; the long name needs both a root and at
                // least one numbered stream, e.g. root "Cam" with numbers 3 to 6 gives "Optera
                // Cam 3-6", and 4 alone gives "Optera Cam 4".
                if (_rootName == null || _minStreamNum < 0) {
                    displayName = _info.displayNameBase + "  - unconfigured -";
                }
                else if (_minStreamNum == _maxStreamNum) {
                    displayName = "Optera " + _rootName + " " + _minStreamNum.ToString();
                } else {
                    displayName = "Optera  " + _rootName + " " + _minStreamNum.ToString() + "-" + _maxStreamNum.ToString();
                }
            }
            return displayName;
        }

        public  Boolean     AreAllFacesOccupied ()  { return (_streams.ContainsValue (null) == false); }
        /// <summary>
        /// Relies on the stream numbers, so a face holding a stream whose name has no trailing
        /// digits does not count here.
        /// </summary>
        public  Boolean     IsAnyFaceOccupied ()    { return (_minStreamNum >= 0); }

        public  void        SetStream           (Item camStream, CUBEFACE camFace)
        {
            if (_info.faces.Contains (camFace) == false) {
                throw new ArgumentException ("cameraFace '" + camFace.ToString() + "' not present on this Camera.");
            }
            // A stream already assigned by name to another face is dropped, so this face is
            // cleared instead of holding the same stream twice.
            if (camStream != null) {
                foreach (KeyValuePair<CUBEFACE,Item> aPair in _streams) {
                    if (aPair.Key != camFace && aPair.Value != null && aPair.Value.Name == camStream.Name) {
                        camStream = null;
                        break;
                    }
                }       
            }

            _streams[camFace] = camStream;
            {
                // Recomputed over all faces because the replaced or cleared face may have held the
                // old minimum or maximum; the MaxValue/MinValue sentinels let the first number
                // win.
                _minStreamNum = Int32.MaxValue;
                _maxStreamNum = Int32.MinValue;
                foreach (CUBEFACE aFace in _info.faces) {
                    Item aStream = _streams[aFace];
                    String aRoot;
                    int    aNum;
                    if (aStream != null && SplitStreamName (aStream.Name, out aRoot, out aNum)) {
                        _minStreamNum = Math.Min (_minStreamNum, aNum);
                        _maxStreamNum = Math.Max (_maxStreamNum, aNum);
                    }
                }
                // No parsable number was found, so both revert to -1, which the display name and
                // IsAnyFaceOccupied treat as unconfigured.
                if (Int32.MaxValue == _minStreamNum) {
                    _minStreamNum = -1;
                    _maxStreamNum = -1;
                }
            }

            NotifyConfigChanged ();
        }

        public  void            SetStreams          (Item mosaicStream)
        {
            SetCameraNameRoot (mosaicStream.Name, true);

            if (1 == _info.faces.Count) {
                SetStream (mosaicStream, _info.faces [0]);
            }
            else {
                String currName = mosaicStream.Name;

                // All faces are cleared first so that streams left from an earlier configuration
                // cannot trigger the duplicate-name rejection in SetStream.
                foreach (CUBEFACE aFace in _info.streamOrder) {
                    SetStream (null, aFace);
                }

                // Faces in streamOrder receive successive names after the mosaic's, e.g. mosaic
                // "Cam 10" gives "Cam 11", "Cam 12" and so on; a name with no found item leaves
                // its face empty while the count still advances.
                foreach (CUBEFACE aFace in _info.streamOrder) {
                    String nextName = GetNameOfNextStream (currName);
                    // Null occurs when currName has no trailing number, e.g. a mosaic name without
                    // digits, leaving every face empty.
                    if (nextName == null) {        // we have reached the last stream
                        return;
                    }

                    Item nextItem = Util.FindNamedItem (nextName, Kind.Camera, null);
                    if (nextItem != null) {
                        SetStream (nextItem, aFace);
                    }

                    currName = nextName;
                }
            }

            NotifyConfigChanged ();
        }

        public  Item            GetStream           (CUBEFACE camFace)
        {
            Item theItem = null;

            // Faces not on this camera throw, while an unassigned face returns null.
            if (_info.faces.Contains (camFace) == false) {
                throw new ArgumentException ("cameraFace '" + camFace.ToString() + "' not present on this Camera.");
            }

            try {
                theItem = _streams[camFace];
            } catch (KeyNotFoundException ) {
                // nothing to do here; we just return null
            }

            return theItem;
        }

        public  CUBEFACE        GetFaceFromFQID     (FQID fqid)
        {
            foreach (KeyValuePair<CUBEFACE, Item> aCfg in _streams) {
                // Matches by ObjectId only; when no assigned stream matches, the result is
                // (CUBEFACE)(-1), which callers must check for.
                if (aCfg.Value != null && fqid.ObjectId == aCfg.Value.FQID.ObjectId) {
                    return aCfg.Key;
                }
            }

            return (CUBEFACE) (-1);
        }

        //////////////////////////////////////////////////////// Helpers

        private Boolean SplitStreamName (String streamName, out String basename, out int number)
        {
            // extracts everything up to but not including the last string of digits
            const String  _splitter = @"(^.*[^0-9]+)([0-9]+)$";
            // Failure leaves basename null and number -1.
            basename = null;
            number = -1;

            var  tMatch = System.Text.RegularExpressions.Regex.Match (streamName, _splitter);
            // An empty whole-match value means no match; e.g. "123" fails because the first group
            // needs at least one non-digit before the digits.
            if (String.IsNullOrEmpty(tMatch.Groups[0].Value)) {
                // it do not match the required pattern
                return false;
            }

            try { 
                number   = Int32.Parse (tMatch.Groups[2].Value);
                basename = tMatch.Groups[1].Value;
            } catch (FormatException ) {
                return false;
            }

            return true;
        }

        private String GetNameOfNextStream (String currName)
        {
            String  trimmedName;
            int     number;
            if (SplitStreamName (currName, out trimmedName, out number)) {
                // The number is re-rendered without padding, e.g. "Cam 07" becomes "Cam 8".
                return (trimmedName + (number+1).ToString());
            } else {
                return null;
            }
        }

        protected void NotifyConfigChanged()
        {
            // Copying the handler to a local keeps the null check and the call on the same
            // delegate even if a subscriber detaches in between.
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler) {
                // A null property name tells listeners that all properties may have changed.
                System.ComponentModel.PropertyChangedEventArgs args = new System.ComponentModel.PropertyChangedEventArgs (null);
                handler (this, args);
            }
        }
    }
}
