using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services
{
    // Canvas geometry service
    // -----------------------
    //
    // Serves the pixel geometry needed to lay the graph out: the current size
    // of each object, where its input/output connectors are, and the tag-label
    // metric. Every number below is measured by Grasshopper itself.
    //
    //   - Object width/height: the current bounds of the object.
    //   - Grip offsets: where this instance's connectors are, relative to the
    //     box corner.
    //   - Pivot offset: the box corner relative to the object's pivot.

    public static class RavenCanvasGeometryService
    {
        static JObject BuildTagLabelMetrics(GH_Document document)
        {
            // A 1×1 bitmap is enough to get a Graphics object for measuring; nothing is drawn.
            using (Font font = new Font(FontFamily.GenericMonospace, 8.5f, FontStyle.Bold))
            using (Bitmap bitmap = new Bitmap(1, 1))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                SizeF tenZeros = graphics.MeasureString(new string('0', 10), font);
                SizeF thirtyZeros = graphics.MeasureString(new string('0', 30), font);
                // Measuring 10 and 30 zeros and dividing the difference by 20 cancels the fixed
                // padding MeasureString adds; for example, widths of 80 and 220 give 7 per
                // character and a padding of 80 - 70 = 10.
                float charWidth = (thirtyZeros.Width - tenZeros.Width) / 20f;
                return new JObject
                {
                    ["Visible"] = RavenCanvasSettingsService.Visible(document, "ui.tagsVisible"),
                    ["CharWidth"] = Math.Round(charWidth, 3),
                    ["MeasurePad"] = Math.Round(tenZeros.Width - charWidth * 10f, 3),
                    ["Height"] = Math.Round(tenZeros.Height + 3f, 3),
                    ["PadX"] = 10.0,
                    ["GapY"] = 7.0,
                    ["Centered"] = true
                };
            }
        }

        /// <summary>
        /// Connector grip as an [x, y] offset from the box corner.
        /// </summary>
        static JArray Grip(PointF grip, RectangleF bounds) => new JArray
        {
            Math.Round(grip.X - bounds.X, 2),
            Math.Round(grip.Y - bounds.Y, 2),
        };

        // Untyped projection of the measured shape: boxed doubles, null when
        // the object has no usable shape.
        public static System.Collections.Generic.Dictionary<string, object> ShapeOf(IGH_DocumentObject obj)
        {
            JObject shape = BuildShape(obj);
            if (shape == null) return null;
            return new System.Collections.Generic.Dictionary<string, object>
            {
                ["W"] = (double?)shape["W"],
                ["H"] = (double?)shape["H"],
                ["PivotDX"] = (double?)shape["PivotDX"],
                ["PivotDY"] = (double?)shape["PivotDY"],
                ["In"] = (shape["In"] as JArray)?.Select(g => ((JArray)g).Select(v => v.Value<double>()).ToList()).ToList(),
                ["Out"] = (shape["Out"] as JArray)?.Select(g => ((JArray)g).Select(v => v.Value<double>()).ToList()).ToList()
            };
        }

        // Measured tag-label metric for both graph collision and tag rendering.
        public static System.Collections.Generic.Dictionary<string, object> TagLabelMetrics()
            => TagLabelMetrics(Grasshopper.Instances.ActiveCanvas?.Document);

        /// <summary>
        /// Each metric is unwrapped to its raw boxed value, so callers see doubles, booleans and
        /// the like rather than JSON tokens.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, object> TagLabelMetrics(GH_Document document)
        {
            JObject metrics = BuildTagLabelMetrics(document);
            var values = new System.Collections.Generic.Dictionary<string, object>();
            foreach (var pair in metrics)
                values[pair.Key] = ((JValue)pair.Value).Value;
            return values;
        }

        static JObject BuildShape(IGH_DocumentObject obj)
        {
            IGH_Attributes attributes = obj.Attributes;
            if (attributes == null) return null;

            RectangleF bounds = attributes.Bounds;
            // Objects with zero or negative width or height are given no shape, so callers receive
            // null.
            if (bounds.Width <= 0f || bounds.Height <= 0f) return null;

            JArray inputs = new JArray();
            JArray outputs = new JArray();
            // A component reports one grip per parameter that has attributes, so the list can be
            // shorter than the parameter list; a standalone parameter reports one input and one
            // output grip.
            if (obj is IGH_Component component)
            {
                foreach (IGH_Param param in component.Params.Input)
                    if (param.Attributes != null)
                        inputs.Add(Grip(param.Attributes.InputGrip, bounds));
                foreach (IGH_Param param in component.Params.Output)
                    if (param.Attributes != null)
                        outputs.Add(Grip(param.Attributes.OutputGrip, bounds));
            }
            else if (obj is IGH_Param standaloneParam && standaloneParam.Attributes != null)
            {
                inputs.Add(Grip(standaloneParam.Attributes.InputGrip, bounds));
                outputs.Add(Grip(standaloneParam.Attributes.OutputGrip, bounds));
            }

            PointF pivot = attributes.Pivot;
            return new JObject
            {
                ["W"] = Math.Round(bounds.Width, 2),
                ["H"] = Math.Round(bounds.Height, 2),
                ["PivotDX"] = Math.Round(bounds.X - pivot.X, 2),
                ["PivotDY"] = Math.Round(bounds.Y - pivot.Y, 2),
                ["In"] = inputs,
                ["Out"] = outputs
            };
        }
    }
}
