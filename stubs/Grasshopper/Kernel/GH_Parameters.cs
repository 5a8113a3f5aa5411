// Stand-in for Grasshopper's stock parameters (Data, Number) and the relay, which
// pass data along and can hold persistent values of their own.
using System;
using System.Globalization;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Parameters
{
	public class Param_GenericObject : GH_Param<IGH_Goo>
	{
		public static readonly Guid Id = new Guid("5f845068-2c51-4ae6-872c-d293a457365a");
		public Param_GenericObject() : this("Data", "Data", "Contains a collection of generic data", "Params", "Primitive") { }
		protected Param_GenericObject(string name, string nickname, string description, string category, string subCategory)
			: base(name, nickname, description, category, subCategory, GH_ParamAccess.item) { }
		public override Guid ComponentGuid => Id;
		public override string TypeName => "Generic Data";
		protected override IGH_Goo Convert(IGH_Goo value) => value;
		/// <summary>
		/// In this stub every archived item comes back as GH_String; Grasshopper restores each
		/// value's own type.
		/// </summary>
		protected override IGH_Goo Parse(string text) => new GH_String(text);
	}

	public sealed class Param_Number : GH_Param<GH_Number>
	{
		public static readonly Guid Id = new Guid("b2cd7024-77f0-455b-a280-ffe971ffcc1b");
		public Param_Number() : base("Number", "Num", "Contains a collection of floating point numbers", "Params", "Primitive", GH_ParamAccess.item) { }
		public override Guid ComponentGuid => Id;
		public override string TypeName => "Number";
		protected override GH_Number Convert(IGH_Goo value)
		{
			switch (value.ScriptVariable())
			{
				case double d: return new GH_Number(d);
				case int i: return new GH_Number(i);
				case string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed): return new GH_Number(parsed);
				// Anything else fails here, booleans included; Grasshopper turns true and false
				// into 1 and 0.
				default: return null;
			}
		}
		protected override GH_Number Parse(string text) => new GH_Number(double.Parse(text, CultureInfo.InvariantCulture));
	}
}

namespace Grasshopper.Kernel.Special
{
	/// <summary>A small pass-through parameter used to route wires.</summary>
	public sealed class GH_Relay : Parameters.Param_GenericObject
	{
		public static readonly Guid RelayId = new Guid("7b18f61b-b1eb-47bb-b2e4-3b0b7d40879b");
		public GH_Relay() : base("Relay", "", "A wire relay object", "Params", "Util") { }
		public override Guid ComponentGuid => RelayId;
	}
}
