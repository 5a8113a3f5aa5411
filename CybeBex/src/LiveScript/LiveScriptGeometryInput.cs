/*
 * Carries one geometry object with its revision and optional predecessor, plus a node-and-object
 * key.
 */
using Rhino.Geometry;

namespace CybeBex.LiveScript;

public sealed record LiveScriptGeometryInput(
  Guid ObjectId,
  GeometryBase Geometry,
  long Revision,
  Guid? PredecessorId = null,
  string? PredecessorOutput = null);

internal readonly record struct LiveScriptInstanceKey(
  Guid NodeId,
  Guid ObjectId);
