/*
 * Targets are either an object id with an optional component index, or a command with a selector
 * script.
 */
using System;

using Rhino.Geometry;

namespace CybeBex
{
	internal abstract record RhinoReferenceTarget;

	internal sealed record RhinoEntityReferenceTarget(
		Guid ReferenceId,
		ComponentIndex GeometryComponentIndex)
		: RhinoReferenceTarget;

	internal sealed record RhinoSelectorReferenceTarget(
		string Command,
		string Script)
		: RhinoReferenceTarget;
}
