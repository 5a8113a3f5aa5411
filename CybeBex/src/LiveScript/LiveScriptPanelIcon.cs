/*
 * Holds the embedded resource name of the live-script panel icon.
 */
namespace CybeBex.LiveScript;

public static class LiveScriptPanelIcon
{
  public const string ResourceName = "CybeBex.Resources.HorizontalSliders.svg";
}
