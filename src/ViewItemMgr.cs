/*
 * Saves a multi-face camera arrangement as view item properties and restores it.
 * SaveCameraArrangement writes the camera class, the name root and one stream FQID per face.
 * PropertiesLoaded rebuilds the camera from these through OpteraCamera.CameraFactory. After either
 * one, SetTimelineStream picks the stream shown on the timeline, stores it under the embedded
 * camera property and sends a SelectedCameraChangedIndication message. Camera changes and
 * configuration updates both end in NotifyConfigChanged, which raises PropertyChanged. StreamError
 * separately holds the most severe stream error reported, ranked by its numeric id.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;

using static ImExTkDotNet.VideoStream;



/**
 * The ViewItemMgr class holds properties for persisting the camera setup informatino and manages GUI elements.
 */

namespace SelsaLin
{
/// <summary>
/// Holds one error at a time, and the id doubles as its severity. Once an error is stored, a
/// lower-ranked one cannot replace it until Clear is called.
/// </summary>
public class StreamError
   {
   private SErr _error = null;
   private string _extraErrorInfo = null;

   public class SErr
      {
      public readonly int id;
      public readonly string msg;

      public SErr(int id, string msg)
         {
         this.id = id;
         this.msg = msg;
         }
      }

   public static SErr ErrNotification         = new SErr(1, "Notification");
   public static SErr ErrClientLiveStopped    = new SErr(2, "Client Live Stopped...");
   public static SErr ErrCameraConnectionLost = new SErr(3, "Camera Connection Lost..");
   public static SErr ErrCannotGetImageFromServer = new SErr(4, "Cannot Get Image From Server...");
   public static SErr ErrConnectionLostToServer = new SErr(5, "Connection Lost To Server...");
   public static SErr ErrDatabaseFailure      = new SErr(6, "Database Failure");
   public static SErr ErrDiskFull             = new SErr(7, "Disk Full");
   public static SErr ErrException            = new SErr(8, "Exception");

   public StreamError()
      {
      Clear();
      }

   public void Set(SErr err, string extraInfo = null)
      {
      // Only a strictly higher id replaces the current error. For example, after
      // ErrCameraConnectionLost (3), a Set with ErrClientLiveStopped (2) or with another id-3
      // error is ignored and the old extra info is kept, while ErrDiskFull (7) replaces both
      // message and info.
      if (_error == null || err.id > _error.id)
         {
         _error = err;
         _extraErrorInfo = extraInfo;
         }
      }

   public void Clear()
      {
      _error = null;
      _extraErrorInfo = null;
      }

   public int GetSeverity()
      {
      // Zero means no error, which ranks below every defined id because they start at 1.
      if (_error == null)
         return 0;
      return _error.id;
      }

   public string GetText()
      {
      if (_error == null)
         return null;
      // Extra info is appended after one space, so ErrDiskFull with extra info "x" gives "Disk
      // Full x". Without extra info the bare message is returned.
      return _error.msg + (_extraErrorInfo == null ? "" : (" " + _extraErrorInfo));
      }
   }



public class ViewItemMgr : ViewItemManager
   {
   // These properties are relayed to the extension framework upon configuration
   private OpteraCamera _camera;
   /// <summary>
   /// Assigned only when a timeline stream is stored, so until then it holds the enum's default
   /// value.
   /// </summary>
   private CUBEFACE _timelineFace;
   private const string PropertyOpteraCamClass = "OpteraCamClass";
   private const string PropertyOpteraCamNameRoot = "OpteraCamNameRoot";
   private const string PropertyOpteraStreamFqid = "OpteraStream_";
   public event PropertyChangedEventHandler PropertyChanged;

   public static string GetGuidPropKey()
      {
      return "SelsaLinVimID";
      }

   public ViewItemMgr(ViewItemPlugin viewItemPlugin)
      : base("ViewItemMgr")
      {
      _camera = null;
      }

   public OpteraCamera GetCamera()
      {
      return _camera;
      }

