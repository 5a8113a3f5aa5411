/*
 * Manages, on macOS only, the link between an Eto overlay form and its owner window by reaching
 * the AppKit window objects through reflection. Activate proceeds only when the application is
 * active and the owner is visible, not minimized and on the active space, then configures the
 * overlay's collection behavior. Attach makes the overlay a child window ordered above its owner,
 * and Discard detaches it again. On other platforms Activate returns true and Attach and
 * Discard(Form) do nothing. Missing native properties, methods or types surface as
 * NotSupportedException from the helpers.
 */
using System;
using System.Linq;
using System.Reflection;
using Eto.Forms;

namespace CybeBex
{
    internal static class NativeOverlayWindow
    {
        internal static bool Activate(Form overlay, Window owner)
        {
            if (!FrameworkCompatibility.IsMacOS)
            {
                return true;
            }

            // Both native windows are resolved up front, so a detached overlay throws even when
            // the owner check would return false.
            var window = NativeWindow(owner);
            var nativeOverlay = NativeWindow(overlay);
            var windowType = window.GetType();
            // Walks base types so a subclass of NSWindow still leads to the assembly that defines
            // AppKit. If no ancestor is NSWindow, windowType ends null and the NSApplication
            // lookup below fails with an exception.
            while (windowType != null && windowType.FullName != "AppKit.NSWindow")
            {
                windowType = windowType.BaseType;
            }
            var applicationType = windowType?.Assembly.GetType("AppKit.NSApplication");
            if (applicationType == null)
            {
                throw new NotSupportedException("The macOS document window is unavailable.");
            }
            var shared = applicationType.GetProperty("SharedApplication")?.GetValue(null)
                ?? throw new NotSupportedException("The macOS application is unavailable.");
            // The application's Active flag is passed as canBecomeKey, so an inactive application
            // returns false without touching the overlay.
            if (!IsVisibleToUser(window, ReadBoolean(shared, "Active")))
            {
                return false;
            }

            Configure(nativeOverlay);
            return true;
        }

        internal static void Attach(Form overlay, Window owner)
        {
            if (!FrameworkCompatibility.IsMacOS)
            {
                return;
            }

            Parent(NativeWindow(overlay), NativeWindow(owner));
        }

        /// <summary>
        /// Short-circuits left to right, so when canBecomeKey is false no window property is read
        /// and none of the missing-property exceptions can occur.
        /// </summary>
        internal static bool IsVisibleToUser(object window, bool canBecomeKey)
            => canBecomeKey && ReadBoolean(window, "IsVisible")
                && !ReadBoolean(window, "IsMiniaturized") && ReadBoolean(window, "IsOnActiveSpace");

        internal static void Parent(object window, object owner)
        {
            // Equality is checked before any native call, so a self-owning request fails without
            // changing the window.
            if (object.Equals(window, owner))
            {
                throw new ArgumentException("An overlay cannot own itself.");
            }
            // Configure runs before the early return, so collection behavior and
            // hide-on-deactivate are reapplied even when the parent is already correct.
            Configure(window);
            if (object.Equals(Property(window, "ParentWindow").GetValue(window), owner))
            {
                return;
            }
            // Removes the window from any previous parent first, so it is never a child of two
            // windows.
            Discard(window);
            // Single throws when zero or several overloads match. Filtering on the first parameter
            // type picks the overload that accepts this window's type.
            var method = owner.GetType().GetMethods().Single(candidate => candidate.Name == "AddChildWindow"
                && candidate.GetParameters().Length == 2
                && candidate.GetParameters()[0].ParameterType.IsInstanceOfType(window));
            // The ordering value is parsed from the second parameter's own enum type, so no AppKit
            // type is referenced at compile time.
            var above = Enum.Parse(method.GetParameters()[1].ParameterType, "Above");
            method.Invoke(owner, new[] { window, above });
        }

        internal static void Configure(object window)
        {
            var collection = Property(window, "CollectionBehavior");
            // Enum.Parse with comma-separated names yields the bitwise OR of those flags.
            // Assigning it replaces any other behavior flags, and the comparison skips the write
            // when the value already matches.
            var required = Enum.Parse(collection.PropertyType, "MoveToActiveSpace, Transient, IgnoresCycle, FullScreenAuxiliary");
            if (!object.Equals(collection.GetValue(window), required))
            {
                collection.SetValue(window, required);
            }
            Property(window, "HidesOnDeactivate").SetValue(window, true);
        }

        internal static void Discard(Form overlay)
        {
            if (FrameworkCompatibility.IsMacOS)
            {
                Discard(NativeWindow(overlay));
            }
        }

        internal static void Discard(object window)
        {
            // A window with no parent needs no removal, so this is a no-op for windows that were
            // never attached.
            var owner = Property(window, "ParentWindow").GetValue(window);
            if (owner == null)
            {
                return;
            }
            owner.GetType().GetMethods().Single(method => method.Name == "RemoveChildWindow"
                && method.GetParameters().Length == 1
                && method.GetParameters()[0].ParameterType.IsInstanceOfType(window)).Invoke(owner, new[] { window });
        }

        internal static object NativeWindow(Window window)
        {
            var handler = window.Handler as Eto.IControlObjectSource;
            var control = handler?.ControlObject
                ?? throw new NotSupportedException("The overlay's native window is unavailable.");
            // A control object that itself exposes CollectionBehavior is taken to be the window.
            // Otherwise its Window property is used, which is null while a view is not yet placed
            // in a window.
            if (control.GetType().GetProperty("CollectionBehavior") != null)
            {
                return control;
            }
            return Property(control, "Window").GetValue(control)
                ?? throw new NotSupportedException("The overlay is not attached to a native window.");
        }

        /// <summary>
        /// A missing property and a non-boolean value both end in NotSupportedException rather than
        /// a default of false.
        /// </summary>
        private static bool ReadBoolean(object value, string name)
            => Property(value, name).GetValue(value) is bool result ? result
                : throw new NotSupportedException($"Cannot read native window property {name}.");

        private static PropertyInfo Property(object value, string name)
            => value.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
                ?? throw new NotSupportedException($"Native window property {name} is unavailable.");
    }
}
