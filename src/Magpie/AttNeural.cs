/*
 * Attributes for neural-machine components that extend the body downward to make room for three
 * small dots and a status caption. Layout sets the dot rectangles and the text anchor, and builds
 * the caption from the machine's iteration count and its loss to two significant digits. Render
 * draws the dots only while the component is live and only above zoom 0.7, and draws the caption
 * only above zoom 1.2. The caption is fixed when layout runs, so it shows the machine's state as
 * of the last layout.
 */
using Grasshopper.Kernel.Attributes;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Magpie.AbstractMachines;
using System;
using System.Drawing;
using System.Linq;

namespace Magpie
{
    public class AttNeural<T> : GH_ComponentAttributes
        where T : INeuralMachine
    {
        private static readonly SizeF size = new SizeF(3, 3);
        private static readonly SolidBrush BulletColor = new SolidBrush(Color.FromArgb(118, 0, 0, 0));
        public AttNeural(NeuralComponents<T> component) : base(component)
        {
            comp = component;
        }

        private NeuralComponents<T> comp;
        private INeuralMachine machine;
        private float shift;
        private RectangleF[] bullets;
        private PointF textpoint;
        private string text;

        protected override void Layout()
        {
            base.Layout();
            RectangleF rec0 = Bounds;
            // With a dot size of 3 this adds 3 * 3 + 3 = 12 units to the height.
            rec0.Height += 3 * size.Width + 3;
            Bounds = rec0;
            PointF startpoint = new PointF(rec0.Left + 5, rec0.Bottom - 3 * size.Width - 3);
            // The lambda changes the captured startpoint, and ToArray runs it right away, so the
            // dots sit at Left + 10, + 15 and + 20 before the text position is taken from the same
            // point at Left + 25.
            bullets = Enumerable.Range(0, 3)
                .Select(i =>
                {
                    startpoint.X += 5f;
                    return new RectangleF(startpoint, size);
                }).ToArray();
            startpoint.X += 5;
            // Moves the text anchor down to the vertical centre of the dots.
            startpoint.Y += size.Height / 2;
            this.textpoint = startpoint;
            machine = comp.Machine;
            text = machine is null ? "" : $"{machine.Iteration} <{machine.Loss:g2}>";
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);
            if (channel != GH_CanvasChannel.Objects || canvas.Viewport.Zoom <= 0.7f)
                return;
            if (comp.IsLive)
                foreach (var bullet in bullets)
                    graphics.FillEllipse(BulletColor, bullet);
            if (canvas.Viewport.Zoom <= 1.2f)
                return;
            // Half a line height of the small font is subtracted and the width zeroed, so the
            // caption is centred vertically on textpoint without moving sideways.
            SizeF mstring = graphics.MeasureString("0", GH_FontServer.Small);
            mstring.Height /= 2;
            mstring.Width = 0;
            graphics.DrawString(text,
                GH_FontServer.Small,
                BulletColor,
                textpoint - mstring);
        }
    }
}
