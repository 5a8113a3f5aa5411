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

        /// <summary>
        /// The agent's page for the document once the runtime is running; otherwise null, with the
        /// line the panel shows instead.
        /// </summary>
        internal static string PageUrl(uint documentSerial, out string status)
        {
            string url = CybeBexServer.UrlForDocument(documentSerial);
            status = StatusText(RavenRhinoRuntimeCoordinator.State, RavenRhinoRuntimeCoordinator.Failure, url);
            return status == null ? url : null;
        }

        /// <summary>
        /// Acts on a raven:// link opened in the document's page: a Rhino reference is selected, a
        /// review history link moves or accepts the run's checkpoint in its chat workspace, and an
        /// image edit link opens the drawing dialog. Other kinds are left alone; a failure is reported.
        /// </summary>
        internal static void OpenLink(uint documentSerial, Uri link)
        {
            string error = null;
            try
            {
                if (RhinoHistoryNavigation.IsHistoryNavigation(link))
                {
                    if (!RhinoHistoryNavigation.TryParse(link, out var history))
                        error = "Invalid history link.";
                    else
                        using (CybeBexServer.UseNativeChatWorkspace(history.ChatCwd))
                        {
                            RhinoDoc document = RhinoDoc.FromRuntimeSerialNumber(documentSerial);
                            if (history.Action == "accept")
                                RavenHistoryCheckpointCoordinator.Accept(document, history.RunId, history.System, out error);
                            else
                                RavenHistoryCheckpointCoordinator.Move(document, history.RunId, history.System, history.Action == "redo", out error);
                        }
                }
                else if (RhinoReferenceNavigation.IsRhinoNavigation(link))
                {
                    error = RhinoReferenceNavigation.TryParse(link, out var reference)
                        ? RhinoReferenceActivator.Activate(documentSerial, reference.Target, reference.Additive).Error
                        : "Invalid Rhino reference.";
                }
                else if (ImageNavigationProtocol.IsImage(link) && ImageNavigationProtocol.Parse(link) is { Action: "edit" } image)
                {
                    using var dialog = new ImageSketchDialog(image.ChatCwd, image.File, image.Drawing, RhinoEtoApp.MainWindow);
                    dialog.ShowModal(RhinoEtoApp.MainWindow);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            if (error != null)
                CybeBexDiagnostics.Report("raven_link_failed", link.GetLeftPart(UriPartial.Path) + ": " + error, RavenLogLevel.Warn);
        }

        /// <summary>
        /// A raven:// link is never navigated to; the plug-in acts on it on Rhino's UI thread.
        /// </summary>
        private void OnDocumentLoading(object sender, WebViewLoadingEventArgs e)
        {
            if (e.Uri == null || !string.Equals(e.Uri.Scheme, "raven", StringComparison.OrdinalIgnoreCase)) return;
            e.Cancel = true;
            Uri link = e.Uri;
            uint serial = _documentSerial;
            Application.Instance.AsyncInvoke(() => RhinoApp.InvokeOnUiThread(new Action(() => OpenLink(serial, link))));
        }

        private void Reload()
        {
            string url = PageUrl(_documentSerial, out string status);
            if (url != null)
            {
                if (_webView == null)
                {
                    _webView = new WebView();
                    _webView.DocumentLoading += OnDocumentLoading;
                }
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
