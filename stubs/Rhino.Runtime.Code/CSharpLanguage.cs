// Stand-in for Rhino's script engine (Rhino.Runtime.Code): the C# language. A script is a body of
// statements (with optional using lines) compiled by Mono's C# compiler on its first run; its
// inputs are variables of the same names and the outputs are read back from the variables the
// script assigns. Console output during a run goes to the run context's streams.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CSharp;
using Rhino.Runtime.Code.Execution;

namespace Rhino.Runtime.Code.Languages
{
	public sealed class CSharpLanguage
	{
		internal CSharpLanguage() { }

		public CSharpCode CreateCode(string source) => new CSharpCode(source ?? "");
	}

	public sealed class CSharpCode
	{
		private static readonly Regex UsingDirective = new Regex(@"^\s*using\s+(static\s+)?(\w+\s*=\s*)?[\w.]+(<.*>)?\s*;\s*$");
		private static readonly object CompilerGate = new object();
		private readonly string _source;
		// One compiled body per set of input and output names, a failed compile included.
		private readonly Dictionary<string, Action<IDictionary<string, object>, IDictionary<string, object>>> _compiled =
			new Dictionary<string, Action<IDictionary<string, object>, IDictionary<string, object>>>(StringComparer.Ordinal);

		internal CSharpCode(string source) => _source = source;

		public void Run(RunContext context)
		{
			var inputs = context.AutoApplyParams ? context.Inputs.Values : new Dictionary<string, object>();
			var outputs = context.AutoApplyParams ? context.Outputs.Values : new Dictionary<string, object>();
			var script = Compile(inputs.Keys.ToArray(), outputs.Keys.ToArray());
			ScriptConsole.Run(context, () => script(inputs, outputs));
		}

		public Task RunAsync(RunContext context) => Task.Run(() => Run(context));

		private Action<IDictionary<string, object>, IDictionary<string, object>> Compile(string[] inputs, string[] outputs)
		{
			string key = string.Join(",", inputs) + ";" + string.Join(",", outputs);
			lock (CompilerGate)
			{
				if (_compiled.TryGetValue(key, out var compiled)) return compiled;
				var parameters = new CompilerParameters(References()) { GenerateInMemory = true };
				CompilerResults results;
				using (var provider = new CSharpCodeProvider())
					results = provider.CompileAssemblyFromSource(parameters, Generate(inputs, outputs));
				var errors = results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning)
					.Select(e => new Diagnostic(e.ErrorNumber, e.Line > 0 ? $"{e.ErrorText} (line {e.Line})" : e.ErrorText)).ToArray();
				if (errors.Length > 0)
				{
					var failure = new CompileException(errors);
					compiled = (i, o) => throw failure;
				}
				else
				{
					compiled = (Action<IDictionary<string, object>, IDictionary<string, object>>)Delegate.CreateDelegate(
						typeof(Action<IDictionary<string, object>, IDictionary<string, object>>), results.CompiledAssembly.GetType("Script").GetMethod("Run"));
				}
				return _compiled[key] = compiled;
			}
		}

		private string Generate(string[] inputs, string[] outputs)
		{
			// Using lines are lifted above the class and blanked in the body, and #line keeps
			// diagnostics on the script's own line numbers.
			var lines = _source.Replace("\r\n", "\n").Split('\n');
			var code = new StringBuilder("using System;\nusing System.Collections.Generic;\nusing System.Linq;\n");
			for (int i = 0; i < lines.Length; i++)
			{
				if (!UsingDirective.IsMatch(lines[i])) continue;
				code.Append("#line ").Append(i + 1).Append('\n').Append(lines[i]).Append('\n');
				lines[i] = "";
			}
			code.Append("#line default\npublic static class Script\n{\npublic static void Run(IDictionary<string, object> __inputs, IDictionary<string, object> __outputs)\n{\n");
			foreach (string name in inputs) code.Append($"dynamic @{name} = __inputs[\"{name}\"];\n");
			foreach (string name in outputs.Except(inputs)) code.Append($"dynamic @{name} = __outputs[\"{name}\"];\n");
			code.Append("try\n{\n#line 1\n").Append(string.Join("\n", lines)).Append("\n#line default\n}\nfinally\n{\n");
			foreach (string name in outputs) code.Append($"__outputs[\"{name}\"] = @{name};\n");
			return code.Append("}\n}\n}\n").ToString();
		}

		/// <summary>Scripts see the base class libraries, the dynamic binder, RhinoCommon and what RhinoCommon references.</summary>
		private static string[] References()
		{
			Assembly rhino = typeof(RhinoApp).Assembly;
			return new[] { typeof(Uri).Assembly, typeof(Enumerable).Assembly, typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly, rhino }
				.Concat(rhino.GetReferencedAssemblies().Select(Assembly.Load))
				.Where(assembly => assembly != typeof(object).Assembly)
				.Select(assembly => assembly.Location).Distinct().ToArray();
		}
	}

	/// <summary>
	/// Routes Console output to the streams of the run on the current flow; outside a run, or
	/// when the run's streams are not exclusive, it also reaches the process console.
	/// </summary>
	internal static class ScriptConsole
	{
		private static readonly AsyncLocal<Capture> Current = new AsyncLocal<Capture>();
		private static readonly object Gate = new object();
		private static bool _installed;

		internal static void Run(RunContext context, Action run)
		{
			lock (Gate)
			{
				if (!_installed)
				{
					Console.SetOut(new Router(Console.Out, capture => capture.Output));
					Console.SetError(new Router(Console.Error, capture => capture.Error));
					_installed = true;
				}
			}
			Capture previous = Current.Value;
			Current.Value = new Capture(context);
			try { run(); }
			finally { Current.Value = previous; }
		}

		private sealed class Capture
		{
			internal readonly TextWriter Output, Error;
			internal readonly bool Exclusive;

			internal Capture(RunContext context)
			{
				Output = Writer(context.OutputStream);
				Error = Writer(context.ErrorStream);
				Exclusive = context.ExclusiveStreams;
			}

			private static TextWriter Writer(Stream stream) =>
				stream == null ? null : new StreamWriter(stream, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
		}

		private sealed class Router : TextWriter
		{
			private readonly TextWriter _console;
			private readonly Func<Capture, TextWriter> _stream;

			internal Router(TextWriter console, Func<Capture, TextWriter> stream)
			{
				_console = console;
				_stream = stream;
			}

			public override Encoding Encoding => _console.Encoding;
			public override void Write(char value) => Each(writer => writer.Write(value));
			public override void Write(string value) => Each(writer => writer.Write(value));
			public override void Flush() => _console.Flush();

			private void Each(Action<TextWriter> write)
			{
				Capture capture = Current.Value;
				TextWriter stream = capture == null ? null : _stream(capture);
				if (stream != null) write(stream);
				if (stream == null || !capture.Exclusive) write(_console);
			}
		}
	}
}
