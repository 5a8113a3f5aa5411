using System;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace CybeBex
{
    /// <summary>
    /// The per-document Raven panel: the agent's page for its document once the runtime is up,
    /// otherwise a line saying what the runtime is doing.
    /// </summary>
    [System.Runtime.InteropServices.Guid("efe6d4ee-20c1-4c92-97fd-412f710ab909")]
    public sealed class CybeBexPanel : Eto.Forms.Panel, IPanel
    {
        private readonly uint _documentSerial;
        private WebView _webView;
        private Label _status;

        public static Guid PanelId => typeof(CybeBexPanel).GUID;

        public CybeBexPanel(RhinoDoc document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            _documentSerial = document.RuntimeSerialNumber;
            Reload();
        }

        public static void Open(RhinoDoc document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            Panels.OpenPanel(PanelId, true);
        }

        /// <summary>
        /// Reloads the panels of these documents once the runtime is running, has exited or has
        /// failed.
        /// </summary>
        public static void RefreshDocuments(uint[] documentSerials)
        {
            foreach (uint serial in documentSerials)
            {
                RhinoDoc document = RhinoDoc.FromRuntimeSerialNumber(serial);
                if (document != null) Panels.GetPanel<CybeBexPanel>(document)?.Reload();
            }
        }

        /// <summary>
        /// Reloads the document's page after its review state changed. It runs inside Rhino's
        /// undo/redo event, so a failure is only logged.
        /// </summary>
        public static void RefreshReviewSafelyForDocument(RhinoDoc document)
        {
            try
            {
                Panels.GetPanel<CybeBexPanel>(document)?.Reload();
            }
            catch (Exception ex)
            {
                CybeBexDiagnostics.WriteLine("Raven: panel refresh failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Null when the page at url is to be shown; otherwise the line the panel shows instead.
        /// </summary>
        internal static string StatusText(RavenRuntimeState state, string failure, string url)
        {
            if (state == RavenRuntimeState.Running && url != null) return null;
            switch (state)
            {
                case RavenRuntimeState.Failed:
                    return "Raven failed to start: " + (failure ?? "unknown error") + "\nRun the Raven command to try again.";
                case RavenRuntimeState.Stopping:
                    return "Raven is stopping.";
                case RavenRuntimeState.Stopped:
                    return "Raven is not running. Run the Raven command to start it.";
                default:
                    return "Raven is starting.";
            }
        }

        private void Reload()
        {
            string url = CybeBexServer.UrlForDocument(_documentSerial);
            string status = StatusText(RavenRhinoRuntimeCoordinator.State, RavenRhinoRuntimeCoordinator.Failure, url);
            if (status == null)
            {
                _webView ??= new WebView();
                _webView.Url = new Uri(url);
                Content = _webView;
            }
            else
            {
                _status ??= new Label { TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Wrap = WrapMode.Word };
                _status.Text = status;
                Content = _status;
            }
        }

        public void PanelShown(uint documentSerialNumber, ShowPanelReason reason) { }

        public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason) { }

        public void PanelClosing(uint documentSerialNumber, bool onCloseDocument) { }
    }
}
