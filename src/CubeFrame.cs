/*
 * Hosts a Windows Forms window for a 4D puzzle view and connects its input and timer events to a
 * native renderer reached through a pointer and Module1 calls. Run builds the form, a timer and
 * the renderer, hooks handlers onto the form's DrawSurface, then blocks in the message loop. Mouse
 * drags turn the view, and number keys 1 to 3 build a slice mask that Space uses to twist the
 * sticker under the last pointer position. Each timer tick advances the renderer and repaints.
 * SetParameter and Reset write straight into the renderer cast as CMagic120Cell, and Dispose frees
 * it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace Magic120Cell
{
    public partial class CubeFrame : ICube, IDisposable
    {
        private MainFrame m_frame;
        private System.ComponentModel.IContainer m_components;
        private Timer m_timer;
        /// <summary>
        /// Native renderer owned by this object: allocated in Run and freed and nulled in Dispose,
        /// so the render, view and twist calls that take it need Run to have completed.
        /// </summary>
        private unsafe CRenderer* m_renderer;
        /// <summary>
        /// Gates only Redraw; set through EnableRedraw.
        /// </summary>
        private bool m_enableRedraw;
        private bool m_solving;
        private double m_currentAngle;
        /// <summary>
        /// While true, MouseMove skips its Invalidate and leaves repainting to the timer.
        /// </summary>
        private bool m_animating;
        private int m_mouseDownX;
        private int m_mouseDownY;
        private bool m_dragging;
        private int m_mouseLastX;
        private int m_mouseLastY;
        /// <summary>
        /// Bits 0 to 2 follow keys 1 to 3 while they are held.
        /// </summary>
        private int m_slicemask;
        private int m_twistAxis1;
        private int m_twistAxis2;

        public CubeFrame()
        {
            m_solving = false;
            m_enableRedraw = true;
            m_animating = false;
            m_mouseDownX = 0;
            m_mouseDownY = 0;
            m_dragging = false;
            m_mouseLastX = 0;
            m_mouseLastY = 0;
            m_slicemask = 0;
            m_twistAxis1 = -1;
            m_twistAxis2 = -1;
        }

        void DisposeComponents()
        {
            System.ComponentModel.IContainer iContainer = m_components;
            if (iContainer != null)
                iContainer.Dispose();
        }

        unsafe public void Run()
        {
            m_frame = new MainFrame(this);
            m_components = new System.ComponentModel.Container();
            m_timer = new Timer(m_components);
            // At 20 ms the timer ticks about 50 times a second.
            m_timer.Interval = 20;
            m_timer.Tick += new EventHandler(TimerTick);
            m_frame.Load += new EventHandler(FrameLoad);
            m_frame.DrawSurface.Paint += new PaintEventHandler(Paint);
            m_frame.DrawSurface.KeyDown += new KeyEventHandler(KeyDown);
            m_frame.DrawSurface.KeyUp += new KeyEventHandler(KeyUp);
            m_frame.DrawSurface.MouseDown += new MouseEventHandler(MouseDown);
            m_frame.DrawSurface.MouseMove += new MouseEventHandler(MouseMove);
            m_frame.DrawSurface.MouseUp += new MouseEventHandler(MouseUp);
            // Raw memory is allocated first and the renderer built in place; if construction
            // throws, the memory is freed and the exception rethrown.
            CRenderer* cr = (CRenderer*)Module1.@new(1125808u);
            try
            {
                m_renderer = (cr != null) ? Module1.ConstructRenderer(cr) : null;
            }
            catch
            {
                Module1.delete(cr);
                throw;
            }
            // Blocks until the form closes.
            Application.Run(m_frame);
        }

        unsafe protected void Paint(object sender, PaintEventArgs args)
        {
            DoRender(args.Graphics);
        }

        unsafe protected void TimerTick(object sender, EventArgs e)
        {
            // Draws straight to the window handle instead of invalidating; only Reset turns the
            // timer off.
            Module1.AdvanceFrame(m_renderer, false);
            Graphics graph = Graphics.FromHwnd(m_frame.DrawSurface.Handle);
            DoRender(graph);
            graph.Dispose();
        }

        protected void MouseDown(object sender, MouseEventArgs args)
        {
            // The drag threshold in MouseMove is measured from this press point.
            m_mouseDownX = args.X;
            m_mouseDownY = args.Y;
        }

        unsafe protected void MouseMove(object sender, MouseEventArgs args)
        {
            m_frame.DrawSurface.Select();
            // A drag starts once a button is held and the pointer is more than half the system
            // drag size from the press point on either axis; with a drag width of 4, half is 2, so
            // a 3-pixel move starts it.
            if (!m_dragging && args.Button != System.Windows.Forms.MouseButtons.None &&
                (Math.Abs(args.X - m_mouseDownX) > SystemInformation.DragSize.Width / 2 ||
                Math.Abs(args.Y - m_mouseDownY) > SystemInformation.DragSize.Height / 2))
            {
                m_dragging = true;
                m_frame.DrawSurface.Capture = true;
                // Starting from the press point makes the first drag step include all the movement
                // since the press.
                m_mouseLastX = m_mouseDownX;
                m_mouseLastY = m_mouseDownY;
            }
            if (m_dragging)
            {
                PerformDrag(args.X, args.Y, args.Button);
            }
            // Updated even without a drag, so Space picks the sticker under the current pointer.
            m_mouseLastX = args.X;
            m_mouseLastY = args.Y;
            if (!m_animating)
                m_frame.DrawSurface.Invalidate();
        }

        protected void MouseUp(object sender, MouseEventArgs args)
        {
            // Ends the drag only after every button is up, so releasing one of two held buttons
            // keeps dragging.
            if (m_dragging && Control.MouseButtons == System.Windows.Forms.MouseButtons.None)
            {
                m_frame.DrawSurface.Capture = false;
                m_dragging = false;
            }
        }

        unsafe protected void KeyDown(object sender, KeyEventArgs args)
        {
            // Keys 1, 2 and 3 set bits 0, 1 and 2; holding 1 and 3 gives mask 5.
            if (args.KeyCode >= Keys.D1 && args.KeyCode <= Keys.D3)
                m_slicemask |= 1 << (args.KeyCode - Keys.D1);
            else if (args.KeyCode == Keys.Space)
            {
                STwist twist;
                // A negative result means nothing was picked, and the check below skips the twist.
                twist.sticker = Module1.PickSticker(m_renderer, m_mouseLastX, m_mouseLastY);
                // Shift reverses the twist.
                twist.direction = ShiftDown() ? -1 : 1;
                twist.slicemask = m_slicemask;
                // A centre sticker has no axis to turn about.
                if (twist.sticker >= 0 && twist.sticker % 63 != 0)
                    internalRotate(&twist);
            }
        }

        unsafe protected void KeyUp(object sender, KeyEventArgs args)
        {
            // Clears the bit KeyDown set for the same key.
            if (args.KeyCode >= Keys.D1 && args.KeyCode <= Keys.D3)
                m_slicemask &= ~(1 << (args.KeyCode - Keys.D1));
        }

        protected void FrameLoad(object sender, EventArgs e)
        {
            // Starts animation as soon as the form loads, so timer ticks drive the drawing from
            // the start.
            m_animating = true;
            m_timer.Enabled = true;
        }

        // The right button or Ctrl turns the view in 4D, against w instead of z.
        unsafe protected void PerformDrag(int x, int y, System.Windows.Forms.MouseButtons button)
        {
            // Horizontal motion turns axis 0 and vertical motion axis 1 against the chosen axis,
            // at 100 pixels per unit; moving 50 pixels right passes 0.5, and y is inverted because
            // screen y grows downward.
            int axis = (button == System.Windows.Forms.MouseButtons.Right || CtrlDown()) ? 3 : 2;
            Module1.RotateView(m_renderer, 0, axis, (x - m_mouseLastX) / 100.0);
            Module1.RotateView(m_renderer, 1, axis, (m_mouseLastY - y) / 100.0);
        }

        protected void StartDrag()
        {
            m_dragging = true;
            m_frame.DrawSurface.Capture = true;
        }

        protected void FinishDrag()
        {
            m_frame.DrawSurface.Capture = false;
            m_dragging = false;
        }

        protected void Redraw(bool force)
        {
            // force bypasses m_enableRedraw.
            if (force || m_enableRedraw)
                m_frame.DrawSurface.Invalidate();
        }

        unsafe protected void DoRender()
        {
            Graphics g = Graphics.FromHwnd(m_frame.DrawSurface.Handle);
            DoRender(g);
            g.Dispose();
        }

        unsafe protected void DoRender(Graphics g)
        {
            // Renders at the current client size, then presents by swapping buffers onto the
            // Graphics' device context, which is released before the caller uses or disposes the
            // Graphics.
            Rectangle cr = m_frame.DrawSurface.ClientRectangle;
            Module1.RenderScene(m_renderer, cr.Width, cr.Height);
            IntPtr hdc = g.GetHdc();
            Module1.SwapBuffers((HDC__*)hdc.ToPointer());
            g.ReleaseHdc(hdc);
        }

        protected static bool ShiftDown()
        {
            return (Control.ModifierKeys & Keys.Shift) == Keys.Shift;
        }

        protected static bool CtrlDown()
        {
            return (Control.ModifierKeys & Keys.Control) == Keys.Control;
        }

        unsafe public virtual void SetParameter(CubeParameter param, int value)
        {
            switch (param)
            {
                case CubeParameter.CP_DistFactor:
                    {
                        // Squares value / 25, then adds 3.
                        // For example, value 50 gives 2 * 2 + 3 = 7.0, and value 0 gives 3.0.
                        double x = value / 25.0;
                        ((CMagic120Cell*)m_renderer)->dists[0] = x * x + 3.0;
                    }
                    break;
                case CubeParameter.CP_DistFactor4:
                    ((CMagic120Cell*)m_renderer)->dists[1] = value / 25.0 + 1.0;
                    break;
                case CubeParameter.CP_Flash:
                    ((CMagic120Cell*)m_renderer)->dists[2] = value / 100.0;
                    break;
                case CubeParameter.CP_TransitionSpeed:
                    ((CMagic120Cell*)m_renderer)->animspeed = value / 20.0 + 0.1;
                    break;
                case CubeParameter.CP_Colours:
                    ((CMagic120Cell*)m_renderer)->colours_ring = value;
                    break;
                case CubeParameter.CP_ShowDiagnostic:
                    ((CMagic120Cell*)m_renderer)->diagnostic = value == 1;
                    break;
                case CubeParameter.CP_ShowOuterFace:
                    ((CMagic120Cell*)m_renderer)->showOuterFace = value == 1;
                    break;
                case CubeParameter.CP_AutoRotate:
                    ((CMagic120Cell*)m_renderer)->autorotate = value == 1;
                    break;
            }
            // Repaints after every call, even for a parameter no case matches.
            m_frame.DrawSurface.Invalidate();
        }

        unsafe public virtual void Reset()
        {
            // Stops the timer and clears animation, so after a reset, drawing happens through
            // Invalidate until the next twist restarts the timer.
            m_timer.Enabled = false;
            m_animating = false;
            m_twistAxis2 = -1;
            m_twistAxis1 = -1;
            Module1.ResetCube((CMagic120Cell*)m_renderer);
            m_frame.DrawSurface.Invalidate();
        }

        public virtual bool EnableRedraw
        {
            get
            {
                return m_enableRedraw;
            }
            set
            {
                m_enableRedraw = value;
                // Turning redraw on repaints at once; turning it off does not.
                if (value)
                    m_frame.DrawSurface.Invalidate();
            }
        }

        unsafe void internalRotate(STwist* twist)
        {
            m_currentAngle = 0.0;
            // Completes any twist still in progress before beginning the new one, then restarts
            // the timer to animate it.
            Module1.CompleteTwist(m_renderer);
            Module1.BeginTwist((CMagic120Cell*)m_renderer, twist);
            m_animating = true;
            m_timer.Enabled = true;
        }

        unsafe protected virtual void Dispose(bool disposing)
        {
            // The managed container is disposed only on an explicit Dispose, but the native
            // renderer is freed in both cases.
            if (disposing)
            {
                System.ComponentModel.IContainer iContainer = m_components;
                if (iContainer != null)
                    iContainer.Dispose();
            }
            Module1.delete(m_renderer);
            m_renderer = null;
        }

        public void Dispose()
        {
            Dispose(true);
            // Cleanup is finished, so the finalizer need not run.
            GC.SuppressFinalize(this);
        }
    }
}
