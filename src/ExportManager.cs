using VideoOS.Platform.Client;

namespace SelsaLin
{
    /// <summary>
    /// The plug-in's part in an export. The host itself copies the plug-in into the export
    /// (IncludeInExport), and the view items keep their arrangement in the view's properties, so
    /// there is nothing of its own to copy: it reports its part done.
    /// </summary>
    public class ExportManager : VideoOS.Platform.Client.ExportManager
    {
        public ExportManager(ExportParameters exportParameters, PluginDef pluginDef)
            : base(exportParameters)
        {
        }

        public override void ExportStarting()
        {
            Progress = 0;
        }

        public override void ExportComplete()
        {
            Progress = 100;
        }

        public override void ExportCancelled()
        {
            Progress = 0;
        }
    }
}
