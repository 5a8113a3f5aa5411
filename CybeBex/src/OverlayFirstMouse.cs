/*
 * Registers an overlay window and its owner with native code on macOS, through two exports of a
 * dylib loaded from the plugin assembly's directory. OverlayFirstMouse turns the Eto overlay and
 * owner into native handles and passes them to OverlayMouseRegistration. The registration keeps
 * the token returned by the install export and passes it to the remove export when re-registering
 * or disposing. The first failure, including a library that cannot load, disables further attempts
 * on that instance and is reported as a warning.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using Eto.Forms;

namespace CybeBex
{
    internal sealed class OverlayFirstMouse : IDisposable
    {
        private static class Bridge
        {
            /// <summary>
            /// Cdecl delegates matching the two exports: install takes the overlay and owner
            /// handles and returns a token, and remove takes that token.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate IntPtr InstallDelegate(IntPtr overlay, IntPtr owner);
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            internal delegate void RemoveDelegate(IntPtr token);
            internal static readonly InstallDelegate Install;
            internal static readonly RemoveDelegate Remove;
            /// <summary>
            /// Runs on first use of Bridge, which is the first install call, so the library is
            /// loaded only once Enable reaches registration. A load or export failure becomes a
            /// TypeInitializationException, and every later use of Bridge rethrows it.
            /// </summary>
            static Bridge()
            {
                var library = NativeLibrary.Load(Path.Combine(Path.GetDirectoryName(typeof(OverlayFirstMouse).Assembly.Location),
                    "libraven_rhino_history.dylib"));
                Install = Marshal.GetDelegateForFunctionPointer<InstallDelegate>(NativeLibrary.GetExport(library, "raven_overlay_mouse_install"));
                Remove = Marshal.GetDelegateForFunctionPointer<RemoveDelegate>(NativeLibrary.GetExport(library, "raven_overlay_mouse_remove"));
            }
        }

        /// <summary>
        /// The lambdas defer all access to Bridge until Register actually installs, keeping the
        /// library load inside Enable's try block.
        /// </summary>
        private readonly OverlayMouseRegistration _registration = new OverlayMouseRegistration(
            (overlay, owner) => Bridge.Install(overlay, owner),
            token => Bridge.Remove(token));
        /// <summary>
        /// Sticky: after one failure every later Enable returns at once, with no retries and no
        /// repeated reports.
        /// </summary>
        private bool _failed;

        internal void Enable(Form overlay, Window owner)
        {
            if (!FrameworkCompatibility.IsMacOS || _failed) return;
            try
            {
                var overlayWindow = NativeOverlayWindow.NativeWindow(overlay);
                var ownerWindow = NativeOverlayWindow.NativeWindow(owner);
                // Register returns without native calls when the same pair is already registered,
                // so repeated Enable calls are cheap.
                _registration.Register(Handle(overlayWindow), Handle(ownerWindow));
            }
            catch (Exception error)
            {
                _failed = true;
                CybeBexDiagnostics.Report("live_script_first_mouse_unavailable", error.Message, RavenLogLevel.Warn, error);
            }
        }
        /// <summary>
        /// Removes any live registration. A later Enable installs again unless an earlier failure
        /// set _failed.
        /// </summary>
        public void Dispose() => _registration.Dispose();

        /// <summary>
        /// Reads the native Handle property. A value that is not already IntPtr must offer a
        /// one-argument implicit or explicit conversion to IntPtr, otherwise NotSupportedException
        /// is thrown.
        /// </summary>
        private static IntPtr Handle(object native)
        {
            var handle = native.GetType().GetProperty("Handle")?.GetValue(native)
                ?? throw new NotSupportedException("The native window handle is unavailable.");
            if (handle is IntPtr value)
            {
                return value;
            }
            var conversion = handle.GetType().GetMethods().FirstOrDefault(method =>
                (method.Name == "op_Implicit" || method.Name == "op_Explicit")
                && method.ReturnType == typeof(IntPtr)
                && method.GetParameters().Length == 1
                && method.GetParameters()[0].ParameterType == handle.GetType());
            if (conversion?.Invoke(null, new[] { handle }) is IntPtr converted)
            {
                return converted;
            }
            throw new NotSupportedException("Unsupported native window handle type.");
        }
    }

    internal sealed class OverlayMouseRegistration : IDisposable
    {
        private readonly Func<IntPtr, IntPtr, IntPtr> _install;
        private readonly Action<IntPtr> _remove;
        private IntPtr _token;
        private IntPtr _window;
        private IntPtr _owner;

        internal OverlayMouseRegistration(Func<IntPtr, IntPtr, IntPtr> install, Action<IntPtr> remove)
        {
            _install = install;
            _remove = remove;
        }

        internal void Register(IntPtr window, IntPtr owner)
        {
            // Zero or identical handles throw before any native call. Enable catches this and
            // marks the instance failed.
            if (window == IntPtr.Zero || owner == IntPtr.Zero || window == owner)
            {
                throw new ArgumentException("Distinct native overlay and owner handles are required.");
            }
            // The same pair with a live token is already installed, so nothing is done.
            if (_token != IntPtr.Zero && window == _window && owner == _owner)
            {
                return;
            }
            // Any previous registration is removed before installing, so at most one token is live
            // per instance.
            Dispose();
            _token = _install(window, owner);
            // A zero token means the install export refused. The fields stay cleared by the
            // Dispose above, so the next Register installs again.
            if (_token == IntPtr.Zero)
            {
                throw new InvalidOperationException("AppKit rejected overlay mouse registration.");
            }
            _window = window;
            _owner = owner;
        }

        public void Dispose()
        {
            if (_token != IntPtr.Zero) _remove(_token);
            // The fields are cleared even when there was no token, leaving the object ready for a
            // fresh Register.
            _token = _window = _owner = IntPtr.Zero;
        }
    }
}
