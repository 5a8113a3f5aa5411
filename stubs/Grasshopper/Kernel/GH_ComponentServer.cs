// Stand-in for Grasshopper's component server and plug-in loading: every kind of object that can
// be placed on a canvas is known through a proxy (its description, kind id and library), made on
// demand; plug-in assemblies announce themselves with GH_AssemblyInfo and may run start-up code
// through GH_AssemblyPriority.PriorityLoad.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;

namespace Grasshopper.Kernel
{
	public enum GH_ObjectType { CompiledObject, UserObject }

	public abstract class GH_AssemblyInfo
	{
		public virtual string Name => GetType().Assembly.GetName().Name;
		public virtual Bitmap Icon => null;
		public virtual string Description => "";
		public abstract Guid Id { get; }
		public virtual string AuthorName => "";
		public virtual string AuthorContact => "";
		public virtual string Version => GetType().Assembly.GetName().Version?.ToString() ?? "";
	}

	public abstract class GH_AssemblyPriority
	{
		public abstract GH_LoadingInstruction PriorityLoad();
	}

	/// <summary>The library of the stand-in's own components.</summary>
	sealed class GH_StandardLibraryInfo : GH_AssemblyInfo
	{
		public static readonly Guid LibraryId = new Guid("84bcfbe2-8789-4dfa-861f-4492e3ba2f00");
		public override string Name => "Grasshopper";
		public override Guid Id => LibraryId;
		public override string Description => "Grasshopper's own components";
	}

	public interface IGH_ObjectProxy
	{
		Guid Guid { get; }
		Guid LibraryGuid { get; }
		bool Obsolete { get; }
		GH_ObjectType Kind { get; }
		Type Type { get; }
		IGH_InstanceDescription Desc { get; }
		IGH_DocumentObject CreateInstance();
	}

	/// <summary>The description a proxy gives of its kind, read from one instance.</summary>
	sealed class GH_InstanceDescription : IGH_InstanceDescription
	{
		public GH_InstanceDescription(IGH_DocumentObject sample)
		{
			Name = sample.Name; NickName = sample.NickName; Description = sample.Description;
			Category = sample.Category; SubCategory = sample.SubCategory;
		}
		public string Name { get; set; }
		public string NickName { get; set; }
		public string Description { get; set; }
		public string Category { get; set; }
		public string SubCategory { get; set; }
		public Guid InstanceGuid => Guid.Empty;
		public void NewInstanceGuid() { }
		public void NewInstanceGuid(Guid uuid) { }
	}

	sealed class GH_ObjectProxy : IGH_ObjectProxy
	{
		public GH_ObjectProxy(Type type, Guid library)
		{
			Type = type;
			LibraryGuid = library;
			IGH_DocumentObject sample = CreateInstance();
			Guid = sample.ComponentGuid;
			Desc = new GH_InstanceDescription(sample);
			Obsolete = type.GetCustomAttributes(typeof(ObsoleteAttribute), true).Length > 0;
		}
		public Guid Guid { get; }
		public Guid LibraryGuid { get; }
		public bool Obsolete { get; }
		public GH_ObjectType Kind => GH_ObjectType.CompiledObject;
		public Type Type { get; }
		public IGH_InstanceDescription Desc { get; }
		public IGH_DocumentObject CreateInstance() => (IGH_DocumentObject)Activator.CreateInstance(Type);
	}

	public sealed class GH_ComponentServer
	{
		readonly List<IGH_ObjectProxy> _proxies = new List<IGH_ObjectProxy>();
		readonly List<GH_AssemblyInfo> _libraries = new List<GH_AssemblyInfo>();

		internal GH_ComponentServer()
		{
			_libraries.Add(new GH_StandardLibraryInfo());
			foreach (Type type in new[] { typeof(Param_GenericObject), typeof(Param_Number), typeof(GH_Relay),
				typeof(GH_Group), typeof(GH_Cluster), typeof(GH_AdditionComponent), typeof(GH_MergeComponent) })
				_proxies.Add(new GH_ObjectProxy(type, GH_StandardLibraryInfo.LibraryId));
		}

		public IList<IGH_ObjectProxy> ObjectProxies => _proxies.AsReadOnly();

		public IGH_ObjectProxy EmitObjectProxy(Guid id) => _proxies.FirstOrDefault(p => p.Guid == id);
		public IGH_DocumentObject EmitObject(Guid id) => EmitObjectProxy(id)?.CreateInstance();
		public GH_AssemblyInfo FindAssembly(Guid id) => _libraries.FirstOrDefault(l => l.Id == id);

		/// <summary>Finds a kind by name (or, with nickname, by nickname); with fuzzy, letter case
		/// and spaces are ignored.</summary>
		public IGH_ObjectProxy FindObjectByName(string name, bool nickname, bool fuzzy)
		{
			string Key(string s) => fuzzy ? (s ?? "").Replace(" ", "").ToLowerInvariant() : s ?? "";
			string wanted = Key(name);
			return _proxies.FirstOrDefault(p => Key(p.Desc.Name) == wanted)
				?? (nickname ? _proxies.FirstOrDefault(p => Key(p.Desc.NickName) == wanted) : null);
		}

		/// <summary>Loads a plug-in assembly as the host does: its GH_AssemblyInfo becomes a
		/// library, its placeable object types become proxies, and every GH_AssemblyPriority in it
		/// runs PriorityLoad. Returns false when a PriorityLoad asks to abort.</summary>
		public bool LoadAssembly(Assembly assembly)
		{
			Type[] types = assembly.GetTypes().Where(t => t.IsPublic && !t.IsAbstract).ToArray();
			GH_AssemblyInfo info = types.Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t))
				.Select(t => (GH_AssemblyInfo)Activator.CreateInstance(t)).FirstOrDefault();
			foreach (Type type in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t)))
				if (((GH_AssemblyPriority)Activator.CreateInstance(type)).PriorityLoad() == GH_LoadingInstruction.Abort) return false;
			if (info != null) _libraries.Add(info);
			foreach (Type type in types.Where(t => typeof(IGH_DocumentObject).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null))
				_proxies.Add(new GH_ObjectProxy(type, info?.Id ?? Guid.Empty));
			return true;
		}
	}

	/// <summary>The fonts the canvas draws with.</summary>
	public static class GH_FontServer
	{
		public static Font Standard { get; } = new Font(FontFamily.GenericSansSerif, 8f);
		public static Font Small { get; } = new Font(FontFamily.GenericSansSerif, 7f);
	}

	/// <summary>The open top-level documents.</summary>
	public sealed class GH_DocumentServer : IEnumerable<GH_Document>
	{
		readonly List<GH_Document> _documents = new List<GH_Document>();
		internal GH_DocumentServer() { }
		public IList<GH_Document> AllDocuments => _documents.AsReadOnly();
		public void AddDocument(GH_Document document) { if (document != null && !_documents.Contains(document)) _documents.Add(document); }
		public IEnumerator<GH_Document> GetEnumerator() => _documents.GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