   public void SetCamera(OpteraCamera newCam)
      {
      _camera = newCam;
      // Subscribing here sends every change of the new camera through OnCameraChanged to
      // PropertyChanged.
      _camera.PropertyChanged += OnCameraChanged;
      }

   public void OnCameraChanged(object sender, EventArgs e)
      {
      // Propagate the notification
      NotifyConfigChanged();
      }

   public CUBEFACE GetTimelineFace()
      {
      return _timelineFace;
      }

   // Restore True GUID
   public override void PropertiesLoaded()
      {
      // The factory receives the stored class text, which SaveCameraArrangement writes from
      // camType. If it returns null, a camera set earlier stays in place and the restore continues
      // with it.
      OpteraCamera cam = OpteraCamera.CameraFactory( GetProperty(PropertyOpteraCamClass) );
      if (cam != null)
         SetCamera(cam);
      if (_camera == null)
         return;

      // Start to restore properties - only extra streams are persisted, main stream properties are automatically stored by MIP
      string camNameRoot = GetProperty(PropertyOpteraCamNameRoot);
      if (!String.IsNullOrEmpty(camNameRoot))
         _camera.SetCameraNameRoot(camNameRoot, false);
      // Each face is read back from its own key. Faces saved as an empty value come back as null
      // and are passed to SetStream as null.
      foreach (CUBEFACE face in _camera.GetCameraInfo().faces)
         {
         VideoOS.Platform.Item stream = GetStreamProperty(face);
         _camera.SetStream(stream, face);
         }

      // The timeline stream is not read back here but chosen again from the restored streams,
      // following stream order.
      SetTimelineStream(false);

      string camGuid = GetProperty( GetGuidPropKey() );
      // A GUID is generated only when the key is missing, so later loads keep the same value. It
      // is stored with the key name as a prefix.
      if (camGuid == null)
         SetProperty(GetGuidPropKey(), GetGuidPropKey() + Guid.NewGuid().ToString());

      NotifyConfigChanged();
      }

   private void SetTimelineStreamProperty(VideoOS.Platform.Item stream, CUBEFACE face)
      {
      if (stream == null)
         return;

      _timelineFace = face;
      // The FQID is stored as XML text, the form GetStoredStreamProperty parses back.
      SetProperty(VideoOS.Platform.ClientControl.EmbeddedCameraFQIDProperty, stream.FQID.ToXmlNode().OuterXml);
      SaveProperties();
      EnvironmentManager.Instance.SendMessage(new VideoOS.Platform.Messaging.Message(MessageId.SmartClient.SelectedCameraChangedIndication, stream.FQID));
      NotifyConfigChanged();
      }

   /// <summary>
   /// Null fails the type test, so an empty face is stored as an empty value, which reads back as
   /// no stream. The key is the prefix plus the face name, e.g. "OpteraStream_" followed by that name.
   /// </summary>
   public void SetStreamProperty(CUBEFACE face, VideoOS.Platform.Item stream)
      {
      string key = PropertyOpteraStreamFqid + face.ToString();
      string val = stream is VideoOS.Platform.Item ? stream.FQID.ToXmlNode().OuterXml : "";
      SetProperty(key, val);
      }

   public VideoOS.Platform.Item GetTimelineStreamProperty()
      {
      return GetStoredStreamProperty(VideoOS.Platform.ClientControl.EmbeddedCameraFQIDProperty);
      }

   public VideoOS.Platform.Item GetStreamProperty(CUBEFACE face)
      {
      string key = PropertyOpteraStreamFqid + face.ToString();
      return GetStoredStreamProperty(key);
      }

   private VideoOS.Platform.Item GetStoredStreamProperty(string key)
      {
      string xmlVal = GetProperty(key);
      // A missing or empty value means no stream. Otherwise the FQID is rebuilt from the XML and
      // resolved through the configuration, which may itself return no item.
      if (!String.IsNullOrEmpty(xmlVal))
         {
         FQID fqid = new FQID(xmlVal);
         return VideoOS.Platform.Configuration.Instance.GetItem(fqid);
         }
      return null;
      }

