// Stand-in for Grasshopper's Instances: the application-wide component server, open documents,
// editor, active canvas, cursor server and settings, and the canvas-created event.
using System;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
	public delegate void GH_CanvasCreatedEventHandler(GH_Canvas canvas);

	public static class Instances
	{
		static GH_ComponentServer _componentServer;
		static GH_SettingsServer _settings;

		public static GH_ComponentServer ComponentServer => _componentServer ?? (_componentServer = new GH_ComponentServer());
		public static GH_DocumentServer DocumentServer { get; } = new GH_DocumentServer();
		public static GH_SettingsServer Settings => _settings ?? (_settings = new GH_SettingsServer("grasshopper_kernel"));
		public static GH_CursorServer CursorServer { get; } = new GH_CursorServer();
		public static GH_DocumentEditor DocumentEditor { get; internal set; }
		public static GH_Canvas ActiveCanvas { get; set; }

		/// <summary>Raised once for every canvas created.</summary>
		public static event GH_CanvasCreatedEventHandler CanvasCreated;
		internal static void OnCanvasCreated(GH_Canvas canvas) => CanvasCreated?.Invoke(canvas);
	}
}
