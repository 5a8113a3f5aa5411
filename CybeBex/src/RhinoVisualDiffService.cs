/*
 * Tracks which objects an agent run touches in a Rhino document and shows the result as a
 * temporary coloured diff in the viewports. BeginCapture creates or reuses the document's
 * ReviewState and sets Capturing. While it is set, the static document event handlers record a
 * baseline the first time each object is touched. Refresh ends the capture and compares every
 * touched object with its baseline to sort it into added, updated or deleted. VisualDiffPreview
 * passes those lists to a DiffConduit. After the capture, any event on a touched object queues an
 * idle Refresh, and all shared state is read and written under the Gate lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;

namespace CybeBex;

/// <summary>
/// A transient, review-only visualization layer: objects added or changed by the current agent
/// run are drawn in distinct colours, and records that the run deleted are drawn ghosted via a
/// display conduit. Nothing here is persisted to the 3dm file.
/// </summary>
public static class RhinoVisualDiffService
{
  /// <summary>
  /// Guards Reviews, PendingRefreshes and both registration flags; every public entry point,
  /// document event handler and the idle callback takes it before reading or writing them.
  /// </summary>
  private static readonly object Gate = new();
  /// <summary>
  /// One review per document, keyed by the document's runtime serial; a new run on the same
  /// document replaces the old review.
  /// </summary>
  private static readonly Dictionary<uint, ReviewState> Reviews = new();
  /// <summary>
  /// Maps a document serial to the run id waiting for the next idle refresh; a later request for
  /// the same document overwrites the earlier run id.
  /// </summary>
  private static readonly Dictionary<uint, string> PendingRefreshes = new();
  /// <summary>
  /// Set once the static document events are hooked; nothing in this class unhooks them, so later
  /// captures reuse the same handlers.
  /// </summary>
  private static bool _documentEventsRegistered;
  /// <summary>
  /// True while OnIdleRefresh is subscribed to RhinoApp.Idle, so repeated requests subscribe it
  /// only once.
  /// </summary>
  private static bool _idleRefreshRegistered;

  /// <summary>
  /// Hides the preview of the document's current review until the returned handle is disposed.
  /// Calls nest through a depth counter, so two handles need two disposals before the conduit can
  /// show again. With no review or an invalid document, a no-op handle comes back, so callers can
  /// always use a using block.
  /// </summary>
  public static IDisposable SuppressPreviewForCapture(RhinoDoc document)
  {
    if (document is null || document.RuntimeSerialNumber == 0)
      return EmptySuppression.Instance;

    lock (Gate)
    {
      var documentSerial = document.RuntimeSerialNumber;
      if (!Reviews.TryGetValue(documentSerial, out var state))
        return EmptySuppression.Instance;
      state.Preview.Suppress();
      // The handle keeps the run id, so disposing it after another run has replaced the review
      // does not restore that newer run's preview.
      return new PreviewSuppression(documentSerial, state.RunId);
    }
  }

  /// <summary>
  /// Starts tracking objects touched while an agent's snapshot is captured.
  /// </summary>
  public static bool BeginCapture(RhinoDoc document, string runId)
  {
    // A null document, a zero runtime serial or a blank run id returns here without touching any
    // state.
    if (!TryAddressDocument(document, runId))
      return false;

    lock (Gate)
    {
      // Hooked lazily on the first capture, inside the lock so two threads cannot subscribe twice.
      RegisterDocumentEvents();
      var documentSerial = document.RuntimeSerialNumber;

      // A review left over from a different run is disposed before a fresh one is made, which
      // clears its conduit and its snapshots. The same run id keeps its state and existing
      // baselines, so capturing again only adds objects not yet remembered.
      if (Reviews.TryGetValue(documentSerial, out var state) &&
          !string.Equals(state.RunId, runId, StringComparison.Ordinal))
      {
        Reviews.Remove(documentSerial);
        state.Dispose();
        state = null;
      }

      state ??= new ReviewState(document, runId);
      Reviews[documentSerial] = state;
      // While Capturing is true, the event handlers record baselines instead of scheduling
      // refreshes.
      state.Capturing = true;
      // Dropped so that an idle tick cannot call Refresh in the middle of this capture, since
      // Refresh clears Capturing.
      PendingRefreshes.Remove(documentSerial);
      return true;
    }
  }

  /// <summary>
  /// Resolves the state's baseline for every object the capture touched, diffs those against the
  /// final document, and swaps in the preview.
  /// </summary>
  public static bool Refresh(RhinoDoc document, string runId)
  {
    if (!TryAddressDocument(document, runId))
      return false;

    lock (Gate)
    {
      // Only the run that owns the document's review can refresh it; a stale run id returns false.
      if (!Reviews.TryGetValue(document.RuntimeSerialNumber, out var state) ||
          !string.Equals(state.RunId, runId, StringComparison.Ordinal))
        return false;

      // Ends the capture: from here on, events on touched objects queue idle refreshes instead of
      // adding baselines.
      state.Capturing = false;
      PendingRefreshes.Remove(document.RuntimeSerialNumber);
      var added = new List<Guid>();
      var updated = new List<Guid>();
      var deleted = new List<GeometryBase>();
      // Built lazily by BaselineGeometry, at most once per refresh, and only when a deleted object
      // cannot be found through its original runtime serial.
      Dictionary<Guid, RhinoObject[]> deletedFallback = null;

      foreach (var touched in state.Touched)
      {
        var objectId = touched.Key;
        var baseline = touched.Value;
        var current = document.Objects.FindId(objectId);
        var exists = current is not null && !current.IsDeleted;

        // An object that did not exist before the capture counts as added only if it exists now;
        // one created and then deleted within the run shows nothing.
        if (!baseline.Existed)
        {
          if (exists)
            added.Add(objectId);
          continue;
        }

        if (!exists)
        {
          // The snapshot is cached on the baseline, so later refreshes reuse it instead of
          // searching again; when none can be recovered, the deletion is not drawn.
          baseline.DeletedGeometry ??= BaselineGeometry(document, objectId, baseline, ref deletedFallback);
          if (baseline.DeletedGeometry is not null)
            deleted.AddRange(baseline.DeletedGeometry);
          continue;
        }

        // Example: a curve moved by the run has a different geometry CRC and is listed as updated;
        // one moved and then moved back matches its baseline and is not. A fingerprint that throws
        // leaves the object uncoloured.
        if (TryFingerprint(current, current.Attributes, out var fingerprint) &&
            fingerprint != baseline.Fingerprint)
          updated.Add(objectId);
      }

      // Replaces whatever the previous refresh showed with these three lists.
      state.Preview.Show(added, updated, deleted);
      return true;
    }
  }

  /// <summary>
  /// Queues a Refresh for the next idle tick when this run still owns the document's review;
  /// requests made while capturing are ignored by RequestIdleRefresh.
  /// </summary>
  public static void ScheduleRefresh(RhinoDoc document, string runId)
  {
    if (!TryAddressDocument(document, runId))
      return;

    lock (Gate)
    {
      if (!Reviews.TryGetValue(document.RuntimeSerialNumber, out var state) ||
          !string.Equals(state.RunId, runId, StringComparison.Ordinal))
        return;

      RequestIdleRefresh(state);
    }
  }

  /// <summary>
  /// Removes and disposes the review only when it belongs to runId, which clears the conduit and
  /// redraws; otherwise returns false.
  /// </summary>
  public static bool Clear(RhinoDoc document, string runId)
  {
    if (!TryAddressDocument(document, runId))
      return false;

    lock (Gate)
    {
      var documentSerial = document.RuntimeSerialNumber;
      if (!Reviews.TryGetValue(documentSerial, out var state) ||
          !string.Equals(state.RunId, runId, StringComparison.Ordinal))
        return false;

      Reviews.Remove(documentSerial);
      PendingRefreshes.Remove(documentSerial);
      state.Dispose();
      return true;
    }
  }

  /// <summary>
  /// Drops a document's review by its serial alone, without checking any run id.
  /// </summary>
  public static void ForgetDocument(uint documentSerial)
  {
    lock (Gate)
    {
      PendingRefreshes.Remove(documentSerial);
      // Only a state handed back by remove_value is disposed; the pending refresh for the serial
      // is dropped either way.
      if (!FrameworkCompatibility.remove_value(Reviews, documentSerial, out var state))
        return;
      state.Dispose();
    }
  }

  private static bool TryAddressDocument(RhinoDoc document, string runId) =>
    document is not null && document.RuntimeSerialNumber != 0 && !string.IsNullOrWhiteSpace(runId);

  private static void RegisterDocumentEvents()
  {
    if (_documentEventsRegistered)
      return;

    RhinoDoc.AddRhinoObject += OnObjectAdded;
    RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
    RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;
    RhinoDoc.UndeleteRhinoObject += OnObjectUndeleted;
    RhinoDoc.PurgeRhinoObject += OnObjectPurged;
    RhinoDoc.ModifyObjectAttributes += OnObjectAttributesModified;
    RhinoDoc.BeforeTransformObjects += OnObjectsTransforming;
    _documentEventsRegistered = true;
  }

  /// <summary>
  /// An object that appears during the capture is recorded as not existing before it; if it already
  /// has a baseline, the earlier one is kept.
  /// </summary>
  private static void OnObjectAdded(object sender, RhinoObjectEventArgs e) =>
    Track(e.TheObject, state => Remember(state, e.ObjectId));

  /// <summary>
  /// The baseline is the deleted object's current geometry and attributes, taken while the record
  /// is still reachable, along with the runtime serial used later to find that geometry again.
  /// </summary>
  private static void OnObjectDeleted(object sender, RhinoObjectEventArgs e) =>
    Track(e.TheObject, state => Remember(state, e.TheObject, e.TheObject.Attributes));

  /// <summary>
  /// An undeleted object is treated like an added one: without an earlier baseline, it shows as
  /// added if it still exists at refresh.
  /// </summary>
  private static void OnObjectUndeleted(object sender, RhinoObjectEventArgs e) =>
    Track(e.TheObject, state => Remember(state, e.ObjectId));

  /// <summary>
  /// The event supplies the old object, so the baseline is the state before replacement. This
  /// handler skips Track, so ShouldTrack is applied only inside Remember.
  /// </summary>
  private static void OnObjectReplaced(object sender, RhinoReplaceObjectEventArgs e)
  {
    lock (Gate)
    {
      if (!Reviews.TryGetValue(e.Document.RuntimeSerialNumber, out var state))
        return;

      if (state.Capturing)
        Remember(state, e.OldRhinoObject, e.OldRhinoObject.Attributes);
      else if (state.Touched.ContainsKey(e.ObjectId))
        RequestIdleRefresh(state);
    }
  }

  /// <summary>
  /// Uses OldAttributes, so the baseline holds the attributes from before this change, paired with
  /// the object's current geometry.
  /// </summary>
  private static void OnObjectAttributesModified(object sender, RhinoModifyObjectAttributesEventArgs e)
  {
    lock (Gate)
    {
      if (!Reviews.TryGetValue(e.Document.RuntimeSerialNumber, out var state))
        return;

      if (state.Capturing)
        Remember(state, e.RhinoObject, e.OldAttributes);
      else if (state.Touched.ContainsKey(e.RhinoObject.Id))
        RequestIdleRefresh(state);
    }
  }

  /// <summary>
  /// Transforms that copy leave the originals unchanged, and the copies arrive as add events, so
  /// they are skipped here.
  /// </summary>
  private static void OnObjectsTransforming(object sender, RhinoTransformObjectsEventArgs e)
  {
    if (e.ObjectsWillBeCopied)
      return;
    // Grip edits transform the owning object, so grip owners are included; Distinct stops an
    // object that appears in both lists from being handled twice. The lock is taken once per
    // object.
    foreach (var transformedObject in e.Objects.Concat(e.GripOwners).Distinct())
    {
      lock (Gate)
      {
        // Objects outside a document, or in a document without a review, are skipped.
        if (transformedObject.Document is not { } document ||
            !Reviews.TryGetValue(document.RuntimeSerialNumber, out var state))
          continue;

        if (state.Capturing)
          Remember(state, transformedObject, transformedObject.Attributes);
        else if (state.Touched.ContainsKey(transformedObject.Id))
          RequestIdleRefresh(state);
      }
    }
  }

  /// <summary>
  /// Purging removes the record permanently, so this is the last chance to snapshot a deleted
  /// baseline object. The CRC check makes sure the snapshot is the pre-capture geometry and not a
  /// later edit.
  /// </summary>
  private static void OnObjectPurged(object sender, RhinoObjectEventArgs e)
  {
    var rhinoObject = e.TheObject;
    lock (Gate)
    {
      if (rhinoObject.Document is not { } document ||
          !Reviews.TryGetValue(document.RuntimeSerialNumber, out var state))
        return;

      if (state.Touched.TryGetValue(e.ObjectId, out var baseline) &&
          baseline.Existed &&
          baseline.DeletedGeometry is null &&
          GeometryCrcMatches(rhinoObject, baseline.Fingerprint.Geometry))
        baseline.DeletedGeometry = SnapshotGeometry(document, rhinoObject);

      if (!state.Capturing && state.Touched.ContainsKey(e.ObjectId))
        RequestIdleRefresh(state);
    }
  }

  /// <summary>
  /// Shared path for add, delete and undelete events. It filters with ShouldTrack, then either
  /// records a baseline during capture or queues a refresh for an object already touched.
  /// </summary>
  private static void Track(RhinoObject rhinoObject, Action<ReviewState> update)
  {
    lock (Gate)
    {
      if (!ShouldTrack(rhinoObject))
        return;
      if (rhinoObject.Document is not { } document ||
          !Reviews.TryGetValue(document.RuntimeSerialNumber, out var state))
        return;

      if (state.Capturing)
        update(state);
      else if (state.Touched.ContainsKey(rhinoObject.Id))
        // The object was changed while this run is still in effect (e.g. the user tweaks its
        // colour afterwards); re-check so the diff colours reflect the final document.
        RequestIdleRefresh(state);
    }
  }

  /// <summary>
  /// Only the first event for an object during a capture sets its baseline; later events are
  /// ignored, so the baseline stays the pre-capture state.
  /// </summary>
  private static void Remember(ReviewState state, Guid objectId)
  {
    if (objectId == Guid.Empty || state.Touched.ContainsKey(objectId))
      return;
    state.Touched[objectId] = BaselineObject.Absent();
  }

  /// <summary>
  /// Records an existing object's pre-change fingerprint and runtime serial, again on first touch
  /// only. An object whose fingerprint throws gets no baseline and is never shown.
  /// </summary>
  private static void Remember(
    ReviewState state,
    RhinoObject rhinoObject,
    ObjectAttributes attributes)
  {
    if (!ShouldTrack(rhinoObject) ||
        state.Touched.ContainsKey(rhinoObject.Id) ||
        !TryFingerprint(rhinoObject, attributes, out var fingerprint))
      return;
    state.Touched[rhinoObject.Id] = BaselineObject.Existing(
      fingerprint,
      rhinoObject.RuntimeSerialNumber);
  }

  /// <summary>
  /// Grip objects, reference objects and block definition geometry are not diffed; grip edits reach
  /// their owner through the transform handler.
  /// </summary>
  private static bool ShouldTrack(RhinoObject rhinoObject) =>
    rhinoObject.Id != Guid.Empty &&
    !rhinoObject.IsReference &&
    !rhinoObject.IsInstanceDefinitionGeometry &&
    rhinoObject.ObjectType != ObjectType.Grip;

  /// <summary>
  /// Pairs the geometry CRC, or 0 when the object has no geometry, with a hash of the given
  /// attributes. Those attributes may be older than the geometry, as with OldAttributes.
  /// </summary>
  private static bool TryFingerprint(
    RhinoObject rhinoObject,
    ObjectAttributes attributes,
    out Fingerprint fingerprint)
  {
    try
    {
      fingerprint = new Fingerprint(
        rhinoObject.Geometry?.DataCRC(0) ?? 0,
        AttributeHash(attributes));
      return true;
    }
    catch
    {
      fingerprint = default;
      return false;
    }
  }

  /// <summary>
  /// Compares only the geometry half of a fingerprint, to tell whether a record still holds the
  /// pre-capture geometry; an exception counts as no match.
  /// </summary>
  private static bool GeometryCrcMatches(RhinoObject rhinoObject, uint geometryCrc)
  {
    try
    {
      return (rhinoObject.Geometry?.DataCRC(0) ?? 0) == geometryCrc;
    }
    catch
    {
      return false;
    }
  }

  /// <summary>
  /// First looks up the original record by runtime serial. If that record is gone or its geometry
  /// changed since the baseline, it searches the deleted records with the same id for one whose CRC
  /// matches. Returns null when neither holds the pre-capture geometry.
  /// </summary>
  private static GeometryBase[] BaselineGeometry(
    RhinoDoc document,
    Guid objectId,
    BaselineObject baseline,
    ref Dictionary<Guid, RhinoObject[]> deletedFallback)
  {
    if (RhinoObject.FromRuntimeSerialNumber(baseline.RuntimeSerialNumber) is { } original &&
        GeometryCrcMatches(original, baseline.Fingerprint.Geometry))
      return SnapshotGeometry(document, original);

    // Example: with three deleted objects in one refresh, the document is enumerated once here and
    // each object is then a dictionary lookup. An id with several records keeps all of them as
    // candidates.
    deletedFallback ??= DeletedRecords(document)
      .GroupBy(record => record.Id)
      .ToDictionary(group => group.Key, group => group.ToArray());
    deletedFallback.TryGetValue(objectId, out var deletedCandidates);
    var recovered = deletedCandidates?.FirstOrDefault(candidate =>
      GeometryCrcMatches(candidate, baseline.Fingerprint.Geometry));
    return recovered is null ? null : SnapshotGeometry(document, recovered);
  }

  /// <summary>
  /// Ignored while capturing, so baselines are left alone; otherwise stores the run id for the
  /// document and subscribes the idle handler once.
  /// </summary>
  private static void RequestIdleRefresh(ReviewState state)
  {
    if (state.Capturing)
      return;

    PendingRefreshes[state.DocumentSerial] = state.RunId;
    if (_idleRefreshRegistered)
      return;
    RhinoApp.Idle += OnIdleRefresh;
    _idleRefreshRegistered = true;
  }

  /// <summary>
  /// Unsubscribes itself and copies the queue inside the lock, then runs Refresh outside it, since
  /// Refresh takes the lock itself. A request made during those refreshes subscribes the handler
  /// again for the next idle.
  /// </summary>
  private static void OnIdleRefresh(object sender, EventArgs e)
  {
    KeyValuePair<uint, string>[] refreshes;
    lock (Gate)
    {
      RhinoApp.Idle -= OnIdleRefresh;
      _idleRefreshRegistered = false;
      refreshes = PendingRefreshes.ToArray();
      PendingRefreshes.Clear();
    }

    foreach (var refresh in refreshes)
    {
      // Documents closed since the request are skipped, and Refresh ignores a run id that no
      // longer owns the review.
      if (RhinoDoc.FromRuntimeSerialNumber(refresh.Key) is { } document)
        Refresh(document, refresh.Value);
    }
  }

  /// <summary>
  /// Folds the attributes that affect how or where an object appears into one 64-bit value. A
  /// change to any of them makes the object count as updated; changes to attributes not listed here
  /// do not.
  /// </summary>
  private static ulong AttributeHash(ObjectAttributes attributes)
  {
    var hash = new AttributeHasher();
    hash.Add((int)attributes.Mode);
    hash.Add(attributes.Visible);
    hash.Add(attributes.CastsShadows);
    hash.Add(attributes.ReceivesShadows);
    hash.Add((int)attributes.LinetypeSource);
    hash.Add((int)attributes.ColorSource);
    hash.Add((int)attributes.PlotColorSource);
    hash.Add((int)attributes.PlotWeightSource);
    hash.Add(attributes.LinetypePatternScale);
    hash.Add(attributes.HatchBackgroundFillColor.ToArgb());
    hash.Add(attributes.HatchBoundaryVisible);
    hash.Add((int)attributes.ClippingPlaneLabelStyle);
    hash.Add(attributes.Name);
    hash.Add(attributes.Url);
    hash.Add(attributes.LayerIndex);
    hash.Add(attributes.LinetypeIndex);
    hash.Add(attributes.MaterialIndex);
    hash.Add((int)attributes.MaterialSource);
    hash.Add(attributes.ObjectColor.ToArgb());
    hash.Add(attributes.PlotColor.ToArgb());
    hash.Add(attributes.DisplayOrder);
    hash.Add(attributes.PlotWeight);
    hash.Add((int)attributes.ObjectDecoration);
    hash.Add(attributes.WireDensity);
    hash.Add(attributes.ViewportId);
    hash.Add((int)attributes.Space);
    // Group indexes are sorted, so the same membership hashes the same whatever order GetGroupList
    // returns.
    foreach (var groupIndex in (attributes.GetGroupList() ?? Array.Empty<int>()).OrderBy(index => index))
      hash.Add(groupIndex);
    // User strings are hashed as key then value, in ordinal key order; null keys are skipped.
    if (attributes.GetUserStrings() is NameValueCollection userStrings)
      foreach (var key in userStrings.AllKeys.Where(key => key is not null).OrderBy(key => key, StringComparer.Ordinal))
      {
        hash.Add(key);
        hash.Add(userStrings[key]);
      }
    return hash.Value;
  }

  /// <summary>
  /// Per-document review for one run: owns the preview and the baseline of every object the run
  /// touched.
  /// </summary>
  private sealed class ReviewState : IDisposable
  {
    public ReviewState(RhinoDoc document, string runId)
    {
      DocumentSerial = document.RuntimeSerialNumber;
      RunId = runId;
      Preview = new VisualDiffPreview(document);
    }

    public uint DocumentSerial { get; }
    public string RunId { get; }
    public bool Capturing { get; set; }
    public VisualDiffPreview Preview { get; }
    /// <summary>
    /// Keyed by object id; holds only the first baseline seen for each object while capturing.
    /// </summary>
    public Dictionary<Guid, BaselineObject> Touched { get; } = new();

    /// <summary>
    /// Disposes the preview, which clears the conduit, and every deleted-geometry snapshot.
    /// </summary>
    public void Dispose()
    {
      Preview.Dispose();
      foreach (var baseline in Touched.Values)
        baseline.Dispose();
      Touched.Clear();
    }
  }

  /// <summary>
  /// Wraps the conduit with one rule: it is enabled only when it has something to draw and no
  /// suppression is active.
  /// </summary>
  private sealed class VisualDiffPreview : IDisposable
  {
    private readonly RhinoDoc _document;
    private readonly DiffConduit _conduit;
    /// <summary>
    /// Count of outstanding suppression handles; the conduit stays disabled while this is above
    /// zero.
    /// </summary>
    private int _suppressionDepth;
    private bool _disposed;

    public VisualDiffPreview(RhinoDoc document)
    {
      _document = document;
      _conduit = new DiffConduit(document.RuntimeSerialNumber);
    }

    public void Show(
      IEnumerable<Guid> addedIds,
      IEnumerable<Guid> updatedIds,
      IEnumerable<GeometryBase> deletedGeometry)
    {
      if (_disposed)
        return;
      _conduit.SetDiff(_document, addedIds, updatedIds, deletedGeometry);
      // Example: a Show during a capture suppression stores the new diff but leaves the conduit
      // off, and the last Restore turns it on.
      _conduit.Enabled = _suppressionDepth == 0 && _conduit.HasContent;
      _document.Views.Redraw();
    }

    public void Suppress()
    {
      if (_disposed)
        return;
      _suppressionDepth++;
      _conduit.Enabled = false;
    }

    public void Restore()
    {
      // Extra Restore calls at depth zero are ignored, so the depth never goes negative.
      if (_disposed || _suppressionDepth == 0)
        return;
      _suppressionDepth--;
      if (_suppressionDepth == 0)
        _conduit.Enabled = _conduit.HasContent;
    }

    /// <summary>
    /// Once disposed, Show, Suppress and Restore do nothing; the review must be replaced before a
    /// diff can show again.
    /// </summary>
    public void Dispose()
    {
      if (_disposed)
        return;
      _conduit.Clear();
      _document.Views.Redraw();
      _disposed = true;
    }
  }

  /// <summary>
  /// Handle returned by SuppressPreviewForCapture; disposing it twice restores only once.
  /// </summary>
  private sealed class PreviewSuppression : IDisposable
  {
    private readonly uint _documentSerial;
    private readonly string _runId;
    private bool _disposed;

    public PreviewSuppression(uint documentSerial, string runId)
    {
      _documentSerial = documentSerial;
      _runId = runId;
    }

    public void Dispose()
    {
      if (_disposed)
        return;
      _disposed = true;
      lock (Gate)
      {
        if (Reviews.TryGetValue(_documentSerial, out var state) &&
            string.Equals(state.RunId, _runId, StringComparison.Ordinal))
          state.Preview.Restore();
      }
    }
  }

  /// <summary>
  /// Shared no-op handle used when there is nothing to suppress.
  /// </summary>
  private sealed class EmptySuppression : IDisposable
  {
    public static readonly EmptySuppression Instance = new();
    public void Dispose() { }
  }

  /// <summary>
  /// Draws the diff in the document's viewports. Added and updated objects are recoloured as Rhino
  /// draws them and outlined in the foreground. Deleted objects no longer exist in the document, so
  /// they are drawn from their snapshots.
  /// </summary>
  private sealed class DiffConduit : DisplayConduit
  {
    private static readonly Style AddedStyle = new(
      Color.FromArgb(255, 20, 128, 61),
      Color.FromArgb(255, 30, 190, 85),
      245,
      2.4f);
    private static readonly Style UpdatedStyle = new(
      Color.FromArgb(255, 37, 99, 235),
      Color.FromArgb(255, 59, 130, 246),
      245,
      2.4f);
    private static readonly DisplayPen DeletedOutline = CreatePen(
      Color.FromArgb(255, 205, 45, 45),
      3.2f);
    private static readonly DisplayMaterial DeletedMaterial = Material();
    private static readonly Color DeletedCoreColor = Color.FromArgb(255, 205, 45, 45);

    /// <summary>
    /// Every override compares the drawn document's serial with this one, so other open documents
    /// draw normally.
    /// </summary>
    private readonly uint _documentSerial;
    /// <summary>
    /// Changed object ids with their kind; the keys are also passed to SetObjectIdFilter to limit
    /// per-object callbacks to these objects.
    /// </summary>
    private readonly Dictionary<Guid, ChangeKind> _changes = new();
    /// <summary>
    /// Detached copies of edge curves for each changed id, owned and disposed by this conduit.
    /// </summary>
    private readonly Dictionary<Guid, Curve[]> _edgeCache = new();
    private GeometryBase[] _deleted = Array.Empty<GeometryBase>();
    private Curve[] _deletedOutlines = Array.Empty<Curve>();
    /// <summary>
    /// The outline curves this conduit created itself (mesh naked edges) and must dispose; curve
    /// and brep-edge outlines belong to the snapshots.
    /// </summary>
    private Curve[] _ownedDeletedOutlines = Array.Empty<Curve>();

    public DiffConduit(uint documentSerial) => _documentSerial = documentSerial;

    public bool HasContent => _changes.Count > 0 || _deleted.Length > 0;

    public void SetDiff(
      RhinoDoc document,
      IEnumerable<Guid> addedIds,
      IEnumerable<Guid> updatedIds,
      IEnumerable<GeometryBase> deletedGeometry)
    {
      _changes.Clear();
      foreach (var id in UniqueIds(updatedIds))
        _changes[id] = ChangeKind.Updated;
      foreach (var id in UniqueIds(addedIds))
        _changes[id] = ChangeKind.Added; // an object added then updated again stays "added"

      _deleted = deletedGeometry.Where(geometry => geometry is not null).ToArray();
      SetObjectIdFilter(_changes.Keys.ToArray());
      CacheWireframes(document);
      // Curves built for the previous diff are disposed before the new outlines are made; the
      // snapshot geometry itself stays owned by the baselines.
      DisposeCurves(_ownedDeletedOutlines);
      _deletedOutlines = OutlineCurves(_deleted, out _ownedDeletedOutlines);
    }

    public void Clear()
    {
      Enabled = false;
      SetObjectIdFilter(Array.Empty<Guid>());
      _changes.Clear();
      ClearWireframes();
      _deleted = Array.Empty<GeometryBase>();
      DisposeCurves(_ownedDeletedOutlines);
      _deletedOutlines = Array.Empty<Curve>();
      _ownedDeletedOutlines = Array.Empty<Curve>();
    }

    /// <summary>
    /// Skips selected objects so Rhino's selection highlight shows through; otherwise switches this
    /// object's draw to the style's body colour.
    /// </summary>
    protected override void PreDrawObject(DrawObjectEventArgs e)
    {
      var rhinoObject = e.RhinoObject;
      if (e.RhinoDoc?.RuntimeSerialNumber != _documentSerial ||
          rhinoObject is null ||
          rhinoObject.IsSelected(true) != 0 ||
          !_changes.TryGetValue(rhinoObject.Id, out var kind))
        return;

      var style = kind == ChangeKind.Added ? AddedStyle : UpdatedStyle;
      var attributes = e.Display.DisplayPipelineAttributes;
      attributes.UseCustomObjectColor = true;
      attributes.ObjectColor = style.Body;
    }

    /// <summary>
    /// Draws deleted snapshots after the normal objects. Breps, meshes and SubDs go through a
    /// translucent material, while points, clouds, hatches and annotations use the solid deleted
    /// colour. Curves have no case here and appear only as outlines in DrawForeground.
    /// </summary>
    protected override void PostDrawObjects(DrawEventArgs e)
    {
      if (e.RhinoDoc?.RuntimeSerialNumber != _documentSerial)
        return;

      foreach (var geometry in _deleted)
      {
        switch (geometry)
        {
          case Brep brep:
            e.Display.DrawBrepShaded(brep, DeletedMaterial);
            break;
          case Mesh mesh:
            e.Display.DrawMeshShaded(mesh, DeletedMaterial);
            break;
          case SubD subd:
            e.Display.DrawSubDShaded(subd, DeletedMaterial);
            break;
          case Rhino.Geometry.Point point:
            // A point's body is the screen-sized marker, drawn in the full coral rather than
            // as a ghost.
            e.Display.DrawPoint(point.Location, PointStyle.RoundActivePoint, 8, DeletedCoreColor);
            break;
          case PointCloud cloud:
            e.Display.DrawPointCloud(cloud, 5, DeletedCoreColor);
            break;
          case Hatch hatch:
            e.Display.DrawHatch(hatch, DeletedCoreColor, DeletedCoreColor);
            break;
          // TextEntity is matched before AnnotationBase, so text gets the text-specific call.
          case TextEntity text:
            e.Display.DrawText(text, DeletedCoreColor);
            break;
          case AnnotationBase annotation:
            e.Display.DrawAnnotation(annotation, DeletedCoreColor);
            break;
        }
      }
    }

    /// <summary>
    /// Outlines are skipped during dynamic redraws. An object deleted, hidden or selected since the
    /// last SetDiff gets no outline, even though its edges are still cached.
    /// </summary>
    protected override void DrawForeground(DrawEventArgs e)
    {
      if (e.RhinoDoc?.RuntimeSerialNumber != _documentSerial || e.Display.IsDynamicDisplay)
        return;

      foreach (var cached in _edgeCache)
      {
        if (e.RhinoDoc.Objects.FindId(cached.Key) is not { } rhinoObject ||
            rhinoObject.IsDeleted ||
            !rhinoObject.Visible ||
            rhinoObject.IsSelected(true) != 0 ||
            !_changes.TryGetValue(cached.Key, out var kind))
          continue;
        DrawEdges(e, cached.Value, kind == ChangeKind.Added ? AddedStyle.Pen : UpdatedStyle.Pen);
      }

      // SubD snapshots are not in the outline list, so their wires are drawn separately below.
      DrawEdges(e, _deletedOutlines, DeletedOutline);

      foreach (var geometry in _deleted)
        if (geometry is SubD subd)
          e.Display.DrawSubDWires(subd, DeletedOutline.Color, DeletedOutline.Thickness);
    }

    /// <summary>
    /// Copies outline curves for each changed object when SetDiff runs: the curve itself, or the
    /// edges of a brep. An extrusion becomes a temporary brep that is disposed once its edges are
    /// copied, and other types get no outline.
    /// </summary>
    private void CacheWireframes(RhinoDoc document)
    {
      ClearWireframes();
      foreach (var id in _changes.Keys)
      {
        var geometry = document.Objects.FindId(id)?.Geometry;
        switch (geometry)
        {
          case Curve curve:
            _edgeCache[id] = new[] { curve.DuplicateCurve() };
            break;
          case Extrusion extrusion when extrusion.ToBrep() is { } brep:
            _edgeCache[id] = brep.Edges.Select(edge => edge.DuplicateCurve()).ToArray();
            brep.Dispose();
            break;
          case Brep brep:
            _edgeCache[id] = brep.Edges.Select(edge => edge.DuplicateCurve()).ToArray();
            break;
        }
      }
    }

    private void ClearWireframes()
    {
      foreach (var curves in _edgeCache.Values)
        DisposeCurves(curves);
      _edgeCache.Clear();
    }

    /// <summary>
    /// Returns the curves to draw for deleted geometry and, separately, the ones it allocated. Only
    /// mesh naked edges are new objects; curves and brep edges stay owned by the snapshots.
    /// </summary>
    private static Curve[] OutlineCurves(
      IEnumerable<GeometryBase> geometries,
      out Curve[] ownedNakedEdges)
    {
      var curves = new List<Curve>();
      var owned = new List<Curve>();
      foreach (var geometry in geometries)
      {
        switch (geometry)
        {
          case Curve curve:
            curves.Add(curve);
            break;
          case Brep brep:
            curves.AddRange(brep.Edges.Cast<Curve>());
            break;
          case Mesh mesh when mesh.GetNakedEdges() is { } edges:
            var wires = edges.Select(edge => (Curve)new PolylineCurve(edge)).ToArray();
            curves.AddRange(wires);
            owned.AddRange(wires);
            break;
        }
      }
      ownedNakedEdges = owned.ToArray();
      return curves.ToArray();
    }

    private static IEnumerable<Guid> UniqueIds(IEnumerable<Guid> ids) =>
      ids.Where(id => id != Guid.Empty).Distinct();

    private static void DrawEdges(DrawEventArgs e, IEnumerable<Curve> curves, DisplayPen pen)
    {
      foreach (var curve in curves)
        e.Display.DrawCurve(curve, pen);
    }

    private static void DisposeCurves(IEnumerable<Curve> curves)
    {
      foreach (var curve in curves)
        curve.Dispose();
    }

    /// <summary>
    /// Translucent material used for shaded deleted geometry.
    /// </summary>
    private static DisplayMaterial Material() => new(Color.FromArgb(255, 145, 25, 25))
    {
      Transparency = 0.38
    };

    /// <summary>
    /// Thickness is measured in screen pixels, so outlines keep the same width at any zoom.
    /// </summary>
    private static DisplayPen CreatePen(Color color, float width) => new()
    {
      Color = color,
      Thickness = width,
      ThicknessSpace = CoordinateSystem.Screen
    };

    /// <summary>
    /// Body is the colour override used when shading; Pen draws the outline from the outline colour
    /// with the given alpha.
    /// </summary>
    private sealed class Style
    {
      public Style(Color body, Color outline, int coreAlpha, float coreWidth)
      {
        Body = body;
        Pen = CreatePen(Color.FromArgb(coreAlpha, outline.R, outline.G, outline.B), coreWidth);
      }

      public Color Body { get; }
      public DisplayPen Pen { get; }
    }
  }

  private enum ChangeKind
  {
    Added,
    Updated
  }

  /// <summary>
  /// Record struct equality compares both the geometry CRC and the attribute hash, which is what
  /// the != in Refresh relies on.
  /// </summary>
  private readonly record struct Fingerprint(uint Geometry, ulong Attributes);

  /// <summary>
  /// 64-bit FNV-1a over a byte stream: each byte is XORed in, then the value is multiplied by the
  /// prime.
  /// </summary>
  private struct AttributeHasher
  {
    private const ulong OffsetBasis = 14695981039346656037;
    private const ulong Prime = 1099511628211;
    private ulong _value;

    public ulong Value => _value;

    /// <summary>
    /// Parameterless struct constructor; default(AttributeHasher) would skip it and start at zero,
    /// so instances are made with new().
    /// </summary>
    public AttributeHasher() => _value = OffsetBasis;

    /// <summary>
    /// A bool goes in as the int 0 or 1. An int is widened to 64 bits and fed as eight bytes, least
    /// significant first, and a negative int is sign-extended.
    /// </summary>
    public void Add(bool value) => Add(value ? 1 : 0);
    public void Add(int value) => Add((ulong)value);
    /// <summary>
    /// Doubles are hashed by their bit pattern, so 0.0 and -0.0 hash differently.
    /// </summary>
    public void Add(double value) => Add((ulong)BitConverter.DoubleToInt64Bits(value));
    public void Add(Guid value)
    {
      foreach (var part in value.ToByteArray())
        AddByte(part);
    }
    /// <summary>
    /// Each char feeds two bytes, low then high, and a zero byte ends the string. So "ab" then "c"
    /// differs from "a" then "bc", and null feeds a single 0xff instead.
    /// </summary>
    public void Add(string value)
    {
      if (value is null)
      {
        AddByte(0xff);
        return;
      }
      foreach (var character in value)
      {
        AddByte((byte)character);
        AddByte((byte)(character >> 8));
      }
      AddByte(0);
    }

    /// <summary>
    /// Feeds all eight bytes, least significant first.
    /// </summary>
    private void Add(ulong value)
    {
      for (var shift = 0; shift < 64; shift += 8)
      {
        AddByte((byte)(value & 0xff));
        value >>= 8;
      }
    }

    private void AddByte(byte value)
    {
      _value ^= value;
      _value *= Prime;
    }
  }

  /// <summary>
  /// What a specific touched object looked like before the capture: whether it existed, its
  /// pre-capture fingerprint, and, when it is later deleted, a snapshot of the pre-capture
  /// geometry -- taken from the original record when possible and otherwise recovered from the
  /// document's deleted-record table by identifier.
  /// </summary>
  private sealed class BaselineObject : IDisposable
  {
    private BaselineObject(bool existed, Fingerprint fingerprint, uint runtimeSerialNumber)
    {
      Existed = existed;
      Fingerprint = fingerprint;
      RuntimeSerialNumber = runtimeSerialNumber;
    }

    public bool Existed { get; }
    public Fingerprint Fingerprint { get; }
    public uint RuntimeSerialNumber { get; }
    public GeometryBase[] DeletedGeometry { get; set; }

    /// <summary>
    /// Absent baselines carry a default fingerprint and serial 0; Refresh checks only their Existed
    /// flag.
    /// </summary>
    public static BaselineObject Absent() => new(false, default, 0);
    public static BaselineObject Existing(Fingerprint fingerprint, uint runtimeSerialNumber) =>
      new(true, fingerprint, runtimeSerialNumber);

    /// <summary>
    /// Disposes the snapshot copies; runs when the owning review is disposed.
    /// </summary>
    public void Dispose()
    {
      if (DeletedGeometry is not null)
        foreach (var geometry in DeletedGeometry)
          geometry.Dispose();
      DeletedGeometry = null;
    }
  }

  /// <summary>
  /// Detached copies of the object's geometry, with block instances expanded, taken while it
  /// still exists so that it can be drawn once Rhino has deleted it.
  /// </summary>
  private static GeometryBase[] SnapshotGeometry(RhinoDoc document, RhinoObject rhinoObject)
  {
    var result = new List<GeometryBase>();
    // Each snapshot starts with an empty set of seen definitions and depth zero.
    GatherGeometry(document, rhinoObject.Geometry, Transform.Identity, new HashSet<Guid>(), result, 0);
    return result.ToArray();
  }

  /// <summary>
  /// Lists records in every state, deleted ones included, leaving out references, block definition
  /// members and grips; Refresh groups these by id for its fallback search.
  /// </summary>
  private static IEnumerable<RhinoObject> DeletedRecords(RhinoDoc document) =>
    document.Objects.GetObjectList(new ObjectEnumeratorSettings
    {
      NormalObjects = true,
      LockedObjects = true,
      HiddenObjects = true,
      ActiveObjects = true,
      DeletedObjects = true,
      ReferenceObjects = false,
      IdefObjects = false,
      IncludeLights = true,
      IncludeGrips = false,
      IncludePhantoms = true
    });

  /// <summary>
  /// Extrusions and surfaces become breps, so the conduit's Brep cases draw and outline them; other
  /// types are duplicated as they are, and null stays null.
  /// </summary>
  private static GeometryBase DuplicateGeometry(GeometryBase geometry) => geometry switch
  {
    null => null,
    Extrusion extrusion => extrusion.ToBrep(),
    Surface surface => surface.ToBrep(),
    _ => geometry.Duplicate()
  };

  /// <summary>
  /// Walks block instances down to leaf geometry, composing each instance transform onto its
  /// parent's, and adds a transformed copy of each leaf to destination.
  /// </summary>
  private static void GatherGeometry(
    RhinoDoc document,
    GeometryBase geometry,
    Transform transform,
    HashSet<Guid> seenDefinitions,
    ICollection<GeometryBase> destination,
    int depth)
  {
    // Nesting deeper than 32 levels is dropped.
    if (geometry is null || depth > 32)
      return;

    if (geometry is InstanceReferenceGeometry reference)
    {
      // A definition already on the current path is skipped, which stops a block from expanding
      // inside itself. The id is removed again in finally, so the same block placed twice side by
      // side is still expanded both times.
      if (!seenDefinitions.Add(reference.ParentIdefId))
        return;
      try
      {
        var definition = document.InstanceDefinitions.FindId(reference.ParentIdefId);
        if (definition is null || definition.IsDeleted)
          return;
        // Parent transform times instance transform: for a block inside a block, the inner
        // instance places its members first, then the outer one.
        var combined = transform * reference.Xform;
        foreach (var member in definition.GetObjects())
          GatherGeometry(document, member.Geometry, combined, seenDefinitions, destination, depth + 1);
      }
      finally
      {
        seenDefinitions.Remove(reference.ParentIdefId);
      }
      return;
    }

    var geometryCopy = DuplicateGeometry(geometry);
    if (geometryCopy is null)
      return;
    // A copy that fails to transform is disposed and left out rather than drawn in the wrong
    // place.
    if (transform != Transform.Identity && !geometryCopy.Transform(transform))
    {
      geometryCopy.Dispose();
      return;
    }
    destination.Add(geometryCopy);
  }
}
