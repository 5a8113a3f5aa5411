/*
 * Makes an Eto control and its native backing objects see-through on a best-effort basis. Apply
 * first sets the Eto background to transparent. ApplyNative then walks the native control object
 * and a few nested objects reached through fixed property names, clearing opacity,
 * background-drawing and shadow flags. It also assigns a transparent value to any writable
 * background property. Properties are looked up by name through reflection, so names a platform
 * lacks are skipped. Exceptions are swallowed, leaving the control partly adjusted rather than
 * throwing.
 */
using System;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;

namespace CybeBex
{
    internal static class NativeTransparency
    {
        internal static void Apply(Control control)
        {
            // Set before the native walk, so the Eto-level transparency stays in place even if the
            // native part fails.
            control.BackgroundColor = Colors.Transparent;
            try
            {
                if (control.Handler is Eto.IControlObjectSource source)
                {
                    ApplyNative(source.ControlObject);
                }
            }
            catch
            {
            }
        }

        private static void ApplyNative(object native, int depth = 0)
        {
            // The root is depth 0 and nested objects at depths 1 to 3 are processed. A fourth
            // level returns here, which also bounds the walk if properties refer back to earlier
            // objects.
            if (native == null || depth > 3)
            {
                return;
            }
            // Several spellings of each flag are tried because each backend exposes different
            // ones; only writable bool properties with that exact name change.
            SetBoolean(native, "IsOpaque", false);
            SetBoolean(native, "Opaque", false);
            SetBoolean(native, "DrawsBackground", false);
            SetBoolean(native, "AllowsTransparency", true);
            SetBoolean(native, "HasShadow", false);
            SetColor(native, "Background");
            SetColor(native, "BackgroundColor");
            SetColor(native, "UnderPageBackgroundColor");
            SetColor(native, "DefaultBackgroundColor");
            // Each child name suits a different native backend; a missing or failing property
            // yields null and the call returns at once.
            ApplyNative(Property(native, "CoreWebView2Controller"), depth + 1);
            ApplyNative(Property(native, "ScrollView"), depth + 1);
            ApplyNative(Property(native, "ContentView"), depth + 1);
            ApplyNative(Property(native, "DocumentView"), depth + 1);
            ApplyNative(Property(native, "Layer"), depth + 1);
        }

        private static void SetColor(object value, string name)
        {
            try
            {
                var property = value.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
                if (property == null || !property.CanWrite)
                {
                    return;
                }

                var type = property.PropertyType;
                var color = TransparentColor(type);
                // For a reference-type property, null is assigned when no transparent value is
                // found. A value-type property with no match is left unchanged.
                if (color != null || !type.IsValueType)
                {
                    property.SetValue(value, color);
                }
            }
            catch
            {
            }
        }

        private static void SetBoolean(object value, string name, bool allowed)
        {
            try
            {
                var property = value.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
                // Requires the exact type bool, so nullable or differently typed properties with
                // these names are skipped.
                if (property != null && property.CanWrite && property.PropertyType == typeof(bool))
                {
                    property.SetValue(value, allowed);
                }
            }
            catch
            {
            }
        }

        private static object TransparentColor(Type type)
        {
            // First tries static Clear or Transparent members on the property's own type.
            foreach (var name in new[] { "Clear", "Transparent" })
            {
                var value = type.GetProperty(name, BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
                if (value != null) return value;
            }

            // Without a namespace there is no sibling Colors or Brushes type to try.
            if (type.Namespace == null)
            {
                return null;
            }

            // Next looks for a Colors class in the same assembly and namespace. For a type N.Color
            // it reads N.Colors.Transparent and accepts it only if it is an instance of the
            // property type.
            var colors = type.Assembly.GetType(type.Namespace + ".Colors");
            var color = colors?.GetProperty("Transparent", BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
            if (color != null && type.IsInstanceOfType(color))
            {
                return color;
            }

            // Last tries N.Brushes.Transparent, which serves brush-typed background properties;
            // otherwise null is returned.
            var brushes = type.Assembly.GetType(type.Namespace + ".Brushes");
            var brush = brushes?.GetProperty("Transparent", BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
            return brush != null && type.IsInstanceOfType(brush) ? brush : null;
        }

        private static object Property(object value, string name)
        {
            try
            {
                // Returns null both for a missing property and for a getter that throws, and
                // ApplyNative treats either as the end of that branch.
                return value.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public)?.GetValue(value);
            }
            catch
            {
                return null;
            }
        }
    }
}
