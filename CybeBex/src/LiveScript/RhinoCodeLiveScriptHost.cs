/*
 * Runs Python and C# Live Script source through RhinoCode, reaching all of its types by reflection
 * so nothing here binds to them at compile time. TryCompile loads the runtime once under a lock,
 * picks the latest registered runtime for the language and asks it to create a code object. It
 * then wraps that object in a RhinoCodeScript tied to the document serial, the absolute workspace
 * path and the thread id captured when the host was built. Each run builds a fresh run context,
 * fills user inputs plus three reserved inputs (document, background flag, JSON environment),
 * seeds outputs with a sentinel, runs in the foreground or in a throttled background lane, and
 * collects assigned outputs and printed lines. Python source is wrapped so the reserved inputs set
 * scriptcontext.doc and environment variables and restore them afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.PlugIns;

namespace CybeBex.LiveScript
{
    /// <summary>
    /// Uses RhinoCode as the core polyglot execution backend. RhinoCommon remains
    /// optional API surface for scripts, never the code-to-value interchange model.
    /// </summary>
    internal sealed class RhinoCodeLiveScriptHost : ILiveScriptHost
    {
        /// <summary>
        /// Plugin id checked and, if needed, loaded by EnsurePluginLoaded before the runtime
        /// assembly is loaded by name.
        /// </summary>
        private static readonly Guid RhinoCodePluginId = new("c9cba87a-23ce-4f15-a918-97645c05cde7");
        /// <summary>
        /// Reserved input names, read as globals by the Python wrapper; RunCore writes them after
        /// the user inputs, so these keys are always set last.
        /// </summary>
        private const string DocumentInput = "__raven_document__";
        private const string EnvironmentInput = "__raven_environment__";
        private const string BackgroundInput = "__raven_background__";

        /// <summary>
        /// Kept as a serial rather than a RhinoDoc, so each foreground run looks the document up
        /// again and fails cleanly once it is closed.
        /// </summary>
        private readonly uint _documentSerial;
        /// <summary>
        /// Called once per TryCompile and made absolute there, so a later change only affects
        /// scripts compiled afterwards.
        /// </summary>
        private readonly Func<string> _workspace;
        /// <summary>
        /// The constructing thread is treated as Rhino's UI thread for background submission, so
        /// the host must be created on that thread.
        /// </summary>
        private readonly int _uiThreadId;
        /// <summary>
        /// Both caches are set together under _gate; _languages is non-null whenever _assembly is,
        /// which TryCompile relies on after LoadRuntime returns.
        /// </summary>
        private Assembly? _assembly;
        private object? _languages;
        private readonly object _gate = new();

        internal RhinoCodeLiveScriptHost(uint documentSerial, Func<string> workspace)
        {
            // Zero is rejected up front because every run resolves or exports this serial.
            if (documentSerial == 0) throw new ArgumentOutOfRangeException(nameof(documentSerial));
            _documentSerial = documentSerial;
            _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
            _uiThreadId = Environment.CurrentManagedThreadId;
        }

        public bool TryCompile(string language, string source, out ILiveScript? script, out IReadOnlyList<LiveScriptDiagnostic> diagnostics, out string? error)
        {
            // Outputs get defined values on every path; diagnostics always stay empty here, and
            // compile failures caught during a run are reported by RunCore.
            script = null;
            diagnostics = Array.Empty<LiveScriptDiagnostic>();
            error = null;
            try
            {
                var assembly = LoadRuntime();
                var spec = Type(assembly, "Rhino.Runtime.Code.Languages.LanguageSpec");
                // Exact, case-sensitive match: "python" maps to Python3 and "csharp" to CSharp,
                // while "Python" falls to the unsupported branch.
                var propertyName = language switch { "python" => "Python3", "csharp" => "CSharp", _ => null };
                if (propertyName is null)
                {
                    error = $"Unsupported Live Script language '{language}'.";
                    return false;
                }
                // The language spec is a static property of LanguageSpec, looked up by the name
                // chosen above.
                var specValue = spec.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                    ?? throw new MissingMemberException(spec.FullName, propertyName);
                // A null runtime means RhinoCode has no engine registered for that spec, which is
                // reported rather than thrown.
                object? runtime = Method(_languages!, "QueryLatest", spec).Invoke(_languages, new[] { specValue });
                if (runtime is null)
                {
                    error = $"No {language} runtime is registered in RhinoCode.";
                    return false;
                }
                // Only Python is wrapped; C# source reaches RhinoCode unchanged and never sees the
                // reserved inputs through scriptcontext.
                string codeSource = language == "python" ? PrefixPythonImports(source) : source;
                object code = Method(runtime, "CreateCode", typeof(string)).Invoke(runtime, new object[] { codeSource })
                    ?? throw new InvalidOperationException("RhinoCode did not create a script.");
                script = new RhinoCodeScript(
                    code,
                    Type(assembly, "Rhino.Runtime.Code.Execution.RunContext"),
                    _documentSerial,
                    Path.GetFullPath(_workspace()),
                    language == "python",
                    _uiThreadId);
                return true;
            }
            catch (Exception ex)
            {
                // Reflection wraps real failures in TargetInvocationException, so the message
                // comes from the unwrapped exception.
                error = "Could not prepare script: " + UnwrapException(ex).Message;
                return false;
            }
        }

        internal static string PrefixPythonImports(string source)
        {
            // Null becomes empty text, and CRLF is folded to LF so the split yields clean lines.
            var lines = (source ?? "").Replace("\r\n", "\n").Split('\n');
            // Python requires future imports to be the first statements of a module, so matching
            // lines are lifted above the wrapper in their original order. Every other line is
            // indented four spaces to sit inside the try block; for example "from __future__
            // import annotations\nx = 1" yields that import, the wrapper header, then "    x = 1".
            var leadingLines = lines.Where(l => l.TrimStart().StartsWith("from __future__ import ", StringComparison.Ordinal));
            var body = string.Join("\n", lines.Where(l => !l.TrimStart().StartsWith("from __future__ import ", StringComparison.Ordinal))
                .Select(l => "    " + l));
            var leading = string.Join("\n", leadingLines);
            if (leading.Length > 0) leading += "\n";
            // The doubled braces produce literal braces for the Python dict comprehension. The
            // wrapper saves the affected os.environ entries and scriptcontext.doc, applies the
            // environment only for foreground runs, and installs either the document or a
            // placeholder that raises on any attribute access. The finally block restores each
            // saved value, removing variables that were previously unset.
            return leading + $@"import os as __raven_os
import json as __raven_json
import scriptcontext as __raven_scriptcontext
__raven_environment = __raven_json.loads({EnvironmentInput})
__raven_previous_environment = {{key: __raven_os.environ.get(key) for key in __raven_environment}}
__raven_previous_doc = __raven_scriptcontext.doc
class __RavenBackgroundDocument:
    def __getattr__(self, __raven_name):
        raise RuntimeError(""Background Live Script nodes cannot access RhinoDoc; use execution: 'rhino' or pass detached values as inputs."")
try:
    if not {BackgroundInput}:
        __raven_os.environ.update(__raven_environment)
    __raven_scriptcontext.doc = {DocumentInput} if {DocumentInput} is not None else __RavenBackgroundDocument()
{body}
finally:
    if not {BackgroundInput}:
        for __raven_key, __raven_value in __raven_previous_environment.items():
            if __raven_value is None:
                __raven_os.environ.pop(__raven_key, None)
            else:
                __raven_os.environ[__raven_key] = __raven_value
    __raven_scriptcontext.doc = __raven_previous_doc
";
        }

        private static void EnsurePluginLoaded()
        {
            // Loads the plugin only when it is not already reported as loaded.
            if (PlugIn.GetPlugInInfo(RhinoCodePluginId)?.IsLoaded != true)
                PlugIn.LoadPlugIn(RhinoCodePluginId, true, false);
        }

        private Assembly LoadRuntime()
        {
            // The lock makes concurrent first compiles load and wait for the language registry
            // once; later calls return the cached assembly.
            lock (_gate)
            {
                if (_assembly is not null) return _assembly;
                EnsurePluginLoaded();
                var assembly = Assembly.Load("Rhino.Runtime.Code");
                var codeType = Type(assembly, "Rhino.Runtime.Code.RhinoCode");
                var languages = codeType.GetProperty("Languages", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                    ?? throw new MissingMemberException(codeType.FullName, "Languages");
                var languagesType = languages.GetType();
                // The parameterless WaitLoadComplete is preferred. Otherwise the overload taking
                // one interface parameter is used, and a DispatchProxy built by LanguageProxy is
                // passed as its reporter.
                var waitLoadComplete = languagesType.GetMethod("WaitLoadComplete", System.Type.EmptyTypes);
                if (waitLoadComplete is not null)
                {
                    waitLoadComplete.Invoke(languages, null);
                }
                else
                {
                    var reporterLoadCompleted = languagesType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(method => method.Name == "WaitLoadComplete"
                            && method.GetParameters().Length == 1
                            && method.GetParameters()[0].ParameterType.IsInterface)
                        ?? throw new MissingMethodException(languagesType.FullName, "WaitLoadComplete");
                    object reporter = LanguageProxy(reporterLoadCompleted.GetParameters()[0].ParameterType);
                    reporterLoadCompleted.Invoke(languages, new[] { reporter });
                }
                // Caches are filled only after loading has been waited for, so a failure above
                // leaves both unset and the next compile retries.
                _languages = languages;
                _assembly = assembly;
                return assembly;
            }
        }

        /// <summary>
        /// throwOnError makes a missing type throw, which TryCompile turns into an error message.
        /// </summary>
        private static Type Type(Assembly assembly, string fullName) => assembly.GetType(fullName, throwOnError: true)!;

        /// <summary>
        /// Matches by name and exact parameter types, so typeof(string) will not match a method
        /// declared with an object parameter. Interface methods are searched second so explicitly
        /// implemented members are still found; no match throws MissingMethodException.
        /// </summary>
        internal static MethodInfo Method(object target, string name, params Type[] parameterTypes)
        {
            Type type = target.GetType();
            MethodInfo? method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(candidate => candidate.Name == name
                    && candidate.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameterTypes));
            return method
                ?? type.GetInterfaces().SelectMany(i => i.GetMethods()).FirstOrDefault(candidate =>
                    candidate.Name == name
                    && candidate.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameterTypes))
                ?? throw new MissingMethodException(type.FullName, name);
        }

        private static PropertyInfo Property(object target, string name) =>
            target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
            ?? throw new MissingMemberException(target.GetType().FullName, name);

        internal static Exception UnwrapException(Exception exception)
        {
            // Peels only TargetInvocationException layers that have an inner exception and stops
            // at the first other type.
            while (exception is TargetInvocationException && exception.InnerException is not null)
                exception = exception.InnerException;
            return exception;
        }

        internal static Exception? FindException(Exception exception, string typeFullName)
        {
            // Compares full type names along the inner-exception chain, since the exception type
            // is never referenced directly.
            for (Exception? current = exception; current is not null; current = current.InnerException)
                if (current.GetType().FullName == typeFullName) return current;
            return null;
        }

        // Avoid a compile-time dependency on RhinoCode's internal exception type.
        internal static IReadOnlyList<LiveScriptDiagnostic> Diagnose(Exception exception)
        {
            var diagnostics = new List<LiveScriptDiagnostic>();
            try
            {
                // Diagnosis is read by name; each item contributes its Id and Message, with
                // "compile" and "Compilation failed." as defaults and the item's own text when
                // Message is missing.
                object? diagnosis = exception.GetType().GetProperty("Diagnosis")?.GetValue(exception);
                if (diagnosis is IEnumerable sequence)
                {
                    foreach (object? item in sequence)
                    {
                        if (item is null) continue;
                        Type itemType = item.GetType();
                        string? id = itemType.GetProperty("Id")?.GetValue(item)?.ToString();
                        string? message = itemType.GetProperty("Message")?.GetValue(item)?.ToString() ?? item.ToString();
                        diagnostics.Add(new LiveScriptDiagnostic(
                            string.IsNullOrWhiteSpace(id) ? "compile" : id,
                            string.IsNullOrWhiteSpace(message) ? "Compilation failed." : message));
                    }
                }
                // When enumeration produced nothing, the diagnosis object's own text is used, but
                // only if it differs from its type name, which is what a default ToString returns.
                if (diagnostics.Count == 0 && diagnosis is not null)
                {
                    string? message = diagnosis.ToString();
                    if (!string.IsNullOrWhiteSpace(message) && message != diagnosis.GetType().FullName)
                        diagnostics.Add(new LiveScriptDiagnostic("compile", message));
                }
            }
            catch
            {
                // Diagnostic metadata is useful, but the captured text diagnostics
                // and exception chain remain the reliable fallback.
            }
            return diagnostics;
        }

        private static object LanguageProxy(Type interfaceType)
        {
            // Finds DispatchProxy.Create with two generic arguments and no parameters; Single
            // throws if there is not exactly one such overload.
            var method = typeof(DispatchProxy).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Single(candidate => candidate.Name == "Create" && candidate.IsGenericMethodDefinition
                    && candidate.GetGenericArguments().Length == 2
                    && candidate.GetParameters().Length == 0);
            MethodInfo create = method.MakeGenericMethod(interfaceType, typeof(RhinoCodeSilentReporterProxy));
            return create.Invoke(null, null) ?? throw new InvalidOperationException("RhinoCode did not create a language-load reporter.");
        }

        /// <summary>
        /// Compiled script bound to one document, workspace and UI thread; foreground runs block
        /// the caller, while background runs are throttled per language kind.
        /// </summary>
        private sealed class RhinoCodeScript : ILiveScript
        {
            /// <summary>
            /// Sentinel written into every requested output before a run and compared by reference
            /// afterwards.
            /// </summary>
            private static readonly object UnassignedOutput = new();
            /// <summary>
            /// Static, so at most one background Python run proceeds at a time across all scripts
            /// and hosts in the process.
            /// </summary>
            private static readonly SemaphoreSlim PythonBackgroundLane = new(1, 1);
            /// <summary>
            /// ProcessorCount minus one, clamped to 1..4: 8 cores give 4 slots, 2 cores give 1, and
            /// 1 core gives max(1, 0) = 1.
            /// </summary>
            private static readonly SemaphoreSlim ManagedBackgroundLane = new(
                Math.Max(1, Math.Min(4, Environment.ProcessorCount - 1)),
                Math.Max(1, Math.Min(4, Environment.ProcessorCount - 1)));
            private readonly object _code;
            private readonly Type _contextType;
            private readonly uint _documentSerial;
            private readonly string _workspace;
            private readonly bool _python;
            private readonly int _uiThreadId;

            internal RhinoCodeScript(
                object code,
                Type contextType,
                uint documentSerial,
                string workspace,
                bool python,
                int uiThreadId)
            {
                _code = code;
                _contextType = contextType;
                _documentSerial = documentSerial;
                _workspace = workspace;
                _python = python;
                _uiThreadId = uiThreadId;
            }

            /// <summary>
            /// The foreground path of RunCore reaches no await, so it completes synchronously and
            /// GetResult does not block on a pending continuation.
            /// </summary>
            public LiveScriptResult Run(IReadOnlyDictionary<string, object?> inputs, IReadOnlyList<string> outputNames) =>
                RunCore(inputs, outputNames, background: false, CancellationToken.None).GetAwaiter().GetResult();

            /// <summary>
            /// Background runs get no RhinoDoc, leave process environment variables untouched and
            /// honour cancellation.
            /// </summary>
            public Task<LiveScriptResult> RunAsync(IReadOnlyDictionary<string, object?> inputs, IReadOnlyList<string> outputNames, CancellationToken cancellationToken = default) =>
                RunCore(inputs, outputNames, background: true, cancellationToken);

            public void Dispose()
            {
                // Disposes the RhinoCode object only when it implements IDisposable.
                if (_code is IDisposable disposable) disposable.Dispose();
            }

            private async Task<LiveScriptResult> RunCore(IReadOnlyDictionary<string, object?> inputs, IReadOnlyList<string> outputNames, bool background, CancellationToken cancellationToken)
            {
                // The document is looked up per foreground run by serial; a closed document throws
                // here, before any lane or context is used.
                RhinoDoc? document = background
                    ? null
                    : RhinoDoc.FromRuntimeSerialNumber(_documentSerial)
                        ?? throw new InvalidOperationException("The Live Script's Rhino document is closed.");
                // RhinoCode's Python backend is not safe to enter concurrently
                // from independent background hosts. Separate its worker lane
                // from managed-script CPU parallelism and from Rhino's UI lane.
                SemaphoreSlim backgroundLane = _python ? PythonBackgroundLane : ManagedBackgroundLane;
                // Cancellation while waiting throws out of RunCore as a cancelled task, before the
                // try, so no lane slot is released that was never taken.
                if (background)
                    await backgroundLane.WaitAsync(cancellationToken).ConfigureAwait(false);
                // Declared outside the try so the catch can still return whatever the script
                // printed before failing.
                using var output = new MemoryStream();
                using var error = new MemoryStream();
                try
                {
                    // Cancellation observed after a slot is taken is caught below and returned as
                    // a failure result, and finally still releases the slot.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Foreground runs set process variables here and restore them when this scope
                    // ends; background runs only compute the values for the JSON input.
                    using var environment = new DocumentEnvironment(_documentSerial, _workspace, applyProcessEnvironment: !background);
                    object context = Activator.CreateInstance(_contextType, new object[] { false, false })
                        ?? throw new InvalidOperationException("RhinoCode did not create a run context.");
                    // The context's output and error streams are pointed at the buffers, so
                    // printed text becomes the result messages.
                    Property(context, "AutoApplyParams").SetValue(context, true);
                    Property(context, "ExclusiveStreams").SetValue(context, true);
                    Property(context, "OutputStream").SetValue(context, output);
                    Property(context, "ErrorStream").SetValue(context, error);
                    var contextInputs = Property(context, "Inputs").GetValue(context)
                        ?? throw new InvalidOperationException("RhinoCode did not provide input parameters.");
                    var contextOutputs = Property(context, "Outputs").GetValue(context)
                        ?? throw new InvalidOperationException("RhinoCode did not provide output parameters.");
                    // Both collections are filled through their string-keyed Item indexer.
                    var itemProperty = Property(contextInputs, "Item");
                    var outputItemProperty = Property(contextOutputs, "Item");
                    foreach (KeyValuePair<string, object?> input in inputs)
                        itemProperty.SetValue(contextInputs, input.Value, new object?[] { input.Key });
                    itemProperty.SetValue(contextInputs, background ? null : document, new object?[] { DocumentInput });
                    itemProperty.SetValue(contextInputs, background, new object?[] { BackgroundInput });
                    // The environment travels as a JSON string that the Python wrapper decodes
                    // with json.loads.
                    itemProperty.SetValue(contextInputs, JsonSerializer.Serialize(environment.Values), new object?[] { EnvironmentInput });
                    // Seeding every requested name with the sentinel makes an unassigned output
                    // distinguishable from one the script set.
                    foreach (string name in outputNames)
                        outputItemProperty.SetValue(contextOutputs, UnassignedOutput, new object?[] { name });

                    if (background)
                    {
                        Task? startedTask = null;
                        void Start()
                        {
                            startedTask = Method(_code, "RunAsync", _contextType).Invoke(_code, new[] { context }) as Task
                                ?? throw new InvalidOperationException("RhinoCode did not return an asynchronous run task.");
                        }
                        // RhinoCode serializes access to mutable API objects.
                        // Submitting on RhinoApp's thread makes that lock a
                        // UI-thread cooperative yielding point around each
                        // host's slow Python backend.
                        if (Environment.CurrentManagedThreadId == _uiThreadId)
                            Start();
                        else
                            Rhino.RhinoApp.InvokeAndWait(Start);
                        // For RunAsync the start method is synchronous. The
                        // expensive backend call, not this submission step,
                        // is awaited below.
                        await startedTask!.ConfigureAwait(false);
                        // The token is not passed to RhinoCode, so a started run finishes first
                        // and its result is then discarded as a cancelled failure.
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    else
                    {
                        // Runs synchronously on the calling thread; the return value is ignored
                        // because outputs are read from the context.
                        _ = Method(_code, "Run", _contextType).Invoke(_code, new[] { context });
                    }

                    Dictionary<string, object?> result = new(StringComparer.Ordinal);
                    // The out parameter is matched with MakeByRefType, and Invoke writes its value
                    // back into slot 1 of the arguments array.
                    MethodInfo tryGet = Method(contextOutputs, "TryGet", typeof(string), typeof(object).MakeByRefType());
                    foreach (string name in outputNames)
                    {
                        object?[] arguments = { name, null };
                        object? found = tryGet.Invoke(contextOutputs, arguments);
                        // RhinoCode's run context owns a persistent output dictionary.
                        // Filter entries left by earlier runs.
                        if (found is true && !ReferenceEquals(arguments[1], UnassignedOutput))
                            result[name] = arguments[1];
                    }
                    // Standard output lines come before error lines, decoded as UTF-8 with empty
                    // lines dropped.
                    string[] messages = Lines(Text(output)).Concat(Lines(Text(error))).ToArray();
                    return LiveScriptResult.Success(result, messages);
                }
                catch (Exception failure)
                {
                    Exception inner = UnwrapException(failure);
                    string[] messages = Lines(Text(output)).Concat(Lines(Text(error))).ToArray();
                    // A compile failure is recognised anywhere in the inner chain by type name,
                    // not only at the top.
                    Exception? compileFailure = FindException(inner, "Rhino.Runtime.Code.Execution.CompileException");
                    if (compileFailure is not null)
                    {
                        IReadOnlyList<LiveScriptDiagnostic> diagnostics = Diagnose(compileFailure);
                        // Diagnostic messages joined by newlines are preferred; with none, the
                        // exception's own message is used.
                        string detail = diagnostics.Count > 0
                            ? string.Join(Environment.NewLine, diagnostics.Select(d => d.Message))
                            : compileFailure.Message;
                        return LiveScriptResult.Failure("Script does not compile: " + detail, diagnostics, messages);
                    }
                    // Any other failure reports the whole chain, for example
                    // "InvalidOperationException: a -> ArgumentException: b".
                    return LiveScriptResult.Failure("Script failed: " + Describe(inner), messages: messages);
                }
                finally
                {
                    // Released only for background runs, matching the wait above.
                    if (background) backgroundLane.Release();
                }
            }

            private static string Describe(Exception exception) =>
                string.Join(" -> ", Exceptions(exception).Select(e => e.GetType().Name + ": " + e.Message));
            private static IEnumerable<Exception> Exceptions(Exception exception)
            {
                for (Exception? current = exception; current is not null; current = current.InnerException) yield return current;
            }
            /// <summary>
            /// Splits on CRLF or LF and drops empty entries, so "a\r\n\r\nb" yields "a" and "b".
            /// </summary>
            private static IEnumerable<string> Lines(string text) => text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            private static string Text(MemoryStream stream) => Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>
        /// Builds the workspace variable set and, for foreground runs, applies it to the process
        /// until disposed.
        /// </summary>
        private sealed class DocumentEnvironment : IDisposable
        {
            internal IReadOnlyDictionary<string, string> Values { get; }
            private readonly Dictionary<string, string?> _previous = new(StringComparer.Ordinal);

            internal DocumentEnvironment(uint documentSerial, string workspace, bool applyProcessEnvironment = true)
            {
                // Paths derive from the absolute workspace; the images and files variables share
                // the same "files" folder.
                string raven = Path.Combine(workspace, ".raven");
                string files = Path.Combine(workspace, "files");
                Values = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["RAVEN_RHINO_DOCUMENT_SERIAL"] = documentSerial.ToString(),
                    ["RAVEN_WORKSPACE"] = workspace,
                    ["RAVEN_DIR"] = raven,
                    ["RAVEN_SCRIPTS_DIR"] = Path.Combine(raven, "scripts"),
                    ["RAVEN_CAPTURES_DIR"] = Path.Combine(raven, "captures"),
                    ["RAVEN_IMAGES_DIR"] = files,
                    ["RAVEN_FILES_DIR"] = files,
                    ["RAVEN_GH_DIR"] = Path.Combine(raven, "gh")
                };
                // Background returns before recording anything, so Dispose then has nothing to
                // restore.
                if (!applyProcessEnvironment) return;
                foreach (KeyValuePair<string, string> pair in Values)
                {
                    // Records each previous value, null when unset; Dispose writes it back, and
                    // writing null removes the variable again.
                    _previous[pair.Key] = Environment.GetEnvironmentVariable(pair.Key);
                    Environment.SetEnvironmentVariable(pair.Key, pair.Value);
                }
            }

            public void Dispose()
            {
                foreach (KeyValuePair<string, string?> original in _previous)
                    Environment.SetEnvironmentVariable(original.Key, original.Value);
            }
        }
    }
}
