// Stand-in for Grasshopper's stock parameters (Data, Number, Integer, Text) and the relay, which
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
				default: return null;
			}
		}
		protected override GH_Number Parse(string text) => new GH_Number(double.Parse(text, CultureInfo.InvariantCulture));
	}

	public sealed class Param_Integer : GH_Param<GH_Integer>
	{
		public static readonly Guid Id = new Guid("0896b830-3800-4cda-941b-e9ce974eeb93");
		public Param_Integer() : base("Integer", "Int", "Contains a collection of integer numbers", "Params", "Primitive", GH_ParamAccess.item) { }
		public override Guid ComponentGuid => Id;
		public override string TypeName => "Integer";
		protected override GH_Integer Convert(IGH_Goo value)
		{
			switch (value.ScriptVariable())
			{
				case int i: return new GH_Integer(i);
				case double d when Math.Abs(d - Math.Round(d)) < 1e-9: return new GH_Integer((int)Math.Round(d));
				case string s when int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed): return new GH_Integer(parsed);
				default: return null;
			}
		}
		protected override GH_Integer Parse(string text) => new GH_Integer(int.Parse(text, CultureInfo.InvariantCulture));
	}

	public sealed class Param_String : GH_Param<GH_String>
	{
		public static readonly Guid Id = new Guid("6a1f43ee-f837-4d9a-a570-bfc4fba1006b");
		public Param_String() : base("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive", GH_ParamAccess.item) { }
		public override Guid ComponentGuid => Id;
		public override string TypeName => "Text";
		protected override GH_String Convert(IGH_Goo value) => new GH_String(value.ToString());
		protected override GH_String Parse(string text) => new GH_String(text);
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
