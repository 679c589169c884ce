// Stands in for the D3 engine's shared-memory frame viewer (a WinForms control that paints the frames the D3
// engine writes to a named shared-memory buffer; the renderer cannot be had here). Plain stand-in: it keeps the
// settings the desk sets and paints only its background colour and the name of the buffer it would read.
using System.Drawing;
using System.Windows.Forms;

namespace Lanrilin.Magma.Playout.ControlRead
{
    public class D3dSharedBufferViewer : Control
    {
        public enum D3DZoomMode { FitToWindow, Proportional }
        public enum BlendBackgroundTypes { None, Color, Bitmap }
        [System.Flags]
        public enum SafeAreas { None = 0, SafeArea4by3 = 1, SafeArea16by9 = 2 }
        public enum ViewModes { Normal, MonoChannel }
        public enum UpdateModes { Timer, Manual }

        public string ShareName { get; set; }
        public int RefreshRate { get; set; }
        public Color SafeArea16by9Color { get; set; }
        public Color SafeArea4by3Color { get; set; }
        public bool InvertFields { get; set; }
        public bool InvertComponents { get; set; }
        public float AspectRatio { get; set; }
        public D3DZoomMode ZoomMode { get; set; }
        public bool CenterInWindow { get; set; }
        public bool BilinearFiltering { get; set; }
        public float ZoomFactor { get; set; }
        public bool LimitToTopField { get; set; }
        public Bitmap BlendBackgroundBitmap { get; set; }
        public Color BlendBackgroundColor { get; set; } = Color.Black;
        public BlendBackgroundTypes BlendBackgroundType { get; set; }
        public SafeAreas SafeAreaToDraw { get; set; }
        public ViewModes ViewMode { get; set; }
        public Color MonoChannelColor { get; set; }
        public float GamutCheckThreshold { get; set; }
        public UpdateModes UpdateMode { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BlendBackgroundColor);
            TextRenderer.DrawText(e.Graphics, ShareName ?? string.Empty, Font, ClientRectangle, Color.Gray);
        }
    }
}
