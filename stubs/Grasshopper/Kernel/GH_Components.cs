// Stand-in for a few of Grasshopper's stock components, so a solution computes real values:
// Addition (A + B, item-wise) and Merge (joins any number of data streams; its inputs can be
// added and removed).
using System;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Components
{
	public sealed class GH_AdditionComponent : GH_Component
	{
		public static readonly Guid Id = new Guid("b27c1925-37d4-48fe-ae90-231e220f1d6f");
		public GH_AdditionComponent() : base("Addition", "A+B", "Mathematical addition", "Maths", "Operators") { }
		public override Guid ComponentGuid => Id;

		protected override void RegisterInputParams(GH_ComponentParamServer pManager)
		{
			pManager.RegisterInputParam(new Param_Number { Name = "A", NickName = "A", Description = "First item for addition" });
			pManager.RegisterInputParam(new Param_Number { Name = "B", NickName = "B", Description = "Second item for addition" });
		}

		protected override void RegisterOutputParams(GH_ComponentParamServer pManager) =>
			pManager.RegisterOutputParam(new Param_Number { Name = "Result", NickName = "R", Description = "Result of addition" });

		/// <summary>
		/// Both inputs are cast to GH_Number, so only numbers can be added. Grasshopper's Addition
		/// also adds other types, such as vectors and points, and a non-number input makes this
		/// stub throw.
		/// </summary>
		protected override IGH_Goo[] Solve(IGH_Goo[] inputs) =>
			new IGH_Goo[] { new GH_Number(((GH_Number)inputs[0]).Value + ((GH_Number)inputs[1]).Value) };
	}

	public sealed class GH_MergeComponent : GH_Component, IGH_VariableParameterComponent
	{
		public static readonly Guid Id = new Guid("b80d1b9b-6661-479d-87a0-0ae637ec89c2");
		public GH_MergeComponent() : base("Merge", "Merge", "Merge a bunch of data streams", "Sets", "Tree") { }
		public override Guid ComponentGuid => Id;

		protected override void RegisterInputParams(GH_ComponentParamServer pManager)
		{
			pManager.RegisterInputParam(CreateParameter(GH_ParameterSide.Input, 0));
			pManager.RegisterInputParam(CreateParameter(GH_ParameterSide.Input, 1));
		}

		protected override void RegisterOutputParams(GH_ComponentParamServer pManager) =>
			pManager.RegisterOutputParam(new Param_GenericObject { Name = "Result", NickName = "R", Description = "Result of merge" });

		public bool CanInsertParameter(GH_ParameterSide side, int index) => side == GH_ParameterSide.Input;
		public bool CanRemoveParameter(GH_ParameterSide side, int index) => side == GH_ParameterSide.Input && Params.Input.Count > 1;
		public IGH_Param CreateParameter(GH_ParameterSide side, int index) =>
			new Param_GenericObject { Name = "Data " + (index + 1), NickName = "D" + (index + 1), Description = "Data stream " + (index + 1), Optional = true, Access = GH_ParamAccess.tree };
		public bool DestroyParameter(GH_ParameterSide side, int index)
		{
			if (!CanRemoveParameter(side, index)) return false;
			return Params.UnregisterParameter(Params.Input[index], true);
		}

		/// <summary>Renumbers the inputs D1, D2... after inserts and removals.</summary>
		public void VariableParameterMaintenance()
		{
			for (int i = 0; i < Params.Input.Count; i++)
			{
				Params.Input[i].Name = "Data " + (i + 1);
				Params.Input[i].NickName = "D" + (i + 1);
			}
		}

		/// <summary>Every input's branches are appended, in input order, to the output.</summary>
		protected override void SolveInstance()
		{
			foreach (IGH_Param input in Params.Input)
				for (int b = 0; b < input.VolatileData.PathCount; b++)
				{
					GH_Path path = input.VolatileData.get_Path(b);
					foreach (object item in input.VolatileData.get_Branch(b)) Append(0, (IGH_Goo)item, path);
				}
		}
	}
}
