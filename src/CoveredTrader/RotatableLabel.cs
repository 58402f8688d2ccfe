/*
 * Label that paints its own text turned RotateAngle degrees about its centre: the origin is moved
 * to the middle and rotated, and the text is drawn centred on it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CoveredTrader
{
    /// <summary>
    /// 依 RotateAngle (度) 旋轉文字的 Label，以控制項中心為旋轉點。
    /// </summary>
    public class RotatableLabel : Label
    {
        public float RotateAngle { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (var brush = new SolidBrush(ForeColor))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                e.Graphics.TranslateTransform(Width / 2f, Height / 2f);
                e.Graphics.RotateTransform(RotateAngle);
                e.Graphics.DrawString(Text, Font, brush, 0, 0, sf);
                // Puts the transform back to identity so later painting on this Graphics is not
                // rotated.
                e.Graphics.ResetTransform();
            }
        }
    }
}
