/*
 * Paints review, workspace and tag overlays onto a Grasshopper canvas as a tag artist. Paint
 * handles two channels: the Groups channel draws workspace zones beneath the objects, and the
 * Objects channel draws door highlights, group cards, focus outlines and the created, edited or
 * moved diff outlines. The Objects channel also hooks the canvas's post-widget paint event once,
 * and that handler (PaintForeground) draws tags, locked zones, the workspace and change previews
 * and the zones editor's controls above Grasshopper's widgets. Every stage runs inside GuardPaint,
 * which saves and restores the Graphics state and reports each failing stage once. Tag chips store
 * their hit rectangles in shared static state, which TagAt and ToggleTag read, so hit-testing
 * reflects the most recent tag paint.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Canvas.TagArtists;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Raven.Core.Services;
using Rhino;

namespace CybeBex.CanvasUI
{
 /// <summary>
 /// Draws CybeBex's review diff directly on the Grasshopper canvas: created objects
 /// get a green halo and edged ring, edited objects amber, moved objects grey. The overlay
 /// lives only on the canvas. Created outranks edited, and edited outranks moved, for an
 /// object touched by more than one.
 /// </summary>
 public sealed class CybeBexCanvasArtist : GH_TagArtist
 {
  private static readonly Color CreatedEdgeColor = Color.FromArgb(240, 40, 200, 70);
  private static readonly Color CreatedHaloColor = Color.FromArgb(95, 90, 235, 110);
  private static readonly Color EditedEdgeColor = Color.FromArgb(240, 220, 170, 30);
  private static readonly Color EditedHaloColor = Color.FromArgb(90, 245, 215, 70);
  private static readonly Color MovedEdgeColor = Color.FromArgb(235, 78, 78, 82);
  private static readonly Color MovedHaloColor = Color.FromArgb(85, 125, 125, 130);
  private static readonly Color TagTextColor = Color.FromArgb(225, 35, 35, 38);
  private static readonly Color TagFillColor = Color.FromArgb(210, 250, 250, 248);
  private static readonly Color TagBorderColor = Color.FromArgb(120, 80, 80, 84);
  private const float Radius = 3.5f;
  private const float HaloWidth = 7.5f;
  private const float EdgeWidth = 3f;

  /// <summary>
  /// Records which canvases already have PaintForeground attached. Entries are keyed weakly, so a
  /// closed canvas can still be collected.
  /// </summary>
  private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GH_Canvas, object> HookedCanvases
   = new System.Runtime.CompilerServices.ConditionalWeakTable<GH_Canvas, object>();
  /// <summary>
  /// Names of stages that have already reported a paint failure, so each stage reports at most once
  /// per process.
  /// </summary>
  private static readonly HashSet<string> ReportedPaintFailures = new HashSet<string>();
  /// <summary>
  /// Tag ids the user has toggled to show the full "id · tag" label. The set is static and keyed
  /// only by id, so it is shared across documents.
  /// </summary>
  private static readonly HashSet<int> ExpandedTags = new HashSet<int>();
  /// <summary>
  /// Chip rectangles in canvas coordinates, in draw order, from the latest PaintTags run. PaintTags
  /// clears the list on every run, and TagAt reads it.
  /// </summary>
  private static readonly List<(RectangleF Rect, int Id)> TagHitRects = new List<(RectangleF, int)>();
  /// <summary>
  /// Resolved lazily by TagChipFont and then reused for every paint.
  /// </summary>
  private static Font _tagChipFont;
  private static readonly Color DoorFillColor = Color.FromArgb(58, 65, 135, 210);
  private static readonly Color DoorEdgeColor = Color.FromArgb(170, 55, 122, 198);
  private static readonly Color FocusEdgeColor = Color.FromArgb(240, 55, 140, 235);
  private static readonly Color FocusHaloColor = Color.FromArgb(100, 90, 170, 245);
  private static readonly Color LockedWashColor = Color.FromArgb(34, 95, 95, 100);
  private static readonly Color LockedHatchColor = Color.FromArgb(42, 90, 90, 94);
  private static readonly Color EditOutsideWashColor = Color.FromArgb(62, 88, 88, 94);
  private static readonly Color LockedBorderColor = Color.FromArgb(110, 95, 95, 100);
  private static readonly Color WorkspaceBorderColor = Color.FromArgb(150, 70, 135, 195);
  private static readonly Color WorkspaceTintColor = Color.FromArgb(20, 70, 135, 195);
  private static readonly Color ZoneChipTextColor = Color.FromArgb(215, 60, 60, 64);
  private static readonly Color ZoneChipFillColor = Color.FromArgb(190, 248, 248, 246);
  private static readonly Color PadlockColor = Color.FromArgb(230, 70, 70, 74);
  /// <summary>
  /// Description text of a freshly constructed group, cached so cards can hide descriptions that
  /// were never changed.
  /// </summary>
  private static string _defaultGroupDescription;
  /// <summary>
  /// Set after the first report, so the missing zoom fade is logged only once.
  /// </summary>
  private static bool _fadeUnavailableReported;

  public CybeBexCanvasArtist() : base(new Guid("7E1D2C3B-4A5F-4B6C-8D9E-0F1A2B3C4D5E")) { }

  public override void Paint(GH_Canvas canvas, GH_CanvasChannel channel)
  {
   // The Groups channel paints before the objects, so workspace zones drawn here sit underneath
   // components.
   if (channel == GH_CanvasChannel.Groups)
   {
    GuardPaint(canvas, "workspace-ground", () => PaintZones(canvas, false));
    return;
   }
   // Every channel other than Groups and Objects is ignored.
   if (channel != GH_CanvasChannel.Objects) return;
   var doc = canvas?.Document;
   var g = canvas?.Graphics;
   if (canvas == null || doc == null || g == null) return;
   // The foreground hook is attached lazily on Objects paints. Later calls for the same canvas
   // return immediately.
   EnsureTopmostHook(canvas);
   CanvasOverlayService.TryGet(doc.DocumentID, out var overlay);
   RectangleF visible = VisibleRegion(canvas);
   // Doors, group cards and focus are drawn before the diff check, so they still appear when the
   // overlay is empty.
   GuardPaint(canvas, "doors", () => PaintDoors(doc, g, visible));
   GuardPaint(canvas, "group-cards", () => PaintGroupCards(canvas, doc, g, visible));
   GuardPaint(canvas, "focus", () => PaintFocus(doc, g, visible));
   if (overlay.IsEmpty) return;
   using (var createdEdge = new Pen(CreatedEdgeColor, EdgeWidth) { LineJoin = LineJoin.Round })
   using (var createdHalo = new SolidBrush(CreatedHaloColor))
   using (var editedEdge = new Pen(EditedEdgeColor, EdgeWidth) { LineJoin = LineJoin.Round })
   using (var editedHalo = new SolidBrush(EditedHaloColor))
   using (var movedEdge = new Pen(MovedEdgeColor, EdgeWidth) { LineJoin = LineJoin.Round })
   using (var movedHalo = new SolidBrush(MovedHaloColor))
   {
    // An id that sits in more than one set is visited once per set. The if/else chain below picks
    // the same style each time, so for example an id in both Created and Moved is outlined green
    // twice.
    foreach (Guid id in overlay.Created.Concat(overlay.Edited).Concat(overlay.Moved))
    {
     IGH_DocumentObject obj = doc.FindObject(id, true);
     RectangleF bounds = obj?.Attributes?.Bounds ?? RectangleF.Empty;
     // Objects that no longer exist, or that have no usable area, are skipped.
     if (obj == null || bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) continue;
     if (!visible.IntersectsWith(bounds)) continue;
     // The checks run in priority order: created outranks edited, and edited outranks moved.
     if (overlay.Created.Contains(obj.InstanceGuid)) DrawOutline(g, bounds, createdEdge, createdHalo);
     else if (overlay.Edited.Contains(obj.InstanceGuid)) DrawOutline(g, bounds, editedEdge, editedHalo);
     else if (overlay.Moved.Contains(obj.InstanceGuid)) DrawOutline(g, bounds, movedEdge, movedHalo);
    }
   }
  }

  /// <summary>
  /// Ensures CybeBex's overlay paints above Grasshopper's own widgets by painting the
  /// foreground layers again after the canvas has drawn its widgets. Hooks each canvas once.
  /// </summary>
  internal static void EnsureTopmostHook(GH_Canvas canvas)
  {
   if (HookedCanvases.TryGetValue(canvas, out _)) return; // once per canvas
   HookedCanvases.Add(canvas, new object()); // the table holds the canvas weakly
   // Guarded by the table check above, so each canvas gets one subscription.
   canvas.CanvasPostPaintWidgets += PaintForeground;
  }

  private static void PaintForeground(GH_Canvas canvas)
  {
   GuardPaint(canvas, "foreground", () =>
   {
    // Resets whatever transform the widgets left and reapplies the viewport projection, so every
    // layer below draws in canvas coordinates.
    canvas.Graphics.ResetTransform();
    canvas.Viewport.ApplyProjection(canvas.Graphics);
    // Each layer has its own guard, so a failing layer does not stop the later ones. The outer
    // guard covers the transform setup.
    GuardPaint(canvas, "tags", () => PaintTags(canvas));
    GuardPaint(canvas, "locks", () => PaintZones(canvas, true));
    GuardPaint(canvas, "workspace-preview", () => PaintWorkspacePreview(canvas));
    GuardPaint(canvas, "change-preview", () => PaintChangePreview(canvas));
    // Zone editor controls render last, above every other foreground layer.
    foreach (CybeBexZonesEditor editor in canvas.Widgets.OfType<CybeBexZonesEditor>())
     GuardPaint(canvas, "zone-controls", () => editor.RenderForeground(canvas));
   });
  }

  private static void GuardPaint(GH_Canvas canvas, string stage, Action paint)
  {
   Graphics g = canvas?.Graphics;
   if (g == null) return;
   // Saving before the stage and restoring in finally keeps any transform or clip a stage sets
   // from leaking into later painting.
   GraphicsState state = g.Save();
   try { paint(); }
   catch (Exception ex)
   {
    // HashSet.Add returns false for a stage already seen, so a stage that fails on every frame
    // logs once. The exception is swallowed so canvas painting continues.
    if (ReportedPaintFailures.Add(stage)) CybeBexDiagnostics.Report("gh_canvas_paint_failed", stage + ": " + ex.Message, RavenLogLevel.Warn, ex, null);
   }
   finally { g.Restore(state); }
  }

  private static void PaintTags(GH_Canvas canvas)
  {
   GH_Document doc = canvas?.Document;
   Graphics g = canvas?.Graphics;
   if (canvas == null || doc == null || g == null) return;
   int fade = TagFade(doc);
   // The list is cleared before the visibility check, so tags that are hidden leave no clickable
   // chips behind.
   TagHitRects.Clear();
   if (fade <= 0) return;
   RavenObjectStore store = RavenObjectStore.For(doc);
   IReadOnlyDictionary<int, string> tags = store.GetTags();
   CanvasOverlayService.TryGet(doc.DocumentID, out CanvasDiffOverlay overlay);
   RectangleF visible = VisibleRegion(canvas);
   // Build only from the diff and the persisted tags, never a full object scan
   var targets = new Dictionary<Guid, (IGH_DocumentObject Object, int? Id, string Tag)>();
   foreach (Guid id in overlay.Created.Concat(overlay.Edited).Concat(overlay.Moved))
   {
    IGH_DocumentObject obj = doc.FindObject(id, true);
    // Diff entries carry the looked-up id and a null tag. The tag is resolved later, when the chip
    // is drawn.
    if (obj != null) targets[id] = (obj, store.GetId(id), null);
   }
   foreach (System.Collections.Generic.KeyValuePair<int, string> pair in tags)
   {
    // Tags whose id no longer maps to a guid, or whose object is gone, are skipped.
    Guid? guid = store.GetGuid(pair.Key);
    if (!guid.HasValue) continue;
    IGH_DocumentObject obj = doc.FindObject(guid.Value, true);
    if (obj != null) targets[guid.Value] = (obj, pair.Key, pair.Value);
   }
   if (targets.Count == 0) return;
   Font font = TagChipFont();
   using (var text = new SolidBrush(Fade(TagTextColor, fade)))
   using (var fill = new SolidBrush(Fade(TagFillColor, fade)))
   using (var border = new Pen(Fade(TagBorderColor, fade), 1f))
   {
    foreach ((IGH_DocumentObject obj, int? idOverride, string tagOverride) in targets.Values)
    {
     RectangleF bounds = obj?.Attributes?.Bounds ?? RectangleF.Empty;
     if (obj == null || bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) continue;
     if (!visible.IntersectsWith(bounds)) continue;
     int? id = idOverride ?? store.GetId(obj.InstanceGuid);
     string tag = tagOverride ?? (id.HasValue ? store.GetTag(id.Value) : null);
     // Objects with no id or no tag get no chip, so a diff object without a persisted tag shows
     // nothing.
     if (!id.HasValue || string.IsNullOrWhiteSpace(tag)) continue;
     // Expanded or selected objects show the full label, for example id 12 with tag "inlet" reads
     // "12 · inlet"; otherwise the chip reads "12".
     string label = ExpandedTags.Contains(id.Value) || obj.Attributes?.Selected == true
      ? string.Format("{0} · {1}", id.Value, tag) : id.Value.ToString();
     RectangleF chip = DrawTag(g, label, bounds, font, text, fill, border);
     // The chip is recorded in canvas coordinates so TagAt can test clicks against it.
     TagHitRects.Add((chip, id.Value));
    }
   }
  }

  private static Font TagChipFont()
  {
   if (_tagChipFont == null)
   {
    // Falls back to a 7pt generic sans font when Grasshopper's small font throws or returns null.
    // The result is cached and never disposed here.
    try { _tagChipFont = Grasshopper.Kernel.GH_FontServer.Small; }
    catch { }
    if (_tagChipFont == null) _tagChipFont = new Font(FontFamily.GenericSansSerif, 7f);
   }
   return _tagChipFont;
  }

  /// <summary>
  /// Expects a point in canvas coordinates. The first chip containing it wins. The result is null
  /// when nothing matches or when no tags were painted on the last run.
  /// </summary>
  internal static int? TagAt(PointF canvasPoint)
  {
   foreach ((RectangleF rect, int id) in TagHitRects)
    if (rect.Contains(canvasPoint)) return id;
   return null;
  }

  internal static void ToggleTag(int id)
  {
   // Remove returns false when the id is absent, and then the id is added, so each call flips the
   // state.
   if (!ExpandedTags.Remove(id)) ExpandedTags.Add(id);
  }

  private static string DefaultGroupDescription()
  {
   if (_defaultGroupDescription == null)
   {
    // Builds a throwaway group once, only to read its default description. A failure or a null
    // description caches an empty string.
    try { _defaultGroupDescription = new Grasshopper.Kernel.Special.GH_Group().Description ?? ""; }
    catch { _defaultGroupDescription = ""; }
   }
   return _defaultGroupDescription;
  }

  /// <summary>Whether group title cards are drawn over the groups of the active document.</summary>
  public static bool GroupCardsVisible
  {
   // The setting is scoped to the active canvas's document. That document is null when no canvas
   // is active, and it is passed through as is.
   get { return RavenCanvasSettingsService.Visible(Instances.ActiveCanvas?.Document, "ui.groupCardsVisible"); }
   set { RavenCanvasSettingsService.SetVisible(Instances.ActiveCanvas?.Document, "ui.groupCardsVisible", value); }
  }

  private static void PaintGroupCards(GH_Canvas canvas, GH_Document doc, Graphics graphics, RectangleF visible)
  {
   if (!RavenCanvasSettingsService.Visible(doc, "ui.groupCardsVisible")) return;
   // The cards fade in as the canvas's group captions fade out at low zoom
   int card = 255 - GroupCaptionFade();
   if (card <= 0) return;
   // Clamped so that the on-screen size tests in OverviewGroups keep working at extreme zoom-out.
   float zoom = Math.Max(canvas.Viewport.Zoom, 0.01f);
   // Titled outer groups that are large enough on screen
   foreach (GH_Group group in OverviewGroups(doc, zoom))
   {
    string nick = (group.NickName ?? "").Trim();
    RectangleF bounds = group.Attributes.Bounds;
    if (!visible.IntersectsWith(bounds)) continue;
    PaintGroupCard(graphics, group, nick, bounds, card);
   }
  }

  /// <summary>The outer group card under this point; where cards overlap, the last match wins.</summary>
  internal static GH_Group GroupCardAt(GH_Canvas canvas, PointF point)
  {
   GH_Document doc = canvas.Document;
   if (doc == null || !GroupCardsDominateFor(doc)) return null; // no cards shown
   // Hit-testing walks every outer group, without the title and size filter that drawing applies.
   // The point is compared with bounds, so it must be in canvas coordinates.
   return OuterGroups(doc).LastOrDefault(group => group.Attributes.Bounds.Contains(point));
  }

  /// <summary>Whether group cards are shown and dominate the active canvas at its current zoom.</summary>
  internal static bool GroupCardsDominate { get { return GroupCardsDominateFor(Instances.ActiveCanvas?.Document); } }

  internal static bool GroupCardsDominateFor(GH_Document document)
  {
   // A fade of at most 127 means card alpha is at least 128, so the cards are at least half opaque
   // over the captions.
   return RavenCanvasSettingsService.Visible(document, "ui.groupCardsVisible") && GroupCaptionFade() <= 127;
  }

  internal static IEnumerable<GH_Group> OverviewGroups(GH_Document doc, float zoom)
  {
   // The size thresholds are in screen pixels, measured as bounds times zoom. For example, a
   // 200×50 group at zoom 0.5 is 100×25 on screen and fails the 26-pixel height test.
   return OuterGroups(doc).Where(g => !string.IsNullOrWhiteSpace(g.NickName) && g.Attributes.Bounds.Width * zoom >= 70 && g.Attributes.Bounds.Height * zoom >= 26);
  }

  private static IEnumerable<GH_Group> OuterGroups(GH_Document doc)
  {
   // A group counts as nested in two cases: another group lists it directly as a member, or its
   // members are a strict subset of another group's members.
   List<GH_Group> groups = doc.Objects.OfType<GH_Group>().ToList();
   var nestedIds = new HashSet<Guid>();
   foreach (GH_Group group in groups) foreach (Guid id in group.ObjectIDs) nestedIds.Add(id);
   var membership = groups.ToDictionary(g => g.InstanceGuid, g => new HashSet<Guid>(g.ObjectIDs));
   foreach (GH_Group group in groups)
   {
    // A non-empty group whose members are a strict subset of another group's members counts as nested too.
    if (nestedIds.Contains(group.InstanceGuid)) continue;
    HashSet<Guid> ids = membership[group.InstanceGuid];
    // Empty groups are never treated as subset-nested.
    if (ids.Count == 0) continue;
    foreach (GH_Group parent in groups)
     if (parent != group && membership[parent.InstanceGuid].Count > ids.Count && ids.IsSubsetOf(membership[parent.InstanceGuid]))
     { nestedIds.Add(group.InstanceGuid); break; }
   }
   foreach (GH_Group group in groups)
   {
    if (nestedIds.Contains(group.InstanceGuid)) continue;
    RectangleF bounds = group.Attributes?.Bounds ?? RectangleF.Empty;
    // Groups with empty bounds are never yielded. The iterator is lazy, so this work is repeated
    // on every enumeration.
    if (!bounds.IsEmpty) yield return group;
   }
  }

  private static void PaintGroupCard(Graphics graphics, GH_Group g, string nick, RectangleF b, int card)
  {
   // Font sizes scale with card height but are capped. A 40-unit-tall group gets an 18 title and a
   // 12 description; a 100-unit-tall group gets 25 and 12.
   float titleSize = Math.Min(25f, b.Height * 0.45f);
   float descSize = Math.Min(12f, b.Height * 0.3f);
   string desc = (g.Description ?? "").Trim();
   // A description that still equals a new group's default is hidden.
   if (desc == DefaultGroupDescription()) desc = "";
   // Each brush's alpha is its full alpha scaled by card. For example, card 128 gives 185*128/255
   // = 92 for the panel.
   using (var cardFill = new SolidBrush(Color.FromArgb(card * 185 / 255, 248, 248, 246))) // a quiet panel
   using (var titleFont = new Font(FontFamily.GenericSansSerif, titleSize, FontStyle.Bold))
   using (var titleBrush = new SolidBrush(Color.FromArgb(card * 235 / 255, 45, 45, 48)))
   using (var descFont = new Font(FontFamily.GenericSansSerif, descSize))
   using (var descBrush = new SolidBrush(Color.FromArgb(card * 240 / 255, 55, 55, 62)))
   {
    graphics.FillRectangle(cardFill, b);
    // Leaves a 12-unit margin on each side.
    float maxW = b.Width - 24f;
    float titleH = titleFont.GetHeight(graphics);
    float descH = descFont.GetHeight(graphics);
    float y = b.Y + 12f;
    foreach (string line in WrapToWidth(graphics, nick, titleFont, maxW))
    {
     // Lines that would cross the bottom margin are dropped, and no ellipsis marks the cut.
     if (y + titleH > b.Bottom - 12f) break;
     graphics.DrawString(line, titleFont, titleBrush, b.X + 12f, y);
     y += titleH * 1.05f;
    }
    // Adds a small gap between the title block and the description.
    y += descH * 0.3f;
    foreach (string line in WrapToWidth(graphics, desc, descFont, maxW))
    {
     if (y + descH > b.Bottom - 12f) break;
     graphics.DrawString(line, descFont, descBrush, b.X + 12f, y);
     y += descH * 1.15f;
    }
   }
  }

  private static IEnumerable<string> WrapToWidth(Graphics g, string text, Font font, float maxW)
  {
   // Greedy word wrap on single spaces. The first word of each line is always taken, so a word
   // wider than maxW still sits unbroken on its own line.
   if (string.IsNullOrEmpty(text)) yield break;
   string line = "";
   foreach (string word in text.Split(' '))
   {
    string candidate = line.Length == 0 ? word : line + " " + word;
    if (line.Length > 0 && g.MeasureString(candidate, font).Width > maxW) { yield return line; line = word; }
    else line = candidate;
   }
   if (line.Length > 0) yield return line;
  }

  /// <summary>
  /// Highlights connected generic params and relays whose sources or recipients lie in a
  /// different group than their own, marking them as passages across group boundaries.
  /// </summary>
  private static void PaintDoors(GH_Document doc, Graphics graphics, RectangleF visible)
  {
   // Doors are drawn only while the utilities widget is visible for this document.
   if (!CybeBexUtilitiesWidget.VisibleFor(doc)) return;
   Dictionary<Guid, GH_Group> groupOf = null;
   using (var fill = new SolidBrush(DoorFillColor))
   using (var edge = new Pen(DoorEdgeColor, 1.4f))
    foreach (IGH_DocumentObject obj in doc.Objects)
    {
     bool generic = obj is Param_GenericObject;
     bool relay = obj is GH_Relay;
     if (!generic && !relay) continue;
     IGH_Param p = obj as IGH_Param;
     // A door needs at least one source and at least one recipient.
     if (p == null || p.SourceCount == 0 || p.Recipients.Count == 0) continue;
     RectangleF b = obj.Attributes?.Bounds ?? RectangleF.Empty;
     if (b.IsEmpty || !visible.IntersectsWith(b)) continue;
     // The group map is built only once an on-screen candidate appears, so documents without one
     // never scan their groups.
     if (groupOf == null)
     {
      groupOf = new Dictionary<Guid, GH_Group>();
      // An object listed in several groups maps to the last group enumerated.
      foreach (GH_Group g in doc.Objects.OfType<GH_Group>()) foreach (Guid id in g.ObjectIDs) groupOf[id] = g;
     }
     // own stays null for an ungrouped param.
     groupOf.TryGetValue(obj.InstanceGuid, out GH_Group own);
     bool boundary = false;
     foreach (IGH_Param src in p.Sources)
     {
      // Each endpoint resolves to its top-level object, for example a component rather than its
      // output param, because group membership lists top-level ids.
      IGH_DocumentObject s = src.Attributes?.GetTopLevel?.DocObject;
      // Groups are compared by reference, with null standing for ungrouped. A grouped endpoint
      // next to an ungrouped param counts as a boundary; two ungrouped ends do not.
      if (s != null && !ReferenceEquals(groupOf.TryGetValue(s.InstanceGuid, out GH_Group g) ? g : null, own)) { boundary = true; break; }
     }
     if (!boundary) foreach (IGH_Param rec in p.Recipients)
     {
      IGH_DocumentObject s = rec.Attributes?.GetTopLevel?.DocObject;
      if (s != null && !ReferenceEquals(groupOf.TryGetValue(s.InstanceGuid, out GH_Group g) ? g : null, own)) { boundary = true; break; }
     }
     if (!boundary) continue;
     using (GraphicsPath path = MakeRoundedRect(b, Radius))
     {
      graphics.FillPath(fill, path);
      graphics.DrawPath(edge, path);
     }
    }
  }

  /// <summary>
  /// Outlines every object in the document's active focus highlight that is on screen.
  /// </summary>
  private static void PaintFocus(GH_Document doc, Graphics graphics, RectangleF visible)
  {
   IReadOnlyCollection<Guid> focus = CanvasFocusHighlight.Active(doc);
   if (focus.Count == 0) return;
   using (var edge = new Pen(FocusEdgeColor, EdgeWidth) { LineJoin = LineJoin.Round })
   using (var halo = new SolidBrush(FocusHaloColor))
   {
    foreach (Guid guid in focus)
    {
     // Does a linear scan of the document's objects for each focused guid.
     IGH_DocumentObject obj = doc.Objects.FirstOrDefault(item => item.InstanceGuid == guid);
     RectangleF bounds = obj?.Attributes?.Bounds ?? RectangleF.Empty;
     if (obj == null || bounds.IsEmpty || !visible.IntersectsWith(bounds)) continue;
     DrawOutline(graphics, bounds, edge, halo);
    }
   }
  }

  /// <summary>Draws the staged change preview directly onto the canvas: current outlines,
  /// proposed amber regions, movement arrows, wires to add or remove, deletion crosses and
  /// field-change labels, plus a legend in the top-left corner of the view.</summary>
  private static void PaintChangePreview(GH_Canvas canvas)
  {
   GH_Document doc = canvas.Document;
   Graphics g = canvas.Graphics;
   if (doc == null || g == null) return;
   JObject preview = RavenCanvasChangePreview.Active(doc);
   if (preview == null) return;
   // The inverse zoom keeps pens, fonts and offsets at a fixed screen size. For example, at zoom 2
   // it is 0.5, so a 2f pen is 1 canvas unit, which is 2 pixels.
   float inverseZoom = 1f / Math.Max(0.01f, canvas.Viewport.Zoom);
   using (var outline = new Pen(Color.FromArgb(230, 55, 115, 175), 2f * inverseZoom))
   using (var move = new Pen(Color.FromArgb(250, 180, 108, 10), 2f * inverseZoom) { DashStyle = DashStyle.Dash })
   using (var deleted = new Pen(Color.FromArgb(245, 185, 45, 45), 2f * inverseZoom) { DashStyle = DashStyle.Dash })
   using (var proposedLink = new Pen(Color.FromArgb(245, 25, 135, 80), 2f * inverseZoom) { DashStyle = DashStyle.Dash })
   using (var movementCap = new Pen(Color.FromArgb(250, 180, 108, 10), 2f * inverseZoom))
   using (var arrowCap = new AdjustableArrowCap(4f, 5f))
   using (var labelFill = new SolidBrush(Color.FromArgb(245, 255, 248, 232)))
   using (var ink = new SolidBrush(Color.FromArgb(255, 90, 52, 8)))
   using (Font font = new Font(FontFamily.GenericSansSerif, 9f * inverseZoom))
   using (var labelFormat = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
   {
    // Only the movement pen carries the arrowhead.
    movementCap.CustomEndCap = arrowCap;
    float lineHeight = font.GetHeight(g) + 2f * inverseZoom;
    // Every current and proposed box seeds the placed list, so labels avoid all item boxes. Each
    // label is added to the list once it is placed.
    var placed = new List<RectangleF>(RavenLayoutGraph.Objects(preview["items"])
     .SelectMany(item => new[] { rect(item["current"]), rect(item["proposed"]) })
     .Where(r => r.HasValue).Select(r => r.Value));
    foreach (JObject wire in RavenLayoutGraph.Objects(preview["wires"]))
    {
     RectangleF? from = rect(wire["from"]), to = rect(wire["to"]);
     if (!from.HasValue || !to.HasValue) continue;
     PointF a = new PointF(from.Value.Right, from.Value.Top + from.Value.Height / 2f);
     PointF b = new PointF(to.Value.Left, to.Value.Top + to.Value.Height / 2f);
     // Control points sit horizontally off each end by at least 40 screen pixels. For example,
     // from x=0 to x=200 at zoom 1, bend is 100.
     float bend = Math.Max(40f * inverseZoom, Math.Abs(b.X - a.X) / 2f);
     // The "add" action draws a green dashed wire; any other action draws red dashed.
     g.DrawBezier(wire["action"]?.ToString() == "add" ? proposedLink : deleted, a, new PointF(a.X + bend, a.Y), new PointF(b.X - bend, b.Y), b);
    }
    foreach (JObject item in RavenLayoutGraph.Objects(preview["items"]))
    {
     RectangleF? current = rect(item["current"]), proposed = rect(item["proposed"]);
     bool deleting = item["action"]?.ToString() == "delete";
     if (current.HasValue)
     {
      RectangleF r = current.Value;
      DrawRect(r, deleting ? deleted : outline);
      // An object being deleted gets both diagonals drawn over its current box.
      if (deleting) { g.DrawLine(deleted, r.Left, r.Top, r.Right, r.Bottom); g.DrawLine(deleted, r.Right, r.Top, r.Left, r.Bottom); }
     }
     if (proposed.HasValue)
     {
      RectangleF r = proposed.Value;
      DrawRect(r, move);
      if (current.HasValue)
      {
       RectangleF c = current.Value;
       // An arrow is drawn only when the box moved by more than half a unit on some axis.
       if (Math.Abs(r.X - c.X) > 0.5 || Math.Abs(r.Y - c.Y) > 0.5)
        g.DrawLine(movementCap, c.Left + c.Width / 2f, c.Top + c.Height / 2f, r.Left + r.Width / 2f, r.Top + r.Height / 2f);
      }
     }
     // The label anchors under the proposed box, or under the current box when there is no
     // proposal.
     RectangleF? rectForLabel = proposed ?? current;
     if (!rectForLabel.HasValue) continue;
     RectangleF anchor = rectForLabel.Value;
     string label = item["action"]?.ToString() + " " + item["id"]?.ToString() + ": " + item["label"]?.ToString();
     List<JObject> fields = RavenLayoutGraph.Objects(item["fields"]).ToList();
     // Field lines appear only at zoom 0.6 or more: the first two fields, plus a count of the
     // rest.
     if (canvas.Viewport.Zoom >= 0.6)
     {
      foreach (JObject field in fields.Take(2)) label += "\n" + field["field"]?.ToString() + ": " + field["before"]?.ToString() + " → " + field["after"]?.ToString();
      if (fields.Count > 2) label += "\n+" + (fields.Count - 2) + " more field changes (see review details)";
     }
     int lineCount = label.Count(c => c == '\n') + 1;
     // The width is clamped between 100 and 340 screen pixels.
     float labelWidth = Math.Min(340f * inverseZoom, Math.Max(100f * inverseZoom, label.Split('\n').Max(line => g.MeasureString(line, font).Width) + 12f * inverseZoom));
     var chip = new RectangleF(anchor.Left, anchor.Bottom + 5f * inverseZoom, labelWidth, lineCount * lineHeight + 8f * inverseZoom);
     // Pushes the chip below the lowest box it overlaps. The loop is capped at placed.Count + 1
     // attempts, so it always ends, even if an overlap remains.
     for (int attempt = 0; attempt <= placed.Count; attempt++)
     {
      List<RectangleF> overlaps = placed.Where(r => r.IntersectsWith(chip)).ToList();
      if (overlaps.Count == 0) break;
      chip.Y = overlaps.Max(r => r.Bottom) + 4f * inverseZoom;
     }
     placed.Add(chip);
     g.FillRectangle(labelFill, chip);
     // Insets the text from the chip edge.
     chip.Inflate(-4f * inverseZoom, -3f * inverseZoom);
     g.DrawString(label, font, ink, chip, labelFormat);
    }
    RectangleF visible = VisibleRegion(canvas);
    // The legend sits 12 screen pixels in from the view's top-left corner and is three lines tall.
    var panel = new RectangleF(visible.Left + 12f * inverseZoom, visible.Top + 12f * inverseZoom, 465f * inverseZoom, 3f * lineHeight + 12f * inverseZoom);
    g.FillRectangle(labelFill, panel);
    panel.Inflate(-6f * inverseZoom, -4f * inverseZoom);
    // The "complete" flag chooses between the legend text and the warning about missing positions.
    g.DrawString(preview["complete"]?.Value<bool>() == true
     ? "Proposed changes — awaiting approval\nAmber: proposed · arrows: moves · green/red wires: add/remove\nRed crosses: delete · current objects remain unchanged"
     : "Incomplete preview — proposed positions are missing\nResolve the missing geometry before requesting approval.", font, ink, panel, labelFormat);
   }
   void DrawRect(RectangleF r, Pen pen) { g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height); }
  }

  internal static RectangleF? rect(JToken token)
  {
   CanvasRect? parsed = CanvasRect.From(token);
   // Converts the parsed rectangle to floats, or returns null when CanvasRect.From yields nothing.
   return parsed.HasValue ? new RectangleF((float)parsed.Value.X, (float)parsed.Value.Y, (float)parsed.Value.Width, (float)parsed.Value.Height) : default(RectangleF?);
  }

  /// <summary>Draws each proposed workspace expansion awaiting approval: the current and proposed
  /// boundaries, a wash over the added area, outlines around outside components the proposal would
  /// take in, and a label below the proposed boundary.</summary>
  private static void PaintWorkspacePreview(GH_Canvas canvas)
  {
   GH_Document doc = canvas.Document;
   Graphics g = canvas.Graphics;
   if (doc == null || g == null) return;
   IReadOnlyList<RavenWorkspacePreview.Item> proposals = RavenWorkspacePreview.Active(doc);
   if (proposals.Count == 0) return;
   float inverseZoom = 1f / Math.Max(0.01f, canvas.Viewport.Zoom);
   RectangleF visible = VisibleRegion(canvas);
   using (var currentEdge = new Pen(Color.FromArgb(230, 55, 115, 175), 2f * inverseZoom))
   using (var proposed = new Pen(Color.FromArgb(245, 180, 108, 10), 2.5f * inverseZoom) { DashStyle = DashStyle.Dash })
   using (var changed = new Pen(Color.FromArgb(245, 180, 108, 10), 2f * inverseZoom))
   using (var wash = new SolidBrush(Color.FromArgb(35, 245, 174, 55)))
   using (var labelFill = new SolidBrush(Color.FromArgb(245, 255, 248, 232)))
   using (var ink = new SolidBrush(Color.FromArgb(255, 100, 61, 8)))
   using (Font font = new Font(FontFamily.GenericSansSerif, 9f * inverseZoom, FontStyle.Bold))
    foreach (RavenWorkspacePreview.Item item in proposals)
    {
     // Proposals are culled by their proposed boundary.
     if (!visible.IntersectsWith(item.Proposed)) continue;
     using (Region expansion = new Region(item.Proposed))
     {
      // The wash covers only the part of the proposed area that lies outside the current one.
      expansion.Exclude(item.Current);
      g.FillRegion(wash, expansion);
     }
     RectangleF current = item.Current, proposedArea = item.Proposed;
     g.DrawRectangle(currentEdge, current.X, current.Y, current.Width, current.Height);
     g.DrawRectangle(proposed, proposedArea.X, proposedArea.Y, proposedArea.Width, proposedArea.Height);
     foreach (Guid id in item.IncludedObjects)
     {
      RectangleF bounds = doc.FindObject(id, false)?.Attributes?.Bounds ?? RectangleF.Empty;
      if (bounds.IsEmpty || !visible.IntersectsWith(bounds)) continue;
      // Outlines are inflated 4 screen pixels so they clear the component edge.
      bounds.Inflate(4f * inverseZoom, 4f * inverseZoom);
      g.DrawRectangle(changed, bounds.X, bounds.Y, bounds.Width, bounds.Height);
     }
     var label = item.Label + " — proposed expansion · awaiting approval";
     if (item.IncludedObjects.Length > 0) label += "\n" + item.IncludedObjects.Length + " outside component(s) inside proposed boundary";
     SizeF size = g.MeasureString(label, font);
     var chip = new RectangleF(proposedArea.Left, proposedArea.Bottom + 5f * inverseZoom, size.Width + 12f * inverseZoom, size.Height + 8f * inverseZoom);
     g.FillRectangle(labelFill, chip);
     g.DrawString(label, font, ink, chip.Left + 6f * inverseZoom, chip.Top + 4f * inverseZoom);
    }
  }

  /// <summary>Draws the document's zones that are on screen. Workspace areas are tinted and dashed
  /// in the ground pass, below the objects; locked areas are washed and hatched in the foreground
  /// pass, above them. In zone edit mode the foreground pass also washes and hatches the visible
  /// canvas outside every workspace area.
  /// </summary>
  private static void PaintZones(GH_Canvas canvas, bool foreground)
  {
   // Zones show only while the utilities widget is visible for this document.
   if (!CybeBexUtilitiesWidget.VisibleFor(canvas?.Document)) return;
   // The visibility check above runs before these null checks and receives the document in a
   // null-safe way.
   GH_Document doc = canvas?.Document;
   Graphics g = canvas?.Graphics;
   if (canvas == null || doc == null || g == null) return;
   IReadOnlyList<CybeBexZonesService.Zone> zones = CybeBexZonesService.Get(doc);
   if (zones.Count == 0) return;
   RectangleF visible = VisibleRegion(canvas);
   Pen hatchPen;
   // Clips each area to the view before generating lines. hatchPen is assigned in the using block
   // below before Hatch is ever called.
   void Hatch(RectangleF area)
   {
    foreach ((PointF a, PointF b) in RavenCanvasHatchGeometry.Lines(RectangleF.Intersect(area, visible), canvas.Viewport.Zoom)) g.DrawLine(hatchPen, a, b);
   }
   float s = 1f / Math.Max(canvas.Viewport.Zoom, 0.01f); // constant on-screen size whatever the zoom
   using (var lockFill = new SolidBrush(LockedWashColor))
   using (hatchPen = new Pen(LockedHatchColor, s)) // inverse-zoom-scaled, so the hatch lines stay one screen pixel wide at any zoom
   using (var lockEdge = new Pen(LockedBorderColor, 1.4f))
   using (var tintFill = new SolidBrush(WorkspaceTintColor))
   using (var workspaceEdge = new Pen(WorkspaceBorderColor, 1.8f) { DashStyle = DashStyle.Dash })
   using (var chipFont = new Font(FontFamily.GenericSansSerif, 8f * s, FontStyle.Bold))
   using (var chipText = new SolidBrush(ZoneChipTextColor))
   using (var chipFill = new SolidBrush(ZoneChipFillColor))
   {
    // The outside wash is drawn only in the foreground pass, and only while the zones editor is
    // editing.
    if (foreground && CybeBexZonesEditor.IsEditing(canvas))
    {
     // Edit mode: wash and hatch the visible canvas outside every workspace area.
     var workspaceAreas = new List<RectangleF>();
     foreach (CybeBexZonesService.Zone w in zones)
      if (w.Mode == "workspace") { RectangleF? ground = CybeBexZonesService.GroundOf(doc, w); if (ground.HasValue) workspaceAreas.Add(ground.Value); }
     if (workspaceAreas.Count > 0)
      using (var outside = new SolidBrush(EditOutsideWashColor)) // heavier than the locked wash, so the editable shape reads
       foreach (RectangleF piece in RavenCanvasHatchGeometry.Outside(visible, workspaceAreas)) { g.FillRectangle(outside, piece); Hatch(piece); }
    }
    foreach (CybeBexZonesService.Zone z in zones)
    {
     RectangleF? r = CybeBexZonesService.GroundOf(doc, z);
     if (!r.HasValue || r.Value.Width <= 0 || r.Value.Height <= 0) continue;
     if (!visible.IntersectsWith(r.Value)) continue; // off-screen — don't draw it
     bool locked = z.Mode == "locked";
     if (locked != foreground) continue; // workspaces paint under the objects, locked areas above them
     using (GraphicsPath path = MakeRoundedRect(r.Value, 6f))
     {
      if (locked)
      {
       g.FillPath(lockFill, path); Hatch(r.Value);
       g.DrawPath(lockEdge, path);
       // A bound locked zone gets no name chip.
       if (z.Bound) continue;
      }
      else
      {
       g.FillPath(tintFill, path);
       g.DrawPath(workspaceEdge, path); // always stroked, so an unnamed area still shows its border
      }
      DrawZoneChip(g, z, locked, r.Value, chipFont, chipText, chipFill, s);
     }
    }
   }
  }

  /// <summary>The name chip for an area's top-left corner. Locked areas get a padlock glyph before
  /// the name; an unnamed area reads "Locked" or "Workspace".</summary>
  private static void DrawZoneChip(Graphics g, CybeBexZonesService.Zone z, bool locked, RectangleF r, Font font, Brush text, Brush fill, float s)
  {
   var label = string.IsNullOrWhiteSpace(z.Label) ? (locked ? "Locked" : "Workspace") : z.Label;
   SizeF textSize = g.MeasureString(label, font);
   // Reserves 13 screen pixels for the padlock, and only on locked chips.
   float glyphWidth = locked ? 13f * s : 0f;
   var chip = new RectangleF(r.Left + 5f * s, r.Top + 5f * s, textSize.Width + glyphWidth + 9f * s, textSize.Height + 3f * s);
   using (GraphicsPath chipPath = MakeRoundedRect(chip, 4f * s))
   {
    g.FillPath(fill, chipPath);
    if (locked) DrawLockGlyph(g, new RectangleF(chip.Left + 4f * s, chip.Top + (chip.Height - 9f * s) / 2f, 10f * s, 9f * s), s, z.AllowReferences);
    g.DrawString(label, font, text, chip.Left + 4f * s + glyphWidth, chip.Top + 1.5f * s);
   }
  }

  /// <summary>A small padlock when references are allowed; otherwise a crossed-out ring
  /// with a dot in its centre.</summary>
  private static void DrawLockGlyph(Graphics g, RectangleF r, float s, bool allowReferences)
  {
   using (var pen = new Pen(PadlockColor, 1.3f * s))
   using (var ink = new SolidBrush(PadlockColor))
   {
    // With references allowed, an arc draws the shackle and the body is filled below. The other
    // branch returns early and draws no body.
    if (allowReferences) g.DrawArc(pen, r.Left + r.Width * 0.2f, r.Top, r.Width * 0.6f, r.Height * 0.7f, 180f, 180f);
    else
    {
     var top = new RectangleF(r.Left, r.Top + r.Height * 0.22f, r.Width, r.Height * 0.56f);
     g.DrawEllipse(pen, top);
     float d = Math.Min(top.Width, top.Height) * 0.34f;
     g.FillEllipse(ink, top.X + (top.Width - d) / 2f, top.Y + (top.Height - d) / 2f, d, d);
     g.DrawLine(pen, r.Left, r.Bottom, r.Right, r.Top);
     return;
    }
    g.FillRectangle(ink, r.Left, r.Top + r.Height * 0.4f, r.Width, r.Height * 0.6f);
   }
  }

  private static int TagFade(GH_Document document)
  {
   if (!CybeBexTagsWidget.VisibleFor(document)) return 0; // tags hidden for this document
   return ZoomFade();
  }

  private static int GroupCaptionFade()
  {
   try
   {
    // Grasshopper's fade value is clamped to 0–255. If reading it throws, the general zoom fade is
    // used instead.
    int bound = GH_Canvas.ZoomFadeLow;
    return Math.Max(0, Math.Min(255, bound));
   }
   catch
   {
    return ZoomFade();
   }
  }

  private static int ZoomFade()
  {
   try
   {
    // If reading the value throws, this returns 255, so tags draw fully opaque.
    int bound = GH_Canvas.ZoomFadeMedium;
    return Math.Max(0, Math.Min(255, bound));
   }
   catch // degrade to full opacity, reported once
   {
    if (!_fadeUnavailableReported)
    {
     _fadeUnavailableReported = true;
     CybeBexDiagnostics.Report("gh_tag_fade_unavailable", "GH_Canvas.ZoomFadeMedium is unavailable on this Rhino build; object labels draw at full opacity at every zoom", RavenLogLevel.Warn, null, null);
    }
    return 255;
   }
  }

  /// <summary>
  /// Scales only the alpha and keeps RGB. For example, alpha 210 with fade 128 becomes 105.
  /// </summary>
  private static Color Fade(Color color, int fade) => Color.FromArgb(color.A * fade / 255, color);

  /// <summary>Conservative visible rectangle in canvas coordinates.</summary>
  private static RectangleF VisibleRegion(GH_Canvas canvas)
  {
   try
   {
    var vp = canvas.Viewport;
    float zoom = Math.Max(0.001f, vp.Zoom);
    // The rectangle is centred on the viewport midpoint and sized as the client size divided by
    // zoom. For example, an 800×600 client at zoom 2 covers 400×300 canvas units.
    float halfW = canvas.ClientSize.Width / (2f * zoom);
    float halfH = canvas.ClientSize.Height / (2f * zoom);
    return new RectangleF(vp.MidPoint.X - halfW, vp.MidPoint.Y - halfH, halfW * 2f, halfH * 2f);
   }
   catch
   {
    // If the viewport throws, a huge rectangle is returned so nothing is culled. The quarter and
    // half bounds keep the edge sums from overflowing.
    return new RectangleF(float.MinValue / 4, float.MinValue / 4, float.MaxValue / 2, float.MaxValue / 2);
   }
  }

  /// <summary>Rounded-rectangle badge centred above the component. Returns the chip's
  /// rectangle (canvas coordinates).</summary>
  private static RectangleF DrawTag(Graphics graphics, string text, RectangleF componentBounds,
   Font font, Brush textBrush, Brush fillBrush, Pen borderPen)
  {
   SizeF textSize = graphics.MeasureString(text, font);
   // The chip is centred horizontally over the component. Its bottom sits 4 units above the
   // component's top, and its fixed sizes are not scaled by zoom.
   var chip = new RectangleF(componentBounds.Left + (componentBounds.Width - textSize.Width) / 2f - 5f,
    componentBounds.Top - textSize.Height - 7f, textSize.Width + 10f, textSize.Height + 3f);
   using (GraphicsPath path = MakeRoundedRect(chip, 4f))
   {
    graphics.FillPath(fillBrush, path);
    graphics.DrawPath(borderPen, path);
    graphics.DrawString(text, font, textBrush, chip.Left + 5f, chip.Top + 1f);
    return chip;
   }
  }

  private static void DrawOutline(Graphics g, RectangleF bounds, Pen edgePen, SolidBrush haloBrush)
  {
   using (GraphicsPath path = MakeRoundedRect(bounds, Radius))
   {
    RectangleF haloBounds = bounds;
    haloBounds.Inflate(HaloWidth, HaloWidth);
    // The halo's corner radius grows by the same amount as the inflation, so its corners stay
    // concentric with the outline.
    using (GraphicsPath haloPath = MakeRoundedRect(haloBounds, Radius + HaloWidth))
    using (var region = new Region(haloPath))
    {
     region.Exclude(path); // faint halo outside the component only
     g.FillRegion(haloBrush, region);
    }
    g.DrawPath(edgePen, path); // edged ring: the component's full outline, crisp
   }
  }

  private static GraphicsPath MakeRoundedRect(RectangleF rect, float radius)
  {
   var path = new GraphicsPath();
   // Non-positive sizes return an empty path. The caller owns and disposes the path.
   if (rect.Width <= 0f || rect.Height <= 0f) return path;
   // The radius is clamped to half the shorter side. For example, a 6×20 rectangle with radius 3.5
   // uses r = 3.
   float r = Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2f);
   if (r <= 0f) { path.AddRectangle(rect); path.CloseFigure(); return path; }
   float d = r * 2f;
   var arc = new RectangleF(rect.X, rect.Y, d, d);
   // Adds four quarter arcs clockwise from the top-left corner, each shifted corner by corner.
   path.AddArc(arc, 180f, 90f);
   arc.X = rect.Right - d;
   path.AddArc(arc, 270f, 90f);
   arc.Y = rect.Bottom - d;
   path.AddArc(arc, 0f, 90f);
   arc.X = rect.Left;
   path.AddArc(arc, 90f, 90f);
   path.CloseFigure();
   return path;
  }
 }
}
