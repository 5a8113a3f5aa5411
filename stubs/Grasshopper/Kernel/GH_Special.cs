// Stand-in for Grasshopper's special objects: groups (a coloured, named frame around a set of
// objects, listed by their instance ids) and clusters (a component whose inside is a whole
// document of its own).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;

namespace Grasshopper.Kernel.Special
{
	public sealed class GH_Group : GH_DocumentObject
	{
		public static readonly Guid Id = new Guid("1db73d69-a7e2-4f8a-91a1-e117ed1e912d");
		public GH_Group() : base("Group", "Group", "A group of Grasshopper objects", "Params", "Util") { CreateAttributes(); }
		public override Guid ComponentGuid => Id;
		public List<Guid> ObjectIDs { get; } = new List<Guid>();
		public Color Colour { get; set; } = Color.FromArgb(150, 170, 135, 255);

		public override void CreateAttributes() => Attributes = new GroupAttributes(this);

		/// <summary>Forgets the cached frame so it is measured again around the members.</summary>
		public void ExpireCaches() => Attributes?.ExpireLayout();

		public override bool Write(GH_IWriter writer)
		{
			base.Write(writer);
			writer.SetDrawingColor("Colour", Colour);
			writer.SetInt32("ID_Count", ObjectIDs.Count);
			for (int i = 0; i < ObjectIDs.Count; i++) writer.SetGuid("ID", i, ObjectIDs[i]);
			return true;
		}

		public override bool Read(GH_IReader reader)
		{
			base.Read(reader);
			Colour = reader.GetDrawingColor("Colour");
			ObjectIDs.Clear();
			int count = reader.GetInt32("ID_Count");
			for (int i = 0; i < count; i++) ObjectIDs.Add(reader.GetGuid("ID", i));
			ExpireCaches();
			return true;
		}

		/// <summary>The frame is the members' bounds (nested groups included) with a margin.</summary>
		sealed class GroupAttributes : GH_Attributes<GH_Group>
		{
			public GroupAttributes(GH_Group owner) : base(owner) { }
			public override void PerformLayout()
			{
				GH_Document document = Owner.OnPingDocument();
				RectangleF frame = RectangleF.Empty;
				if (document != null)
					foreach (Guid id in Owner.ObjectIDs)
					{
						IGH_DocumentObject member = document.FindObject(id, false);
						if (member?.Attributes == null || member == Owner) continue;
						RectangleF b = member.Attributes.Bounds;
						if (b.IsEmpty) continue;
						frame = frame.IsEmpty ? b : RectangleF.Union(frame, b);
					}
				if (!frame.IsEmpty) frame.Inflate(6f, 6f);
				Bounds = frame;
			}
		}
	}

	public sealed class GH_Cluster : GH_Component
	{
		public static readonly Guid Id = new Guid("4d47d072-3563-447f-bee2-ac2c72bd99b8");
		GH_Document _inner;

		public GH_Cluster() : base("Cluster", "Cluster", "Contains a cluster of objects", "Params", "Util") { }
		public override Guid ComponentGuid => Id;
		protected override void RegisterInputParams(GH_ComponentParamServer pManager) { }
		protected override void RegisterOutputParams(GH_ComponentParamServer pManager) { }

		/// <summary>The document inside the cluster (this stand-in never locks a cluster with a password).</summary>
		public GH_Document Document(string password) => _inner;

		/// <summary>Takes the document as the cluster's inside. Its unwired-in parameters become
		/// the cluster's inputs, and its parameters that are fed but feed nothing its outputs.</summary>
		public void CreateFromDocument(GH_Document document)
		{
			foreach (IGH_Param p in Params.Input.Concat(Params.Output).ToList()) Params.UnregisterParameter(p, true);
			_inner = document;
			if (document == null) return;
			document.Owner = this;
			foreach (IGH_Param hook in document.Objects.OfType<IGH_Param>())
			{
				if (hook.SourceCount == 0)
					Params.RegisterInputParam(new Param_GenericObject { Name = hook.Name, NickName = hook.NickName, Description = hook.Description, Optional = true });
				else if (hook.Recipients.Count == 0)
					Params.RegisterOutputParam(new Param_GenericObject { Name = hook.Name, NickName = hook.NickName, Description = hook.Description });
			}
			Params.OnParametersChanged();
		}

		List<IGH_Param> Hooks(bool input) => _inner == null ? new List<IGH_Param>() :
			_inner.Objects.OfType<IGH_Param>().Where(p => input ? p.SourceCount == 0 : p.SourceCount > 0 && p.Recipients.Count == 0).ToList();

		/// <summary>Feeds the inputs into the inner document, solves it, and reads the outputs back.</summary>
		protected override void SolveInstance()
		{
			if (_inner == null) return;
			List<IGH_Param> inputs = Hooks(true), outputs = Hooks(false);
			for (int i = 0; i < Math.Min(inputs.Count, Params.Input.Count); i++)
				if (inputs[i] is Param_GenericObject hook)
				{
					hook.PersistentData.Clear();
					IGH_Structure data = Params.Input[i].VolatileData;
					for (int b = 0; b < data.PathCount; b++)
						foreach (object item in data.get_Branch(b)) hook.PersistentData.Append((Types.IGH_Goo)item, data.get_Path(b));
				}
			_inner.NewSolution(true);
			for (int o = 0; o < Math.Min(outputs.Count, Params.Output.Count); o++)
			{
				IGH_Structure data = outputs[o].VolatileData;
				for (int b = 0; b < data.PathCount; b++)
					foreach (object item in data.get_Branch(b)) Append(o, (Types.IGH_Goo)item, data.get_Path(b));
			}
		}

		public override bool Write(GH_IWriter writer)
		{
			base.Write(writer);
			if (_inner != null)
			{
				var archive = new GH_Archive();
				archive.AppendObject(_inner, "Definition");
				writer.SetByteArray("ClusterDocument", archive.Serialize_Binary());
			}
			return true;
		}

		/// <summary>The inside is read first, so the interface exists when the parameters are read.</summary>
		public override bool Read(GH_IReader reader)
		{
			if (reader.ItemExists("ClusterDocument"))
			{
				var archive = new GH_Archive();
				var inner = new GH_Document();
				if (archive.Deserialize_Binary(reader.GetByteArray("ClusterDocument")) && archive.ExtractObject(inner, "Definition"))
					CreateFromDocument(inner);
			}
			return base.Read(reader);
		}
	}
}
