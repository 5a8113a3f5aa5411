#if !EXECUTABLE

namespace CybeBex
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    using System.Net.Http;
    using System.Runtime.Versioning;
    using System.Text;
    using System.Security.Cryptography;

    // ======================
    // Small UI helper controls
    // ======================
    sealed class ImageSketchButton : Eto.Forms.Drawable
    {
        readonly ImageSketchPaintGuard _paint = new();
        readonly string _icon;
        readonly Eto.Drawing.Color? _swatch;
        bool _hover, _pressed, _selected;
        public bool Selected { get => _selected; set { _selected = value; Invalidate(); } }
        public event EventHandler Click;
        public ImageSketchButton(string icon, string tooltip, Eto.Drawing.Color? swatch = null)
        {
            _icon = icon;
            _swatch = swatch;
            ToolTip = tooltip;
            CanFocus = true;
            Size = new Eto.Drawing.Size(28, 28);
            Cursor = Eto.Forms.Cursors.Pointer;
            MouseEnter += (_, __) => { _hover = true; Invalidate(); };
            MouseLeave += (_, __) => { _hover = false; _pressed = false; Invalidate(); };
            MouseDown += (_, e) =>
            {
                if (!Enabled || e.Buttons != Eto.Forms.MouseButtons.Primary) return;
                _pressed = true;
                Focus();
                e.Handled = true;
                Invalidate();
            };
            MouseUp += (_, e) =>
            {
                bool inside = _pressed && Enabled && new Eto.Drawing.RectangleF(0, 0, Width, Height).Contains(e.Location);
                _pressed = false;
                e.Handled = true;
                Invalidate();
                if (inside) Click?.Invoke(this, EventArgs.Empty);
            };
            KeyDown += (_, e) =>
            {
                if (!Enabled || e.Key != Eto.Forms.Keys.Enter && e.Key != Eto.Forms.Keys.Space) return;
                e.Handled = true;
                Click?.Invoke(this, EventArgs.Empty);
            };
            GotFocus += (_, __) => Invalidate();
            LostFocus += (_, __) => { _pressed = false; Invalidate(); };
            EnabledChanged += (_, __) => Invalidate();
            Paint += (_, e) => _paint.Run(() => OnPaint(e.Graphics), ex => Rhino.RhinoApp.WriteLine("Image sketch icon paint failed: " + ex));
        }
        void OnPaint(Eto.Drawing.Graphics g)
        {
            g.AntiAlias = true;
            var accent = Eto.Drawing.SystemColors.ControlText;
            var ink = Eto.Drawing.Color.FromArgb(accent.Rb, accent.Gb, accent.Bb, Enabled ? 255 : 70);
            g.FillRectangle(Eto.Drawing.SystemColors.Control, 0, 0, Width, Height);
            if (Enabled && (_hover || _pressed || HasFocus)) g.FillRectangle(Eto.Drawing.Color.FromArgb(accent.Rb, accent.Gb, accent.Bb, _pressed ? 26 : 14), 0, 0, Width, Height);
            if (_swatch != null)
            {
                g.FillEllipse(_swatch.Value, 6, 6, 16, 16);
                using (var outlinePen = new Eto.Drawing.Pen(Eto.Drawing.Color.FromArgb(accent.Rb, accent.Gb, accent.Bb, 50), .75f))
                {
                    g.DrawEllipse(outlinePen, 6, 6, 16, 16);
                    if (_selected)
                    {
                        using var pen = new Eto.Drawing.Pen(accent, 1.5f);
                        g.DrawEllipse(pen, 2.5f, 2.5f, 23f, 23f);
                    }
                }
                return;
            }
            if (_icon == "move")
            {
                for (int r = 0; r < 3; r++) for (int c = 0; c < 2; c++) g.FillEllipse(ink, 10 + c * 5, 8 + r * 5, 2, 2);
                return;
            }
            float X(float x) => _icon == "redo" ? 28 - x : x;
            using var p = new Eto.Drawing.Pen(ink, 1.65f) { LineCap = Eto.Drawing.PenLineCap.Round, LineJoin = Eto.Drawing.PenLineJoin.Round };
            // A compact inline vector curve; no external icon asset is required.
            g.DrawLine(p, X(11), 6, X(6), 11);
            g.DrawLine(p, X(6), 11, X(11), 16);
            g.DrawLine(p, X(6), 11, X(16), 11);
            g.DrawArc(p, _icon == "redo" ? 6 : 10, 11, 12, 12, -90, _icon == "redo" ? -180 : 180);
            g.DrawLine(p, X(16), 23, X(13), 23);
        }
    }

    sealed class ImageSketchDialog : Eto.Forms.Dialog<bool>
    {
        public string OutputPath { get; private set; }
        public string DrawingId { get; private set; }
        readonly Eto.Drawing.Bitmap _original;
        readonly ImageSketch _sketch;
        readonly Eto.Forms.Drawable _canvas;
        readonly Stack<ImageStroke> _redo = new();
        readonly ImageSketchButton _undoButton, _redoButton;
        readonly Eto.Forms.Label _error;
        readonly string _workspace;
        ImageStroke _current;
        string _color = ImageFiles.Colors[0];
        bool _changed;
        bool _disposing;
        readonly ImageSketchPaintGuard _paint = new();
        public ImageSketchDialog(string workspace, string input, string drawing, Eto.Forms.Window owner)
        {
            _workspace = workspace;
            _sketch = ImageFiles.Load(workspace, input, drawing);
            string path = ImageFiles.Resolve(workspace, _sketch.Original);
            if (new FileInfo(path).Length > 25L * 1024L * 1024L) throw new InvalidDataException("Images up to 25 MB can be drawn on.");
            _original = new Eto.Drawing.Bitmap(path);
            if (_original.Width <= 0 || _original.Height <= 0 || (long)_original.Width * _original.Height > 32_000_000L)
            {
                _original.Dispose();
                throw new InvalidDataException("Images up to 32 megapixels can be drawn on.");
            }

            Title = "Draw on image";
            WindowStyle = Eto.Forms.WindowStyle.None;
            Resizable = false;
            var screen = owner.Screen.WorkingArea;
            double scale = Math.Min(Math.Max(1, Math.Max(322d / _original.Width, 104d / _original.Height)), Math.Min((screen.Width - 32) / _original.Width, (screen.Height - 32 - 48) / _original.Height));
            var imageSize = new Eto.Drawing.Size(Math.Max(1, (int)Math.Round(_original.Width * scale)), Math.Max(1, (int)Math.Round(_original.Height * scale)));
            ClientSize = new Eto.Drawing.Size(imageSize.Width, imageSize.Height + 48);
            Padding = 0;
            _canvas = new Eto.Forms.Drawable { Size = imageSize, Cursor = Eto.Forms.Cursors.Crosshair, BackgroundColor = Eto.Drawing.Color.FromRgb(0x303030), CanFocus = true };
            var cancel = new Eto.Forms.Button { Text = "Cancel" };
            var done = new Eto.Forms.Button { Text = "Done" };
            AbortButton = cancel;
            DefaultButton = done;
            var move = new ImageSketchButton("move", "Move toolbar to the other edge");
            cancel.Click += (_, __) => Close(false);
            done.Click += (_, __) => Done();
            _undoButton = new ImageSketchButton("undo", "Undo stroke (Ctrl/Cmd+Z)");
            _redoButton = new ImageSketchButton("redo", "Redo stroke (Ctrl/Cmd+Shift+Z)");
            _undoButton.Click += (_, __) => Undo();
            _redoButton.Click += (_, __) => Redo();

            var colors = new Eto.Forms.StackLayout { Orientation = Eto.Forms.Orientation.Horizontal, Spacing = 4 };
            void Update() { for (int i = 0; i < ImageFiles.Colors.Length; i++) ((ImageSketchButton)colors.Items[i].Control).Selected = ImageFiles.Colors[i] == _color; }
            foreach (var value in ImageFiles.Colors)
            {
                string name = value == ImageFiles.Colors[0] ? "Red" : value == ImageFiles.Colors[1] ? "White" : "Black";
                var b = new ImageSketchButton("color", name + " pen", Eto.Drawing.Color.Parse(value));
                b.Click += (_, __) => { CommitStroke(); _color = value; Update(); _canvas.Focus(); };
                colors.Items.Add(b);
            }
            Update();
            var toolbar = new Eto.Forms.Panel { BackgroundColor = Eto.Drawing.SystemColors.Control, Padding = new Eto.Drawing.Padding(6), Content = new Eto.Forms.StackLayout { Orientation = Eto.Forms.Orientation.Horizontal, Spacing = 6, Items = { colors, _undoButton, _redoButton, move } } };
            var content = new Eto.Forms.PixelLayout();
            content.Add(_canvas, 0, 0);
            int toolbarX = Math.Max(0, (imageSize.Width - 206) / 2), toolbarTop = Math.Min(12, Math.Max(0, imageSize.Height - 40));
            bool atTop = true;
            content.Add(toolbar, toolbarX, toolbarTop);
            move.Click += (_, __) => { CommitStroke(); atTop = !atTop; content.Move(toolbar, toolbarX, atTop ? toolbarTop : Math.Max(0, imageSize.Height - 52)); _canvas.Focus(); };

            _error = new Eto.Forms.Label { TextColor = Eto.Drawing.Colors.Red, BackgroundColor = Eto.Drawing.SystemColors.Control, Visible = false };
            content.Add(_error, 12, Math.Max(0, imageSize.Height - 32));
            var footer = new Eto.Forms.Panel { Height = 48, Padding = new Eto.Drawing.Padding(12, 8), Content = new Eto.Forms.StackLayout { Orientation = Eto.Forms.Orientation.Horizontal, Spacing = 8, VerticalContentAlignment = Eto.Forms.VerticalAlignment.Center, Items = { new Eto.Forms.StackLayoutItem(null, true), cancel, done } } };
            content.Size = imageSize;
            Content = new Eto.Forms.TableLayout { Spacing = Eto.Drawing.Size.Empty, Rows={ new Eto.Forms.TableRow(content), new Eto.Forms.TableRow(footer) } };
            _canvas.Paint += OnCanvasPaint;
            _canvas.SizeChanged += (_, __) => { CommitStroke(); _canvas.Invalidate(); };
            _canvas.MouseDown += OnMouseDown;
            _canvas.MouseMove += OnMouseMove;
            _canvas.MouseUp += (_, e) => { CommitStroke(); e.Handled = true; };
            _canvas.MouseLeave += (_, __) => CommitStroke();
            _canvas.LostFocus += (_, __) => CommitStroke();
            KeyDown += OnKeyDown;
            UpdateHistory();
        }

        void OnCanvasPaint(object sender, Eto.Forms.PaintEventArgs e)
        {
            if (_disposing) return;
            _paint.Run(() => OnPaint(e.Graphics, DrawRect()), ex =>
            {
                Rhino.RhinoApp.WriteLine("Image sketch paint failed: " + ex);
                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    if (_disposing) return;
                    Error("Could not display the drawing. Cancel and reopen the image.");
                });
            });
        }
        Eto.Drawing.RectangleF DrawRect()
        {
            float scale = Math.Min((float)_canvas.Width / _original.Width, (float)_canvas.Height / _original.Height);
            float w = _original.Width * scale, h = _original.Height * scale;
            return new Eto.Drawing.RectangleF((_canvas.Width - w) / 2, (_canvas.Height - h) / 2, w, h);
        }
        SketchPoint ToSketch(Eto.Drawing.PointF p)
        {
            var r = DrawRect();
            return new SketchPoint(Math.Max(0, Math.Min(1, (p.X - r.X) / Math.Max(1, r.Width))), Math.Max(0, Math.Min(1, (p.Y - r.Y) / Math.Max(1, r.Height))));
        }
        void OnPaint(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r)
        {
            if (r.Width <= 0 || r.Height <= 0) return;
            g.AntiAlias = true;
            g.DrawImage(_original, r);
            foreach (var s in _sketch.Strokes) Draw(g, r, s);
            if (_current != null) Draw(g, r, _current);
        }
        static void Draw(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, ImageStroke s)
        {
            if (s.Points.Count == 0) return;
            var color = Eto.Drawing.Color.Parse(s.Color);
            float width = Math.Min(r.Width, r.Height) * .004f;
            using var pen = new Eto.Drawing.Pen(color, width) { LineCap=Eto.Drawing.PenLineCap.Round };
            var a = ToCanvas(s.Points[0], r); g.FillEllipse(color, a.X-width/2, a.Y-width/2, width, width);
            for (int i=1;i<s.Points.Count;i++) g.DrawLine(pen, ToCanvas(s.Points[i-1],r), ToCanvas(s.Points[i],r));
        }
        void CommitStroke()
        {
            if (_current == null) return;
            _sketch.Strokes.Add(_current); _current = null; _redo.Clear(); _changed = true; UpdateHistory();
        }
        void Undo()
        {
            CommitStroke();
            if (_sketch.Strokes.Count == 0) return;
            _redo.Push(_sketch.Strokes.Last()); _sketch.Strokes.RemoveAt(_sketch.Strokes.Count - 1);
            _changed = true; UpdateHistory();
        }
        void Redo()
        {
            CommitStroke();
            if (_redo.Count == 0) return;
            _sketch.Strokes.Add(_redo.Pop()); _changed = true; UpdateHistory();
        }
        void UpdateHistory()
        {
            _undoButton.Enabled = _sketch.Strokes.Count > 0;
            _redoButton.Enabled = _redo.Count > 0;
            _canvas.Invalidate();
        }
        void Done()
        {
            CommitStroke();
            if (!_changed) { Close(false); return; }
            if (_sketch.Strokes.Count == 0) { OutputPath = _sketch.Original; Close(true); return; }
            string imagePath = null, drawingPath = null;
            try
            {
                string body = JsonSerializer.Serialize(_sketch);
                if (Encoding.UTF8.GetByteCount(body) > 8_388_608) throw new InvalidDataException("This drawing is too large. Undo some strokes before saving.");
                string output = ImageFiles.NewPath("drawing");
                imagePath = ImageFiles.Resolve(_workspace, output);
                Directory.CreateDirectory(Path.GetDirectoryName(imagePath));
                using (var bitmap = new Eto.Drawing.Bitmap(_original.Width, _original.Height, Eto.Drawing.PixelFormat.Format32bppRgba))
                {
                    using (var g = new Eto.Drawing.Graphics(bitmap)) { g.Clear(Eto.Drawing.Colors.Transparent); OnPaint(g, new Eto.Drawing.RectangleF(0, 0, _original.Width, _original.Height)); }
                    bitmap.Save(imagePath, Eto.Drawing.ImageFormat.Png);
                }
                string id = Guid.NewGuid().ToString("N");
                drawingPath = ImageFiles.DrawingPath(_workspace, id);
                File.WriteAllText(drawingPath, body);
                OutputPath = output; DrawingId = id; Close(true);
            }
            catch (Exception ex) { DeleteFile(imagePath); DeleteFile(drawingPath); Error("Could not save. Your drawing is still here."); _error.ToolTip = ex.Message; }
        }
        void Error(string text) { _error.Text = text; _error.Visible = true; }
        static void DeleteFile(string path) { try { if (path != null && File.Exists(path)) File.Delete(path); } catch { } }
        protected override void Dispose(bool disposing)
        {
            if (_disposing) return;
            if (!disposing) { base.Dispose(false); return; }
            _disposing = true;
            _canvas.Paint -= OnCanvasPaint;
            try { base.Dispose(true); }
            finally { _original.Dispose(); }
        }
        void OnMouseDown(object sender, Eto.Forms.MouseEventArgs e)
        {
            if (e.Buttons != Eto.Forms.MouseButtons.Primary || !DrawRect().Contains(e.Location)) return;
            CommitStroke();
            if (_sketch.Strokes.Count >= 10000) { Error("This drawing has reached the stroke limit."); return; }
            _canvas.Focus(); _current = new ImageStroke(_color, new List<SketchPoint>{ToSketch(e.Location)}); e.Handled=true; _canvas.Invalidate();
        }
        void OnMouseMove(object sender, Eto.Forms.MouseEventArgs e)
        {
            if (_current == null) return;
            if ((e.Buttons & Eto.Forms.MouseButtons.Primary) == 0) { CommitStroke(); return; }
            if (!DrawRect().Contains(e.Location)) { CommitStroke(); return; }
            var next = ToSketch(e.Location); var last = _current.Points.Last();
            if (Math.Abs(last.X-next.X)+Math.Abs(last.Y-next.Y)<.0005f) return;
            if (_current.Points.Count >= 100000) { CommitStroke(); return; }
            _current.Points.Add(next); _canvas.Invalidate(); e.Handled=true;
        }
        void OnKeyDown(object sender, Eto.Forms.KeyEventArgs e)
        {
            if (e.Handled) return;
            var modifiers = e.Modifiers & (Eto.Forms.Keys.Application | Eto.Forms.Keys.Control);
            if (modifiers == 0) return;
            if (e.Key == Eto.Forms.Keys.Z)
            {
                if ((e.Modifiers & Eto.Forms.Keys.Shift) != 0) Redo(); else Undo();
                e.Handled = true;
                return;
            }
            if (e.Key == Eto.Forms.Keys.Y) { Redo(); e.Handled = true; }
        }
        static Eto.Drawing.PointF ToCanvas(SketchPoint p, Eto.Drawing.RectangleF r) => new(r.X + p.X*r.Width, r.Y + p.Y*r.Height);

    }

    sealed class ImageSketchPaintGuard
    {
        bool _failed;
        public void Run(Action paint, Action<Exception> report)
        {
            if (_failed) return;
            try { paint(); }
            catch (Exception ex)
            {
                _failed = true;
                try { report(ex); } catch { }
            }
        }
    }

}
#endif
