/*
 * Grasshopper component attributes that add a clickable button strip above the component body.
 * Layout grows the bounds upward by the button height plus a gap and keeps both the original and
 * the enlarged rectangles. Render draws the normal component inside the original rectangle, then
 * puts the enlarged one back and paints a capsule captioned with the owner's ButName. A left press
 * inside the button sets an active flag and captures the mouse, and the matching release clears it
 * and calls the owner's OnReleaseButton. A double click inside the inner body runs the owner's
 * double-click hooks around a solution expiry.
 */
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Gsk = Grasshopper.Kernel;
using Gsat = Grasshopper.Kernel.Attributes;
using Magpie.AbstractMachines;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Magpie
{
    public class AttButt : Gsat.GH_ComponentAttributes
    {
        internal class AttMethods
        {
            public static void Addresetdisplay(Gsat.GH_ComponentAttributes att, GH_CanvasChannel channel, Graphics graphics, bool reset)
            {
                if (channel != GH_CanvasChannel.Objects) return;
                PointF poi = att.Pivot;
                poi.Y += 7f;
            }

            public static readonly Font FontRs = new Font(FontFamily.GenericMonospace, 4f);
        }
        public AttButt(GH_SuperComponent owner) : base(owner)
        {
            this.Comp = owner;
        }
        /// <summary>
        /// bound_base is the rectangle the base layout produced; bound_this is that rectangle
        /// stretched upward to include the button, and it is what Bounds reports between renders so
        /// the button area is hit-tested as part of the component.
        /// </summary>
        RectangleF bound_base, bound_this;
        public Rectangle ButtonBounds;
        public bool Reset;
        private GH_SuperComponent Comp;
        private bool m_activate;
        private readonly int buttonGap = 5;
        private readonly int buttonHeight = 22;
        protected override void Layout()
        {
            base.Layout();
            // Worked example: if the base layout gives Y = 100 and Height = 60, then LABELHEIGHT =
            // 27, bound_this becomes Y = 73 and Height = 87, and the button spans Y 73 to 95,
            // leaving a 5-unit gap above the body at 100.
            int LABELHEIGHT = buttonHeight + buttonGap;
            bound_base = Bounds;
            bound_this = bound_base;
            bound_this.Height = bound_base.Height + LABELHEIGHT;
            bound_this.Y -= LABELHEIGHT;

            // Rounded from the enlarged rectangle so the button has the same X and width as the
            // component; only its height and top are then overridden.
            ButtonBounds = Rectangle.Round(bound_this);
            ButtonBounds.Height = buttonHeight;
            ButtonBounds.Y = (int)bound_base.Top - LABELHEIGHT;
            Bounds = bound_this;
        }
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            // Bounds is swapped back to the original rectangle while the base draws, so the
            // standard body and wires are not stretched over the button strip, then restored so
            // selection keeps covering the button.
            Bounds = this.bound_base;
            base.Render(canvas, graphics, channel);
            Bounds = this.bound_this;
            if (channel != GH_CanvasChannel.Objects)
                return;

            // The final argument is the highlight amount: 0 while the button is held and 3
            // otherwise, which gives the pressed look.
            GH_Capsule capsule = GH_Capsule.CreateTextCapsule(ButtonBounds, ButtonBounds, GH_Palette.Black, Comp.ButName, 3, this.m_activate ? 0 : 3);
            capsule.Render(graphics, Selected, Owner.Locked, false);
            // A new capsule is built on every render, so each one is disposed straight after
            // drawing.
            capsule.Dispose();

            AttMethods.Addresetdisplay(this, channel, graphics, Reset);
        }
        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Right clicks and clicks outside the button fall through to the default handling,
            // such as selecting or dragging the component.
            if (e.Button != MouseButtons.Left || !this.ButtonBounds.Contains(new Point((int)e.CanvasX, (int)e.CanvasY)))
            {
                return base.RespondToMouseDown(sender, e);
            }
            this.m_activate = true;
            sender.Refresh();
            // Capturing the mouse routes the matching mouse-up back here even if the pointer
            // leaves the button before release.
            return GH_ObjectResponse.Capture;
        }
        public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Without a press that started on the button, the release belongs to some other
            // interaction and is handed to the base.
            if (!this.m_activate)
            {
                return base.RespondToMouseUp(sender, e);
            }
            this.m_activate = false;
            this.Comp.OnReleaseButton();
            // The owner's callback can change its input parameters, as MachineTunerComponent does,
            // so the layout is expired before the canvas is redrawn.
            this.ExpireLayout();
            sender.Refresh();
            return GH_ObjectResponse.Release;
        }

        public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Only double clicks on the component body reach the owner's hooks; the button strip
            // and everything else get the default response.
            if (!m_innerBounds.Contains(e.CanvasLocation))
            {
                return base.RespondToMouseDoubleClick(sender, e);
            }
            // Order matters: the owner's pre-hook runs, the canvas redraws, the solution is
            // expired and recomputed, and only then does AfterDoubleClick run.
            this.Comp.OnDoubleClick(); sender.Refresh(); this.Comp.ExpireSolution(true); this.Comp.AfterDoubleClick();
            return GH_ObjectResponse.Release;
        }
    }
}
