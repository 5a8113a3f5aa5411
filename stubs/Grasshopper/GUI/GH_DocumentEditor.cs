// Stand-in for Grasshopper's editor window: a form holding one canvas and the main menu whose
// Display menu has the "Canvas Widgets" (one check row per widget of the canvas) and
// "Sunglasses" submenus; and the cursor server that sets the canvas cursor by name.
using System;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Widgets;

namespace Grasshopper.GUI
{
	public class GH_DocumentEditor : Form
	{
		public GH_DocumentEditor()
		{
			Text = "Grasshopper";
			Canvas = new GH_Canvas { Dock = DockStyle.Fill };
			var display = new ToolStripMenuItem("&Display");
			var widgets = new ToolStripMenuItem("Canvas Widgets");
			widgets.DropDownItems.Add(new ToolStripSeparator());
			widgets.DropDownOpening += (_, __) => FillWidgetRows(widgets);
			display.DropDownItems.Add(widgets);
			display.DropDownItems.Add(new ToolStripMenuItem("Sunglasses"));
			MainMenuStrip = new MenuStrip();
			MainMenuStrip.Items.Add(display);
			Controls.Add(Canvas);
			Controls.Add(MainMenuStrip);
			// Closed by the user, the editor only hides, so the next document opened shows in it again.
			FormClosing += (_, e) => { e.Cancel = e.CloseReason == CloseReason.UserClosing; Hide(); };
			Instances.DocumentEditor = this;
			Instances.ActiveCanvas = Canvas;
		}

		public GH_Canvas Canvas { get; }

		/// <summary>One check row per widget; clicking a row shows or hides that widget.</summary>
		void FillWidgetRows(ToolStripMenuItem menu)
		{
			menu.DropDownItems.Clear();
			foreach (IGH_Widget widget in Canvas.Widgets.ToList())
			{
				var row = new ToolStripMenuItem(widget.Name, widget.Icon_24x24) { Checked = widget.Visible, ToolTipText = widget.Description };
				row.Click += (_, __) => { widget.Visible = !widget.Visible; Canvas.Refresh(); };
				menu.DropDownItems.Add(row);
			}
		}
	}

	public sealed class GH_CursorServer
	{
		internal GH_CursorServer() { }
		/// <summary>Shows the named cursor over the control (names ending in "Plain" or "Arrow" are the arrow).</summary>
		public void AttachCursor(Control control, string cursorName)
		{
			if (control == null) return;
			control.Cursor = cursorName != null && cursorName.IndexOf("Hand", StringComparison.OrdinalIgnoreCase) >= 0 ? Cursors.Hand : Cursors.Arrow;
		}
	}
}
