// Stand-in for the parts of RhinoCommon that only the Grasshopper plug-in calls: message and
// edit boxes (answered on the host's command line) and showing an Eto form for a document.
using Eto.Forms;

namespace Rhino.UI
{
	public static partial class Dialogs
	{
		public static void ShowMessage(string message, string title) => RhinoApp.WriteLine(title + ": " + message);

		/// <summary>Asks on the command line; an empty answer keeps the default, no answer cancels.</summary>
		public static bool ShowEditBox(string title, string message, string defaultText, bool multiline, out string text)
		{
			string answer = RhinoApp.ReadAnswer(title + " - " + message + " <" + defaultText + ">");
			text = answer == null ? defaultText : answer.Length == 0 ? defaultText : answer;
			return answer != null;
		}
	}

	public static partial class EtoExtensions
	{
		/// <summary>Shows the form modeless, owned by the document's main window.</summary>
		public static void Show(this Form form, RhinoDoc doc) => form.Show();
	}
}

