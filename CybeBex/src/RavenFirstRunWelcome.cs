using Eto.Drawing;
using Eto.Forms;

namespace CybeBex;

/// <summary>
/// First-run welcome overlay shown after a fresh install.
/// </summary>
public static class RavenFirstRunWelcome
{
  private const int WindowWidth = 380;
  private const int WindowHeight = 330;
  /// <summary>
  /// Set to 1 by the first MaybeShow call, whatever that call then decides.
  /// </summary>
  private static int _shownThisProcess;
  private static Form? _openForm;
  private static bool _freshInstall;

  /// <summary>
  /// Runs at load, before telemetry writes install-id.txt into the same directory.
  /// </summary>
  internal static void CheckFreshInstall()
  {
    try
    {
      _freshInstall = RavenFirstRunWelcomeFlag.ShouldShow(CybeBexServer.AlvatorDirectory());
    }
    catch
    {
    }
  }

  public static void MaybeShow()
  {
    // The exchange lets only the first caller proceed, even across threads; later calls return at
    // once.
    if (System.Threading.Interlocked.Exchange(ref _shownThisProcess, 1) != 0) return;

    string alvatorDir;
    try
    {
      alvatorDir = CybeBexServer.AlvatorDirectory();
    }
    catch
    {
      return;
    }
    // An install id that existed before this load means the install is not fresh, so the welcome
    // is skipped.
    if (!_freshInstall) return;
    // Writing the flag before showing makes later loads fail ShouldShow and skip the window; if
    // the write fails, nothing is shown.
    if (!RavenFirstRunWelcomeFlag.TryConsumeFlag(alvatorDir)) return;

    try
    {
      ShowWelcomeForm();
    }
    catch (Exception ex)
    {
      CybeBexDiagnostics.Report(
          "welcome_popup_failed",
          ex.Message,
          RavenLogLevel.Warn,
          ex);
    }
  }

  /// <summary>
  /// Writing the flag here keeps the welcome from appearing on a later load once Raven has been
  /// launched another way.
  /// </summary>
  public static void MarkLaunched()
  {
    try
    {
      RavenFirstRunWelcomeFlag.TryConsumeFlag(CybeBexServer.AlvatorDirectory());
    }
    catch
    {
    }

    var form = _openForm;
    if (form is not null)
    {
      // Closing is posted to the UI thread, and the form is captured first because the Closed
      // handler clears _openForm.
      Eto.Forms.Application.Instance.AsyncInvoke(() =>
      {
        try
        {
          form.Close();
        }
        catch
        {
        }
      });
    }
  }

  private static void ShowWelcomeForm()
  {
    var webView = new WebView();
    webView.DocumentLoading += OnDocumentLoading;

    var form = new Form
    {
      Title = "Welcome to Raven",
      ClientSize = new Eto.Drawing.Size(WindowWidth, WindowHeight),
      Resizable = false,
      Maximizable = false,
      Minimizable = false,
      ShowInTaskbar = false,
      Content = webView
    };

    try
    {
      var rhinoWindow = Rhino.UI.RhinoEtoApp.MainWindow;
      if (rhinoWindow is not null)
      {
        form.Owner = rhinoWindow;
        // Centers on Rhino's main window: with bounds X=100 and width 1380, the left edge is 100 +
        // (1380 - 380) / 2 = 600. A failure here leaves the default position.
        form.Location = new Eto.Drawing.Point(
            rhinoWindow.Bounds.X + (rhinoWindow.Bounds.Width - WindowWidth) / 2,
            rhinoWindow.Bounds.Y + (rhinoWindow.Bounds.Height - WindowHeight) / 2);
      }
    }
    catch
    {
    }

    // Unhooks the navigation handler and clears _openForm so MarkLaunched and OnDocumentLoading no
    // longer reach a closed form.
    form.Closed += (s, e) =>
    {
      webView.DocumentLoading -= OnDocumentLoading;
      _openForm = null;
    };

    _openForm = form;
    form.Show();
    webView.LoadHtml(WelcomeHtml(), null);
  }

  private static void OnDocumentLoading(object? sender, WebViewLoadingEventArgs e)
  {
    if (e.Uri is null) return;
    if (!string.Equals(e.Uri.Scheme, "raven", StringComparison.OrdinalIgnoreCase)) return;
    if (!string.Equals(e.Uri.Host, "launch", StringComparison.OrdinalIgnoreCase)) return;

    // Cancelling keeps the WebView from following the custom scheme; any other navigation passes
    // through untouched.
    e.Cancel = true;
    Eto.Forms.Application.Instance.AsyncInvoke(() =>
    {
      Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
      {
        try
        {
          _openForm?.Close();
        }
        catch
        {
        }
        // Runs after the close attempt whether or not it succeeded; false keeps the command from
        // being echoed.
        Rhino.RhinoApp.RunScript("_Raven", false);
      }));
    });
  }

  private static string WelcomeHtml()
  {
    var logoUri = CybeBexIcon.LogoDataUri();
    return "<html><body style=\"margin:0;display:flex;height:100vh;align-items:center;justify-content:center;"
        + "font-family:-apple-system,system-ui,sans-serif;color:#8a8a8a;background:#fcfcfc\">"
        + "<div style=\"text-align:center\"><div style=\"display:flex;flex-direction:column;align-items:center;gap:12px\">"
        + "<img src=\"" + logoUri + "\" width=\"96\" height=\"96\" alt=\"Raven\"/>"
        + "<div style=\"font-size:15px;font-weight:600;color:#3a3a3a\">Welcome to Raven</div>"
        + "<div style=\"font-size:12px;line-height:1.5;max-width:280px\">Thanks for downloading! To get started, "
        + "type the <span style=\"display:inline-block;font-family:ui-monospace,SFMono-Regular,Menlo,Consolas,monospace;font-size:14px;font-weight:700;"
        + "line-height:1;color:#242424;background:#ededed;border:1px solid #c8c8c8;"
        + "border-radius:4px;padding:3px 7px\">Command: Raven</span> into the Rhino "
        + "command line, or click the button below.</div>"
        + "<button onclick=\"window.location.href='raven://launch'\" style=\"white-space:nowrap;font:inherit;"
        + "font-size:13px;padding:8px 20px;border-radius:6px;border:1px solid #d0d0d0;background:#ffffff;"
        + "color:#3a3a3a;cursor:pointer;margin-top:4px\">Load Raven</button>"
        + "</div></div></body></html>";
  }
}
