/*
 * Starts and owns an agent child process and exposes its stdin writer and its stdout and stderr
 * readers. On Windows, Start creates the child suspended through CreateProcessW, with three
 * anonymous pipes as the only inheritable handles, attaches a managed Process to it and only then
 * resumes it; elsewhere it defers to Process.Start. BeginRead runs one background pump per output
 * stream. The stderr pump also feeds CaptureDiagnostic, which keeps a bounded, redacted tail that
 * StderrDiagnosticSnapshot reads under the same lock. Dispose closes the three streams before the
 * process.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace CybeBex;

/// <summary>
/// Owns one agent child process and its redirected stdio streams.
/// </summary>
internal sealed class RavenAgentProcess : IDisposable
{
  /// <summary>
  /// Win32 values passed to UpdateProcThreadAttribute, STARTUPINFO.dwFlags and the CreateProcessW
  /// creation flags.
  /// </summary>
  private const int PROC_THREAD_ATTRIBUTE_HANDLE_LIST = 0x20002;
  private const int STARTF_USESTDHANDLES = 0x100;
  private const uint EXTENDED_STARTUPINFO_PRESENT = 0x80000;
  private const uint CREATE_UNICODE_ENVIRONMENT = 0x400;
  private const uint CREATE_SUSPENDED = 0x4;
  private const uint CREATE_NO_WINDOW = 0x8000000;

  private readonly Process process;
  private readonly StreamReader output;
  private readonly StreamReader error;
  /// <summary>
  /// Completes when the stderr pump ends: true after end of stream, false if the reader was
  /// disposed or failed. It stays a finished false task until BeginRead runs, so a snapshot taken
  /// earlier reports not drained.
  /// </summary>
  private Task<bool> errorPump = Task.FromResult(false);

  internal StreamReader StandardOutput => output;
  internal StreamReader StandardError => error;
  private readonly object diagnosticGate = new object();
  /// <summary>
  /// Redacted stderr tail, guarded by diagnosticGate together with diagnosticLength (sum of line
  /// lengths plus one per joining newline) and diagnosticTruncated.
  /// </summary>
  private readonly Queue<string> diagnosticLines = new Queue<string>();
  private int diagnosticLength;
  private bool diagnosticTruncated;

  private RavenAgentProcess(Process process, StreamWriter input, StreamReader output, StreamReader error)
  {
    this.process = process;
    StandardInput = input;
    this.output = output;
    this.error = error;
  }

  /// <summary>
  /// On Windows the child inherits only the three anonymous pipe handles.
  /// </summary>
  public static RavenAgentProcess Start(ProcessStartInfo info)
  {
    // Other platforms use Process.Start directly, so the redirection flags in info take effect
    // there without the handle-list restriction.
    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      return StartWithAnonymousPipes(info);
    var created = Process.Start(info) ?? throw new InvalidOperationException("Node did not create a process.");
    return new RavenAgentProcess(created, created.StandardInput, created.StandardOutput, created.StandardError);
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct STARTUPINFO
  {
    public int cb;
    public IntPtr lpReserved;
    public IntPtr lpDesktop;
    public IntPtr lpTitle;
    public int dwX;
    public int dwY;
    public int dwXSize;
    public int dwYSize;
    public int dwXCountChars;
    public int dwYCountChars;
    public int dwFillAttribute;
    public int dwFlags;
    public short wShowWindow;
    public short cbReserved2;
    public IntPtr lpReserved2;
    public IntPtr hStdInput;
    public IntPtr hStdOutput;
    public IntPtr hStdError;
  }

  [StructLayout(LayoutKind.Sequential)]
  private struct STARTUPINFOEX
  {
    public STARTUPINFO StartupInfo;
    public IntPtr lpAttributeList;
  }

  [StructLayout(LayoutKind.Sequential)]
  private struct PROCESS_INFORMATION
  {
    public IntPtr hProcess;
    public IntPtr hThread;
    public int dwProcessId;
    public int dwThreadId;
  }

  [DllImport("kernel32.dll", SetLastError=true)]
  private static extern bool InitializeProcThreadAttributeList(IntPtr attributes,
    int attributeCount,int reserved,ref IntPtr size);

  [DllImport("kernel32.dll", SetLastError=true)]
  private static extern bool UpdateProcThreadAttribute(IntPtr attributes,uint reserved,
    IntPtr attribute,IntPtr value,IntPtr size,IntPtr previous,IntPtr returnSize);

  [DllImport("kernel32.dll")]
  private static extern void DeleteProcThreadAttributeList(IntPtr attributes);

  [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
  private static extern bool CreateProcessW(string application,StringBuilder commandLine,
    IntPtr processAttributes,IntPtr threadAttributes,bool inheritHandles,uint flags,
    IntPtr environment,string? directory,ref STARTUPINFOEX startupInfo,
    out PROCESS_INFORMATION result);

  [DllImport("kernel32.dll", SetLastError=true)]
  private static extern uint ResumeThread(IntPtr handle);

  [DllImport("kernel32.dll")]
  private static extern bool TerminateProcess(IntPtr handle,uint exitCode);

  [DllImport("kernel32.dll")]
  private static extern bool CloseHandle(IntPtr handle);

  private static RavenAgentProcess StartWithAnonymousPipes(ProcessStartInfo info)
  {
    // The pipes replace Process's own redirection, so a start that asks for shell execution or
    // leaves any stream unredirected is refused rather than partly honored.
    if (info.UseShellExecute || !info.RedirectStandardInput ||
      !info.RedirectStandardOutput || !info.RedirectStandardError)
      throw new ArgumentException("The agent requires redirected stdin, stdout and stderr without shell execution.", nameof(info));

    AnonymousPipeServerStream? hostInput = null;
    AnonymousPipeServerStream? hostOutput = null;
    AnonymousPipeServerStream? hostError = null;
    IntPtr attributes = IntPtr.Zero;
    IntPtr handleList = IntPtr.Zero;
    IntPtr environment = IntPtr.Zero;
    bool initializedAttributes = false;
    bool succeeded = false;
    Process? managed = null;
    StreamWriter? writer = null;
    StreamReader? reader = null;
    StreamReader? errorReader = null;
    var processInfo = default(PROCESS_INFORMATION);

    try
    {
      // Server ends stay in this process and the client ends are inheritable so the child can
      // receive them; the host writes input and reads output and error.
      hostInput = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
      hostOutput = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
      hostError = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);

      var size = IntPtr.Zero;
      // The first call only reports the byte size needed for a one-attribute list; its false
      // return is expected and ignored.
      InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
      attributes = Marshal.AllocHGlobal(size);
      Check(InitializeProcThreadAttributeList(attributes, 1, 0, ref size));
      initializedAttributes = true;

      // The handle list limits inheritance to exactly these three client handles, even though
      // CreateProcessW is told to inherit handles.
      handleList = Marshal.AllocHGlobal(3 * IntPtr.Size);
      Marshal.WriteIntPtr(handleList, 0, hostInput.ClientSafePipeHandle.DangerousGetHandle());
      Marshal.WriteIntPtr(handleList, IntPtr.Size, hostOutput.ClientSafePipeHandle.DangerousGetHandle());
      Marshal.WriteIntPtr(handleList, 2 * IntPtr.Size, hostError.ClientSafePipeHandle.DangerousGetHandle());
      Check(UpdateProcThreadAttribute(attributes, 0, new IntPtr(PROC_THREAD_ATTRIBUTE_HANDLE_LIST),
        handleList, new IntPtr(3 * IntPtr.Size), IntPtr.Zero, IntPtr.Zero));

      // cb must be the size of the extended structure, and STARTF_USESTDHANDLES makes the child
      // use the three client handles as its stdin, stdout and stderr.
      var startup = default(STARTUPINFOEX);
      startup.StartupInfo.cb = Marshal.SizeOf(typeof(STARTUPINFOEX));
      startup.StartupInfo.dwFlags = STARTF_USESTDHANDLES;
      startup.StartupInfo.hStdInput = hostInput.ClientSafePipeHandle.DangerousGetHandle();
      startup.StartupInfo.hStdOutput = hostOutput.ClientSafePipeHandle.DangerousGetHandle();
      startup.StartupInfo.hStdError = hostError.ClientSafePipeHandle.DangerousGetHandle();
      startup.lpAttributeList = attributes;

      // The block is Unicode name=value strings separated by nulls, sorted case-insensitively by
      // name and ended by an extra null; an empty set still yields the double terminator, and a
      // missing key or value becomes an empty string.
      var entries = new List<string>();
      foreach (System.Collections.DictionaryEntry entry in info.EnvironmentVariables)
        entries.Add((entry.Key?.ToString() ?? "") + "=" + (entry.Value?.ToString() ?? ""));
      entries.Sort(StringComparer.OrdinalIgnoreCase);
      environment = Marshal.StringToHGlobalUni(string.Join("\0", entries) + "\0\0");
      // Only the file name is quoted; Arguments are appended as given. A StringBuilder is passed
      // because CreateProcessW may write into the command-line buffer.
      var command = new StringBuilder("\"" + info.FileName + "\" " + info.Arguments);
      // The child starts suspended so it cannot run, or exit, before GetProcessById below attaches
      // to it.
      uint flags = EXTENDED_STARTUPINFO_PRESENT | CREATE_UNICODE_ENVIRONMENT | CREATE_SUSPENDED;
      if (info.CreateNoWindow) flags |= CREATE_NO_WINDOW;
      Check(CreateProcessW(info.FileName, command, IntPtr.Zero, IntPtr.Zero, true, flags,
        environment, string.IsNullOrEmpty(info.WorkingDirectory) ? null : info.WorkingDirectory,
        ref startup, out processInfo));

      // The managed Process opens its own handle by id, and that handle, not processInfo.hProcess,
      // backs WaitForExit, Kill and Exited.
      managed = Process.GetProcessById(processInfo.dwProcessId);
      _ = managed.Handle; // Keep the process handle usable for wait and kill.
      // Once the child holds its inherited copies, the host drops its own client ends; otherwise
      // the read pipes would not report end of stream when the child exits.
      hostInput.DisposeLocalCopyOfClientHandle();
      hostOutput.DisposeLocalCopyOfClientHandle();
      hostError.DisposeLocalCopyOfClientHandle();

      var encoding = new UTF8Encoding(false);
      writer = new StreamWriter(hostInput, encoding) { AutoFlush = true };
      reader = new StreamReader(hostOutput, info.StandardOutputEncoding ?? Encoding.UTF8);
      errorReader = new StreamReader(hostError, info.StandardErrorEncoding ?? Encoding.UTF8);
      // ResumeThread reports failure as uint.MaxValue, which becomes a Win32Exception; the finally
      // block then terminates the still-suspended child.
      if (ResumeThread(processInfo.hThread) == uint.MaxValue)
        throw new Win32Exception(Marshal.GetLastWin32Error());
      var result = new RavenAgentProcess(managed, writer, reader, errorReader);
      succeeded = true;
      return result;
    }
    finally
    {
      // A failure must not leak the pipes or detach the child.
      if (!succeeded)
      {
        // Only the child from a failed start is terminated, with exit code 1.
        if (processInfo.hProcess != IntPtr.Zero) TerminateProcess(processInfo.hProcess, 1);
        writer?.Dispose();
        reader?.Dispose();
        errorReader?.Dispose();
        managed?.Dispose();
        hostInput?.Dispose();
        hostOutput?.Dispose();
        hostError?.Dispose();
      }
      // The raw handles from CreateProcessW are closed on success too, since the managed Process
      // holds its own; native memory is freed in every case.
      if (processInfo.hThread != IntPtr.Zero) CloseHandle(processInfo.hThread);
      if (processInfo.hProcess != IntPtr.Zero) CloseHandle(processInfo.hProcess);
      if (initializedAttributes) DeleteProcThreadAttributeList(attributes);
      if (attributes != IntPtr.Zero) Marshal.FreeHGlobal(attributes);
      if (handleList != IntPtr.Zero) Marshal.FreeHGlobal(handleList);
      if (environment != IntPtr.Zero) Marshal.FreeHGlobal(environment);
    }
  }

  /// <summary>
  /// Turns a false Win32 result into a Win32Exception with the last error, which the imports record
  /// through SetLastError.
  /// </summary>
  private static void Check(bool result)
  {
    if (!result) throw new Win32Exception(Marshal.GetLastWin32Error());
  }
  public StreamWriter StandardInput { get; }

  public int Id => process.Id;
  public bool HasExited => process.HasExited;
  public int ExitCode => process.ExitCode;
  public bool EnableRaisingEvents { set => process.EnableRaisingEvents = value; }
  public event EventHandler Exited { add => process.Exited += value; remove => process.Exited -= value; }

  /// <summary>
  /// Starts background pumps for stdout and stderr; each callback receives null at end of stream.
  /// </summary>
  public void BeginRead(Action<string> onOutput, Action<string> onError)
  {
    // The stdout pump task is not kept; only the stderr task is stored for
    // StderrDiagnosticSnapshot. Non-null stderr lines are captured before the caller sees them.
    Pump(output, onOutput);
    errorPump = Pump(error, line =>
    {
      if (line != null) CaptureDiagnostic(line);
      onError(line);
    }, bounded: true);
  }

  /// <summary>
  /// Reads one stream on a thread-pool task until end of stream.
  /// </summary>
  private static Task<bool> Pump(StreamReader reader, Action<string> callback, bool bounded = false)
  {
    return Task.Run(() =>
    {
      try
      {
        // The bounded path splits on '\n' itself and strips trailing '\r'; characters past 8192 on
        // one line are dropped, not carried into the next line.
        if (bounded)
        {
          // Never buffer more than 8192 characters of a pending line.
          var buffer = new char[4096];
          var line = new StringBuilder();
          int count;
          while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
          {
            for (var i = 0; i < count; i++)
            {
              if (buffer[i] == '\n') { callback(line.ToString().TrimEnd('\r')); line.Clear(); }
              else if (line.Length < 8192) line.Append(buffer[i]);
            }
          }
          // A final partial line with no newline is still delivered before the end-of-stream null.
          if (line.Length > 0) callback(line.ToString());
        }
        else for (string? line; (line = reader.ReadLine()) != null;) callback(line);
        callback(null!); // EOF sentinel
        return true;
      }
      catch (ObjectDisposedException) { return false; }
      catch (IOException) { return false; }
    });
  }

  /// <summary>
  /// Reduces each stderr line to a fixed shape or drops it, then appends it to the tail. Lines over
  /// 2048 characters are cut first and mark the tail truncated. For example "TypeError [ERR_X]:
  /// bad" becomes "TypeError [ERR_X]: [message omitted]", "    at f (node:fs:10:3)" becomes "    at
  /// node:fs:10:3", and a line matching no pattern is not kept.
  /// </summary>
  private void CaptureDiagnostic(string raw)
  {
    if (raw.Length > 2048)
    {
      lock (diagnosticGate) diagnosticTruncated = true;
      raw = raw.Substring(0, 2048);
    }
    // Exception messages may include private text, so only their structure is kept.
    var line = Regex.Match(raw, "^(?:[A-Za-z]*Error)(?: \\[([A-Z][A-Z0-9_]+)\\])?:").Success
      ? Regex.Match(raw, "^(?:[A-Za-z]*Error)(?: \\[([A-Z][A-Z0-9_]+)\\])?:").Value.TrimEnd(':') + ": [message omitted]" : null;
    // A new error header starts a fresh diagnostic tail.
    if (line != null)
    {
      // An error header clears the tail, so a snapshot holds only the latest error and what
      // follows it.
      lock (diagnosticGate) { diagnosticLines.Clear(); diagnosticLength = 0; }
    }
    else if (raw.StartsWith("FATAL ERROR:", System.StringComparison.Ordinal))
    {
      // A fatal line mentioning heap or memory becomes one fixed allocation-failure line; any
      // other fatal text is omitted.
      line = raw.IndexOf("heap", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
        raw.IndexOf("memory", System.StringComparison.OrdinalIgnoreCase) >= 0
        ? "FATAL ERROR: memory allocation failure" : "FATAL ERROR: [message omitted]";
    }
    else if (Regex.IsMatch(raw, "^\\s+at "))
    {
      var frame = Regex.Match(raw, "node:[A-Za-z0-9_./:-]+");
      line = frame.Success ? "    at " + frame.Value : "    at [application frame]";
    }
    else if (Regex.IsMatch(raw, "^Node\\.js v[0-9.]+$"))
    {
      // A runtime version line carries no message text and is kept verbatim.
      line = raw;
    }
    else
    {
      // Keeps only the name from an indented code: 'NAME' line; the name must be 2 to 64 uppercase
      // letters, digits or underscores, starting with a letter.
      var code = Regex.Match(raw, "^\\s*code: ['\"]([A-Z][A-Z0-9_]{1,63})['\"]");
      if (code.Success) line = "code: " + code.Groups[1].Value;
    }
    if (line == null) return;
    lock (diagnosticGate)
    {
      diagnosticLines.Enqueue(line);
      diagnosticLength += line.Length + 1;
      // Oldest lines are dropped until at most 48 remain and their joined length is at most 4096;
      // adding a 49th line, for example, drops the first and sets diagnosticTruncated.
      while (diagnosticLines.Count > 48 || diagnosticLength > 4096)
      {
        diagnosticLength -= diagnosticLines.Dequeue().Length + 1;
        diagnosticTruncated = true;
      }
    }
  }

  /// <summary>
  /// Waits up to drainMilliseconds for the stderr pump so late lines reach the tail; drained is
  /// true only when the pump finished and reached end of stream, and an AggregateException from the
  /// wait leaves it false. Values are lowercase strings such as "true".
  /// </summary>
  internal Dictionary<string, string> StderrDiagnosticSnapshot(int drainMilliseconds = 500)
  {
    var drained = false;
    try { drained = errorPump.Wait(drainMilliseconds) && errorPump.Result; }
    catch (AggregateException) { }
    lock (diagnosticGate)
    {
      return new Dictionary<string, string> {
        ["stderr_tail"] = string.Join("\n", diagnosticLines),
        ["stderr_truncated"] = diagnosticTruncated.ToString().ToLowerInvariant(),
        ["stderr_drained"] = drained.ToString().ToLowerInvariant(),
        ["stderr_capture_policy"] = "fatal_structure_v1"
      };
    }
  }

  public bool WaitForExit(int milliseconds) => process.WaitForExit(milliseconds);
  public void Kill() => process.Kill();
  public void Kill(bool entireProcessTree) => process.Kill(entireProcessTree);

  /// <summary>
  /// Nested finally blocks dispose every stream and the process even when an earlier Dispose
  /// throws; an IOException while closing stdin is ignored.
  /// </summary>
  public void Dispose()
  {
    try { StandardInput.Dispose(); }
    catch (IOException) { }
    finally
    {
      try { output.Dispose(); }
      finally
      {
        try { error.Dispose(); }
        finally { process.Dispose(); }
      }
    }
  }
}
