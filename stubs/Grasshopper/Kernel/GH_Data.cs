// Stand-in for Grasshopper's data trees and data types: paths ({0;1}), structures of branches of
// items, and the number, integer and text values the stand-in's components compute with.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Grasshopper.Kernel.Data
{
	public sealed class GH_Path : IComparable<GH_Path>
	{
		readonly int[] _indices;
		public GH_Path(params int[] args) { _indices = (args ?? new int[0]).ToArray(); }
		public int Length => _indices.Length;
		public int this[int index] => _indices[index];
		public override string ToString() => "{" + string.Join(";", _indices.Select(i => i.ToString(CultureInfo.InvariantCulture))) + "}";
		public override bool Equals(object obj) => obj is GH_Path other && _indices.SequenceEqual(other._indices);
		public override int GetHashCode() => _indices.Aggregate(17, (h, i) => h * 31 + i);
		public int CompareTo(GH_Path other)
		{
			for (int i = 0; i < Math.Min(Length, other.Length); i++)
				if (_indices[i] != other._indices[i]) return _indices[i].CompareTo(other._indices[i]);
			return Length.CompareTo(other.Length);
		}
	}

	public interface IGH_Structure
	{
		int PathCount { get; }
		int DataCount { get; }
		IList<GH_Path> Paths { get; }
		GH_Path get_Path(int index);
		IList get_Branch(int index);
		IList get_Branch(GH_Path path);
		IEnumerable<Types.IGH_Goo> AllData(bool skipNulls);
	}

	/// <summary>Branches of items, kept sorted by path.</summary>
	public class GH_Structure<T> : IGH_Structure where T : Types.IGH_Goo
	{
		readonly SortedDictionary<GH_Path, List<T>> _branches = new SortedDictionary<GH_Path, List<T>>();

		public int PathCount => _branches.Count;
		public int DataCount => _branches.Values.Sum(b => b.Count);
		public IList<GH_Path> Paths => _branches.Keys.ToList();
		public GH_Path get_Path(int index) => _branches.Keys.ElementAt(index);
		public IList get_Branch(int index) => _branches.Values.ElementAt(index);
		public IList get_Branch(GH_Path path) => _branches.TryGetValue(path, out List<T> branch) ? branch : null;
		public List<T> EnsurePath(GH_Path path)
		{
			if (!_branches.TryGetValue(path, out List<T> branch)) _branches[path] = branch = new List<T>();
			return branch;
		}
		public void Append(T item, GH_Path path) => EnsurePath(path).Add(item);
		public void Clear() => _branches.Clear();
		public IEnumerable<Types.IGH_Goo> AllData(bool skipNulls) =>
			_branches.Values.SelectMany(b => b).Where(i => !skipNulls || i != null).Cast<Types.IGH_Goo>();
		public IEnumerable<KeyValuePair<GH_Path, List<T>>> Branches => _branches;
	}
}

namespace Grasshopper.Kernel.Types
{
	public interface IGH_Goo
	{
		string TypeName { get; }
		/// <summary>The plain value (double, int, string...) the goo wraps.</summary>
		object ScriptVariable();
	}

	/// <summary>
	/// Only TypeName is abstract in this stub. Grasshopper's GH_Goo&lt;T&gt; also requires IsValid,
	/// TypeDescription and Duplicate, so a goo type written against this stub may not compile
	/// against the library.
	/// </summary>
	public abstract class GH_Goo<T> : IGH_Goo
	{
		protected GH_Goo() { }
		protected GH_Goo(T value) { Value = value; }
		public T Value { get; set; }
		public abstract string TypeName { get; }
		public object ScriptVariable() => Value;
		public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture);
	}

	public sealed class GH_Number : GH_Goo<double>
	{
		public GH_Number() { }
		public GH_Number(double value) : base(value) { }
		public override string TypeName => "Number";
		public override string ToString() => Value.ToString("0.0#####", CultureInfo.InvariantCulture);
	}

	public sealed class GH_Integer : GH_Goo<int>
	{
		public GH_Integer() { }
		public GH_Integer(int value) : base(value) { }
		public override string TypeName => "Integer";
	}

	public sealed class GH_String : GH_Goo<string>
	{
		public GH_String() { }
		public GH_String(string value) : base(value) { }
		public override string TypeName => "Text";
	}
}
