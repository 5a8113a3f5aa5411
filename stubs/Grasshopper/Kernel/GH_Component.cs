// Stand-in for Grasshopper's components: objects with input and output parameters (the
// parameter server) that compute their outputs from their inputs during a solution, and the
// variable-parameter contract for components whose inputs can be added and removed.
using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
	public interface IGH_Component : IGH_ActiveObject
	{
		GH_ComponentParamServer Params { get; }
	}

	public interface IGH_VariableParameterComponent
	{
		bool CanInsertParameter(GH_ParameterSide side, int index);
		bool CanRemoveParameter(GH_ParameterSide side, int index);
		IGH_Param CreateParameter(GH_ParameterSide side, int index);
		bool DestroyParameter(GH_ParameterSide side, int index);
		void VariableParameterMaintenance();
	}

	public sealed class GH_ComponentParamServer
	{
		readonly GH_Component _owner;
		internal GH_ComponentParamServer(GH_Component owner) { _owner = owner; }

		public List<IGH_Param> Input { get; } = new List<IGH_Param>();
		public List<IGH_Param> Output { get; } = new List<IGH_Param>();

		public bool RegisterInputParam(IGH_Param new_param) => RegisterInputParam(new_param, Input.Count);
		public bool RegisterInputParam(IGH_Param new_param, int index) => Register(Input, new_param, index);
		public bool RegisterOutputParam(IGH_Param new_param) => RegisterOutputParam(new_param, Output.Count);
		public bool RegisterOutputParam(IGH_Param new_param, int index) => Register(Output, new_param, index);

		bool Register(List<IGH_Param> side, IGH_Param param, int index)
		{
			if (param == null || Input.Contains(param) || Output.Contains(param)) return false;
			if (param.Attributes == null) param.CreateAttributes();
			param.Attributes.Parent = _owner.Attributes;
			side.Insert(Math.Max(0, Math.Min(index, side.Count)), param);
			return true;
		}

		/// <summary>Removes a parameter from either side; with isolate, its wires are cut as well.</summary>
		public bool UnregisterParameter(IGH_Param param, bool isolate)
		{
			if (!Input.Remove(param) && !Output.Remove(param)) return false;
			if (isolate) (param as IGH_ParamWiring)?.Isolate();
			if (param.Attributes != null) param.Attributes.Parent = null;
			return true;
		}
		public bool UnregisterParameter(IGH_Param param) => UnregisterParameter(param, true);

		/// <summary>Re-lays the component after its parameters changed and expires its solution.</summary>
		public void OnParametersChanged()
		{
			_owner.Attributes?.ExpireLayout();
			_owner.ExpireSolution(false);
		}
	}

	public abstract class GH_Component : GH_ActiveObject, IGH_Component
	{
		protected GH_Component(string name, string nickname, string description, string category, string subCategory)
			: base(name, nickname, description, category, subCategory)
		{
			Params = new GH_ComponentParamServer(this);
			CreateAttributes();
			RegisterInputParams(Params);
			RegisterOutputParams(Params);
		}

		public GH_ComponentParamServer Params { get; }
		/// <summary>
		/// Real Grasshopper passes its own GH_InputParamManager and GH_OutputParamManager here,
		/// while this stub hands over the parameter server itself.
		/// </summary>
		protected abstract void RegisterInputParams(GH_ComponentParamServer pManager);
		protected abstract void RegisterOutputParams(GH_ComponentParamServer pManager);

		public override void CreateAttributes()
		{
			Attributes = new GH_Attributes<IGH_Component>(this);
			if (Params == null) return;
			foreach (IGH_Param p in Params.Input.Concat(Params.Output)) p.Attributes.Parent = Attributes;
		}

		public override void NewInstanceGuid(Guid uuid) => base.NewInstanceGuid(uuid);

		public override void ClearData()
		{
			base.ClearData();
			foreach (IGH_Param p in Params.Input.Concat(Params.Output)) p.ClearData();
		}

		/// <summary>Collects the inputs, then computes the outputs unless a required input is empty.</summary>
		public override void ComputeData()
		{
			ClearData();
			if (Locked) return;
			_timer.Start();
			Phase = GH_SolutionPhase.Collecting;
			foreach (IGH_Param input in Params.Input) input.ComputeData();
			Phase = GH_SolutionPhase.Computing;
			IGH_Param missing = Params.Input.FirstOrDefault(p => !p.Optional && p.VolatileDataCount == 0);
			if (missing != null)
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {missing.NickName} failed to collect data");
			else
			{
				try { SolveInstance(); }
				catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
			}
			foreach (IGH_Param output in Params.Output) output.Phase = GH_SolutionPhase.Computed;
			_timer.Stop();
			Phase = RuntimeMessages(GH_RuntimeMessageLevel.Error).Count > 0 ? GH_SolutionPhase.Failed : GH_SolutionPhase.Computed;
		}

		/// <summary>Item-wise solving: branches are matched by position and items by longest
		/// list; each call of Solve gets one item per input and gives one item per output.</summary>
		protected virtual void SolveInstance()
		{
			// Real Grasshopper's SolveInstance is abstract and reads and writes items through
			// IGH_DataAccess, but this stub matches the inputs itself and calls Solve once per
			// item. With inputs of 3 items and 1 item in one branch, Solve runs three times and
			// the shorter input repeats its last item. Without a Solve override, the
			// NotSupportedException ends up as an error message.
			IGH_Structure master = Params.Input.Select(p => p.VolatileData).OrderByDescending(d => d.PathCount).First();
			for (int b = 0; b < master.PathCount; b++)
			{
				GH_Path path = master.get_Path(b);
				var branches = Params.Input.Select(p => p.VolatileData.get_Branch(Math.Min(b, p.VolatileData.PathCount - 1))).ToList();
				int count = branches.Max(l => l.Count);
				for (int i = 0; i < count; i++)
				{
					IGH_Goo[] args = branches.Select(l => (IGH_Goo)l[Math.Min(i, l.Count - 1)]).ToArray();
					IGH_Goo[] results = Solve(args);
					for (int o = 0; o < Params.Output.Count; o++) Append(o, results[o], path);
				}
			}
		}

		protected virtual IGH_Goo[] Solve(IGH_Goo[] inputs) => throw new NotSupportedException(Name + " has no item solver.");

		/// <summary>Adds one item to an output's data.</summary>
		protected void Append(int output, IGH_Goo item, GH_Path path) => (Params.Output[output] as IGH_ParamWiring)?.AppendVolatile(item, path);

		public override bool Write(GH_IWriter writer)
		{
			base.Write(writer);
			for (int i = 0; i < Params.Input.Count; i++) Params.Input[i].Write(writer.CreateChunk("param_input", i));
			for (int i = 0; i < Params.Output.Count; i++) Params.Output[i].Write(writer.CreateChunk("param_output", i));
			return true;
		}

		public override bool Read(GH_IReader reader)
		{
			base.Read(reader);
			ReadSide(reader, "param_input", Params.Input, GH_ParameterSide.Input);
			ReadSide(reader, "param_output", Params.Output, GH_ParameterSide.Output);
			Params.OnParametersChanged();
			return true;
		}

		/// <summary>A variable component grows or shrinks to the archived number of parameters.</summary>
		void ReadSide(GH_IReader reader, string name, List<IGH_Param> side, GH_ParameterSide kind)
		{
			int count = 0;
			while (reader.FindChunk(name, count) != null) count++;
			if (this is IGH_VariableParameterComponent variable)
			{
				while (side.Count > count && variable.CanRemoveParameter(kind, side.Count - 1)) variable.DestroyParameter(kind, side.Count - 1);
				while (side.Count < count && variable.CanInsertParameter(kind, side.Count))
				{
					IGH_Param created = variable.CreateParameter(kind, side.Count);
					if (kind == GH_ParameterSide.Input) Params.RegisterInputParam(created); else Params.RegisterOutputParam(created);
				}
			}
			for (int i = 0; i < Math.Min(count, side.Count); i++) side[i].Read(reader.FindChunk(name, i));
		}
	}
}