   public void SaveCameraArrangement()
      {
      if (_camera == null)
         return;

      // This camType string is exactly what PropertiesLoaded later passes to CameraFactory.
      SetProperty(PropertyOpteraCamClass, _camera.GetCameraInfo().camType.ToString());
      SetProperty(PropertyOpteraCamNameRoot, _camera.GetCameraNameRoot());
      foreach (CUBEFACE face in _camera.GetCameraInfo().faces)
         {
         VideoOS.Platform.Item stream = GetCamera().GetStream(face);
         SetStreamProperty(face, stream);
         }

      // The timeline choice is refreshed before the final save, so the embedded camera property
      // matches the saved faces.
      SetTimelineStream(false);
      SaveProperties();
      }

   // View User Controls are created and destroyed by the framework
   public override ViewItemUserControl GenerateViewItemUserControl()
      {
      return new UserCtrl(this);
      }

   // Properties User Cntrols are created and destroyed by the framework
   public override PropertiesUserControl GeneratePropertiesUserControl()
      {
      return null;
      }

   public List<VideoOS.Platform.Item> EnumerateMissingCameras(List<VideoOS.Platform.Item> availableCameras)
      {
      List<VideoOS.Platform.Item> lostCameras = new List<VideoOS.Platform.Item>();
      if (_camera != null)
         foreach (CUBEFACE cf in _camera.GetCameraInfo().faces)
            {
            VideoOS.Platform.Item cam = _camera.GetStream(cf);
            // A stream counts as missing when no available camera has the same Name; FQIDs are not
            // compared.
            if (cam != null && !availableCameras.Exists(x => x.Name == cam.Name))
               lostCameras.Add(cam);
            }
      return lostCameras;
      }

   // Picks the stream feeding the timeline; with rotate set, moves on to the next available stream
   public void SetTimelineStream(bool rotate = false)
      {
      if (_camera == null)
         return;

      VideoOS.Platform.Item stream;
      List<CUBEFACE> order = _camera.GetCameraInfo().streamOrder;

      // Without rotate, the first face in streamOrder that is not NONE and has a stream is chosen.
      if (!rotate)
         {
         foreach (CUBEFACE f in order)
            {
            if (CUBEFACE.NONE == f)
               continue;
            stream = _camera.GetStream(f);
            if (stream != null)
               {
               SetTimelineStreamProperty(stream, f);
               return;
               }
            }
         return;
         }

      stream = GetTimelineStreamProperty();
      CUBEFACE face = stream == null ? CUBEFACE.NONE : _camera.GetFaceFromFQID(stream.FQID);
      // If no timeline stream is stored, or it is not on this camera, the search starts from the
      // stored stream of the first face in the order.
      if (CUBEFACE.NONE == face)
         {
         stream = GetStreamProperty(order[0]);
         if (stream == null)
            return;
         face = _camera.GetFaceFromFQID(stream.FQID);
         if (CUBEFACE.NONE == face)
            return;
         }

      int index = order.FindIndex(x => face == x);
      if (-1 == index)
         return;

      // The order is rotated to begin just after the current face and to end with it. For an order
      // A,B,C,D with current face B, the search runs C,D,A,B, so B is picked again only when no
      // other face has a stream.
      List<CUBEFACE> rotated = new List<CUBEFACE>();
      for (int i = index + 1; i < order.Count; i++)
         rotated.Add(order[i]);
      for (int i = 0; i <= index; i++)
         rotated.Add(order[i]);

      foreach (CUBEFACE f in rotated)
         {
         stream = _camera.GetStream(f);
         if (stream != null)
            {
            SetTimelineStreamProperty(stream, f);
            return;
            }
         }
      }


   #region Event Handling

   protected void NotifyConfigChanged()
      {
      // A null property name tells listeners that the whole configuration may have changed.
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
      }


   #endregion
   }
}
