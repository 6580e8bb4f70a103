/*
 * A Panel that paints itself during WM_PAINT with optimized double buffering, repaints on resize
 * and accepts transparent back colours.
 */
using System.Windows.Forms;

namespace DalviMex
{
    class MyPanel : Panel
    {
        public MyPanel()
        {

            SetStyle(ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw
                | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
        }
    }
}
