/*
 * Selects a referenced item in the Rhino document identified by a runtime serial number and
 * reports the outcome as a result record instead of throwing. Activate clears the selection unless
 * additive, then routes entity targets to subobject selection, direct object selection, or a
 * manifest lookup that builds a name-based selection script, and sends selector targets straight
 * to their script. Every success passes through FinalizeSelection, which may enable the gumball,
 * zooms to the selection and redraws.
 */
using System;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace CybeBex
{
	internal sealed record RhinoReferenceActivationResult(
		bool Ok,
		string? Error = null,
		bool Zoomed = false);

	internal static class RhinoReferenceActivator
	{
		public static RhinoReferenceActivationResult Activate(
			uint documentSerialNumber,
			RhinoReferenceTarget target,
			bool additive)
		{
			var doc = RhinoDoc.FromRuntimeSerialNumber(documentSerialNumber);

			if (doc is null)
			{
				return new RhinoReferenceActivationResult(
					false,
					"The Rhino document is closed.");
			}

			// Clearing happens before dispatch, so a failed non-additive activation still leaves
			// nothing selected.
			if (!additive)
			{
				doc.Objects.UnselectAll();
			}

			return target switch
			{
				RhinoEntityReferenceTarget entityReference
					=> ActivateEntity(doc, entityReference, additive),
				RhinoSelectorReferenceTarget selectorReference
					=> ActivateSelector(doc, selectorReference.Script),
				_ => new RhinoReferenceActivationResult(
					false,
					"Rhino could not select this reference.")
			};
		}

		private static RhinoReferenceActivationResult ActivateEntity(
			RhinoDoc doc,
			RhinoEntityReferenceTarget target,
			bool additive)
		{
			var componentIndex = target.GeometryComponentIndex;

			// A set component index means a part of an object, which needs an ObjRef rather than
			// whole-object selection.
			if (!componentIndex.IsUnset())
			{
				return ActivateSubObject(doc, target);
			}

			var referenceId = target.ReferenceId;

			// If the id is not a selectable object, it is looked up next as another kind of model
			// component.
			if (doc.Objects.Select(referenceId))
			{
				return FinalizeSelection(doc);
			}

			ModelComponent? component;

			try
			{
				component = doc.Manifest.FindId(referenceId);
			}
			catch
			{
				component = null;
			}

			if (component is null || component.IsDeleted)
			{
				return new RhinoReferenceActivationResult(
					false,
					"Reference no longer exists");
			}

			if (component is Layer layer)
			{
				doc.Layers.Select(new[] { layer.Index }, !additive);

				// Two SelLayer runs select objects on the layer itself and then on paths matching
				// its '::*' pattern, so 'Walls' also reaches 'Walls::Doors'.
				var layerExpression = RhinoReferenceNavigation.QuoteArgument(layer.FullPath);
				var layerAndDescendantsExpression = RhinoReferenceNavigation.QuoteArgument(
					layer.FullPath + "::*");

				return ActivateSelector(
					doc,
					$"_-SelLayer {layerExpression} _Enter _-SelLayer {layerAndDescendantsExpression} _Enter");
			}

			// Only these component types map to a name-based selection command, and the '_-'
			// prefix runs it in its command-line form.
			var selectorCommand = component.ComponentType switch
			{
				ModelComponentType.Group => "SelGroup",
				ModelComponentType.InstanceDefinition => "SelBlockInstanceNamed",
				ModelComponentType.LinePattern => "SelLinetype",
				ModelComponentType.DimStyle => "SelAnnotationStyle",
				ModelComponentType.Material => "SelMaterialName",
				_ => null
			};

			// These commands match by name, so a blank name cannot be selected.
			if (selectorCommand is null || string.IsNullOrWhiteSpace(component.Name))
			{
				return new RhinoReferenceActivationResult(
					false,
					"Rhino could not select this reference.");
			}

			var argument = RhinoReferenceNavigation.QuoteArgument(component.Name);

			return ActivateSelector(
				doc,
				$"_-{selectorCommand} {argument} _Enter");
		}

		private static RhinoReferenceActivationResult ActivateSubObject(
			RhinoDoc doc,
			RhinoEntityReferenceTarget target)
		{
			using var objRef = new ObjRef(
				doc,
				target.ReferenceId,
				target.GeometryComponentIndex);

			var rhinoObject = objRef.Object();

			if (rhinoObject is null)
			{
				return new RhinoReferenceActivationResult(
					false,
					"Reference no longer exists");
			}

			var componentIndex = objRef.GeometryComponentIndex;

			// The index read back from the ObjRef must still be set, and a zero return from
			// SelectSubObject means nothing was selected.
			if (componentIndex.IsUnset()
				|| rhinoObject.SelectSubObject(
					componentIndex,
					true,
					true,
					true) == 0)
			{
				return new RhinoReferenceActivationResult(
					false,
					"Rhino could not select this subobject reference.");
			}

			return FinalizeSelection(doc);
		}

		private static RhinoReferenceActivationResult ActivateSelector(
			RhinoDoc doc,
			string script)
		{
			if (!RhinoApp.RunScript(
				doc.RuntimeSerialNumber,
				script,
				echo: false))
			{
				return new RhinoReferenceActivationResult(
					false,
					"Rhino could not select this reference.");
			}

			return FinalizeSelection(doc);
		}

		private static RhinoReferenceActivationResult FinalizeSelection(RhinoDoc doc)
		{
			// Turns the gumball on only when auto gumball is enabled in Rhino's settings.
			if (Rhino.ApplicationSettings.ModelAidSettings.AutoGumballEnabled)
			{
				RhinoApp.RunScript(
					doc.RuntimeSerialNumber,
					"_Gumball _On",
					echo: false);
			}

			// Zoomed is false when there is no active view.
			var zoomed = doc.Views.ActiveView?.ActiveViewport
				.ZoomExtentsSelected() ?? false;
			doc.Views.Redraw();

			return new RhinoReferenceActivationResult(true, null, zoomed);
		}
	}
}
