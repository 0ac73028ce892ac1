/*
 * Draws a bitmap either scaled to fit the control or at a stored zoom around a center point given
 * in image pixels, and turns wheel, drag and double-click input into changes of that zoom and
 * center. Painting, ZoomAt and the drag handlers share one mapping: screen point equals control
 * middle plus (image point minus center) times zoom. While fit is true, zoom is ignored and center
 * is reset to the image middle on every paint, so leaving fit goes through ZoomAt to keep the view
 * in place. Changed fires after image, zoom or fit changes but not while dragging.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Garrario {
    sealed class ImageCanvas : Control {
        public Bitmap img;
        public bool fit = true;
        public float zoom = 1f;
        public PointF center;
        public bool dark;
        public bool playBadge;
        public string empty = "";
        public event Action Changed;
        public event Action Clicked;
        Point drag; bool dragging; PointF dragCenter;

        public ImageCanvas() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public float FitZoom {
            get {
                if(img==null) return 1f;
                // The smaller of the two ratios keeps the whole image visible, and Math.Max(1,…)
                // keeps the available size positive when the control is tiny.
                float z=Math.Min((float)Math.Max(1,Width-T.D(16))/img.Width,(float)Math.Max(1,Height-T.D(16))/img.Height);
                if(noUpscale) z=Math.Min(z,1f);
                // Images no larger than 64×64 are fitted at no more than 2x.
                if(img.Width<=64&&img.Height<=64) z=Math.Min(z,2f);
                return z;
            }
        }
        public bool noUpscale;

        public void SetImage(Bitmap b, bool keepView) {
            img=b;
            // keepView keeps the current zoom and center only when a new image is given; a null
            // image always resets to fit.
            if(!keepView||b==null) { fit=true; center=b==null?PointF.Empty:new PointF(b.Width/2f,b.Height/2f); }
            Invalidate();
            if(Changed!=null) Changed();
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g=e.Graphics; g.Clear(BackColor);
            if(img==null) {
                if(empty.Length>0) TextRenderer.DrawText(g,empty,T.Body,ClientRectangle,dark?Color.FromArgb(160,160,170):T.Sub,
                    TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.WordBreak);
                return;
            }
            float z=fit?FitZoom:zoom;
            if(fit) center=new PointF(img.Width/2f,img.Height/2f);
            float dw=img.Width*z,dh=img.Height*z;
            float ox=Width/2f-center.X*z,oy=Height/2f-center.Y*z;
            // Nearest-neighbour is used from 3x up so enlarged pixels stay sharp edged; bilinear
            // is used below that.
            g.InterpolationMode=z<1?InterpolationMode.HighQualityBilinear:(z>=3?InterpolationMode.NearestNeighbor:InterpolationMode.HighQualityBilinear);
            g.PixelOffsetMode=PixelOffsetMode.Half;
            try { g.DrawImage(img,ox,oy,dw,dh); } catch {}
            if(playBadge) {
                int r=T.D(64); var rc=new Rectangle(Width/2-r/2,Height/2-r/2,r,r);
                g.SmoothingMode=SmoothingMode.AntiAlias;
                using(var b=new SolidBrush(Color.FromArgb(160,0,0,0))) g.FillEllipse(b,rc);
                g.FillPolygon(Brushes.White,new[]{new PointF(rc.X+r*0.40f,rc.Y+r*0.30f),new PointF(rc.X+r*0.40f,rc.Y+r*0.70f),new PointF(rc.X+r*0.72f,rc.Y+r*0.50f)});
            }
        }

        public void ZoomAt(float factor, Point at) {
            if(img==null) return;
            float z0=fit?FitZoom:zoom;
            if(fit) center=new PointF(img.Width/2f,img.Height/2f);
            float z1=Math.Max(0.02f,Math.Min(40f,z0*factor));
            // The pointer is turned into an image point at the old zoom, and the new center keeps
            // that point under the pointer: width 400, pointer x 300, center.X 100, z0 1 gives
            // image x 200; with z1 2, center.X becomes 200−100/2=150.
            float cx=center.X+(at.X-Width/2f)/z0, cy=center.Y+(at.Y-Height/2f)/z0;
            center=new PointF(cx-(at.X-Width/2f)/z1, cy-(at.Y-Height/2f)/z1);
            zoom=z1; fit=false; Invalidate();
            if(Changed!=null) Changed();
        }
        /// <summary>
        /// Multiplying by 1 over the current zoom yields zoom 1, one image pixel per screen pixel,
        /// anchored at the pointer.
        /// </summary>
        public void Actual(Point at) { if(img!=null) ZoomAt(1f/(fit?FitZoom:zoom),at); }
        public void FitNow() { fit=true; Invalidate(); if(Changed!=null) Changed(); }

        protected override void OnMouseWheel(MouseEventArgs e) {
            // In dark mode the wheel always zooms; otherwise Ctrl must be held.
            if(dark || (Control.ModifierKeys & Keys.Control)!=0)
                ZoomAt(e.Delta>0?1.2f:1f/1.2f,e.Location);
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            Focus();
            // Panning starts only outside fit mode, because fit mode overwrites center on every
            // paint.
            if(e.Button==MouseButtons.Left && img!=null && !fit) { dragging=true; drag=e.Location; dragCenter=center; Cursor=Cursors.SizeAll; }
            base.OnMouseDown(e);
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            // The screen offset is divided by zoom to move center in image pixels, measured from
            // the press point rather than the last move.
            if(dragging) { float z=zoom; center=new PointF(dragCenter.X-(e.X-drag.X)/z, dragCenter.Y-(e.Y-drag.Y)/z); Invalidate(); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            // Moving more than 4 pixels (horizontal plus vertical) counts as a drag and suppresses
            // Clicked; without a drag, any left release counts as a click.
            bool moved=dragging && (Math.Abs(e.X-drag.X)+Math.Abs(e.Y-drag.Y)>4);
            dragging=false; Cursor=Cursors.Default;
            if(!moved && e.Button==MouseButtons.Left && Clicked!=null) Clicked();
            base.OnMouseUp(e);
        }
        protected override void OnMouseDoubleClick(MouseEventArgs e) {
            // Double-click toggles between fit and actual size only in dark mode.
            if(!dark) return;
            if(fit) Actual(e.Location); else FitNow();
        }
    }
}
