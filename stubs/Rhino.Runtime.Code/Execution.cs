// Stand-in for Rhino's script engine (Rhino.Runtime.Code): the run context a script runs in
// (named inputs and outputs, captured output streams) and the compile failure it reports.
using System.Collections.Generic;
using System.IO;

namespace Rhino.Runtime.Code.Execution
{
	public sealed class RunContext
	{
		public RunContext(bool autoApplyParams, bool exclusiveStreams)
		{
			AutoApplyParams = autoApplyParams;
			ExclusiveStreams = exclusiveStreams;
		}

		/// <summary>When set, inputs become script variables and outputs are read back from them.</summary>
		public bool AutoApplyParams { get; set; }
		/// <summary>When set, script console output goes only to the streams below, not to the process console too.</summary>
		public bool ExclusiveStreams { get; set; }
		public Stream OutputStream { get; set; }
		public Stream ErrorStream { get; set; }
		public ParameterSet Inputs { get; } = new ParameterSet();
		public ParameterSet Outputs { get; } = new ParameterSet();
	}

	public sealed class ParameterSet
	{
		internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(System.StringComparer.Ordinal);

		public object this[string name]
		{
			get => Values.TryGetValue(name, out object value) ? value : null;
			set => Values[name] = value;
		}

		public bool TryGet(string name, out object value) => Values.TryGetValue(name, out value);
	}

	public sealed class Diagnostic
	{
		internal Diagnostic(string id, string message)
		{
			Id = id;
			Message = message;
		}

		public string Id { get; }
		public string Message { get; }
	}

	public sealed class CompileException : System.Exception
	{
		internal CompileException(Diagnostic[] diagnosis)
			: base(string.Join(System.Environment.NewLine, System.Array.ConvertAll(diagnosis, d => d.Message)))
		{
			Diagnosis = diagnosis;
		}

		public Diagnostic[] Diagnosis { get; }
	}
}
