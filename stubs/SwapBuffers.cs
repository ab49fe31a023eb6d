// Stand-in for gdi32's SwapBuffers: there is no OpenGL context here, so it draws the back buffer that
// RenderScene filled onto the device context.
using System;
using System.Drawing;
namespace Magic120Cell
{
    public static unsafe partial class Module1
    {
        public static void SwapBuffers(HDC__* hdc)
        {
            using (Graphics g = Graphics.FromHdc((IntPtr)hdc))
                g.DrawImageUnscaled(s_back, 0, 0);
        }
    }
}
