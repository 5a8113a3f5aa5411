/*
 * Bundles a target, a request id and whether selection is additive.
 */
using System;

namespace CybeBex
{
	internal sealed record RhinoReferenceNavigationRequest(
		RhinoReferenceTarget Target,
		Guid RequestId,
		bool Additive);
}
