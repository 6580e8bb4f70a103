/*
 * Shows one video frame from a query result in a resizable window. The constructor keeps the frame
 * if it is an image, and if it also exposes raw pixels, converts it once into a System.Drawing
 * bitmap. Labels across the top show width, height, the bitmap's pixel format and the frame
 * timestamp, with placeholder text when the frame or bitmap is missing. Painting scales the bitmap
 * into the area below the labels while keeping its aspect ratio, and resizing forces a repaint.
 * The form disposes the frame image when it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AvigilonDotNet;

namespace DemoApp
{
    /// <summary>
    /// Helper class to illustrate the presence of a query result.
    /// </summary>
    class ImageDisplayForm : Form
    {
        /// <summary>
        /// Null when the frame passed in is not an image; disposed in OnClose_ when present.
        /// </summary>
        private IFrameImage m_frameImage;
        /// <summary>
        /// Null when the frame has no raw pixel access or uses a pixel format
        /// MakeBitmapFromImageRaw does not handle, in which case OnPaint draws only the cleared
        /// background.
        /// </summary>
        private Bitmap m_bitmap;

        public ImageDisplayForm(IFrame frame)
        {
            // The as casts let a frame that is not an image still produce a form showing
            // placeholder labels, rather than throwing.
            m_frameImage = frame as IFrameImage;

            if (m_frameImage != null)
            {
                IFrameImageRaw rawFrame = m_frameImage as IFrameImageRaw;
                if (rawFrame != null)
                {
                    // The conversion runs once here, so OnPaint only scales an existing bitmap.
                    m_bitmap = MakeBitmapFromImageRaw(rawFrame);
                }
            }

            InitializeForm();
        }

        private void InitializeForm()
        {
            Label widthLabel = new Label();
            widthLabel.Location = new Point(10, 10);
            Controls.Add(widthLabel);
            widthLabel.AutoSize = true;
            widthLabel.Text = "Width: " + 
                (m_frameImage != null ? m_frameImage.Size.Width.ToString(): "No Image");
            
            Label heightLabel = new Label();
            heightLabel.Location = new Point(110, 10);
            Controls.Add(heightLabel);
            heightLabel.AutoSize = true;
            heightLabel.Text = "Height: " +
                (m_frameImage != null ? m_frameImage.Size.Height.ToString() : "No Image");

            Label codecLabel = new Label();
            codecLabel.Location = new Point(210, 10);
            Controls.Add(codecLabel);
            codecLabel.AutoSize = true;
            codecLabel.Text = "Pixel Format: " + 
                (m_bitmap!= null ? m_bitmap.PixelFormat.ToString() : "No Bitmap");

            // The date and time come from the frame's timestamp, not the time the form is shown.
            string timestampString; 
            if (m_frameImage != null)
            {
                timestampString = 
                    m_frameImage.Timestamp.ToShortDateString() + 
                    " " +
                    m_frameImage.Timestamp.ToLongTimeString();
            }
            else
            {
                timestampString = "No frame";
            }

            Label timestampLabel = new Label();
            timestampLabel.Location = new Point(410, 10);
            Controls.Add(timestampLabel);
            timestampLabel.AutoSize = true;
            timestampLabel.Text = "Timestamp: " + timestampString;

            Size = new Size(800, 600);
            FormClosing += new FormClosingEventHandler(OnClose_);
            StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Frame Query Result";
            this.FormBorderStyle = FormBorderStyle.Sizable;
        }

        private void OnClose_(object sender, FormClosingEventArgs e)
        {
            if (m_frameImage != null)
            {
                m_frameImage.Dispose();
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            // Invalidates the whole client area so OnPaint recomputes the aspect-fit rectangle for
            // the new size, not just newly exposed strips.
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Clearing first removes the previous image, which may extend beyond the new fitted
            // rectangle.
            e.Graphics.Clear(SystemColors.Control);

            if (m_bitmap != null)
            {
                // The drawing area starts below the label row at y=40, with 10-pixel margins on
                // the left, right and bottom.
                Rectangle bounds = new Rectangle(10, 40, ClientSize.Width - 20, ClientSize.Height - 50);
                float aspectRatio = (float)m_bitmap.Width / (float)m_bitmap.Height;
                float windowAspect = (float)bounds.Width / bounds.Height;

                Rectangle displayRect;
                // For example, a 1920x1080 bitmap (ratio about 1.78) in a 760x510 area (ratio
                // about 1.49) is relatively wider, so its width fills 760 and its height becomes
                // 760/1.78, about 427. The image stays anchored at the top-left corner.
                if (aspectRatio > windowAspect)
                {
                    displayRect = new Rectangle(bounds.X, bounds.Y, bounds.Width, (int)(bounds.Width / aspectRatio));
                }
                else
                {
                    displayRect = new Rectangle(bounds.X, bounds.Y, (int)(bounds.Height * aspectRatio), bounds.Height);
                }

                e.Graphics.DrawImage(m_bitmap, displayRect);
            }
        }

        private Bitmap MakeBitmapFromImageRaw(IFrameImageRaw rawFrame)
        {
            Rectangle bounds = new Rectangle(
                0, 0,
                rawFrame.Size.Width,
                rawFrame.Size.Height);

            // Only gray, 24-bit and 32-bit BGR sources are converted; any other format falls
            // through to the null return.
            switch (rawFrame.DefaultPixelFormat)
            {
                case PixelFormat.PixelFormatGray8:
                    {
                        Bitmap grayBitmap = new Bitmap(
                        rawFrame.Size.Width,
                        rawFrame.Size.Height,
                        System.Drawing.Imaging.PixelFormat.Format8bppIndexed);

                        // The Palette getter returns a copy, so the entries are edited here and
                        // assigned back below; without that step the indexed bitmap keeps its
                        // default colour table.
                        System.Drawing.Imaging.ColorPalette pal = grayBitmap.Palette;

                        for (int i = 0; i < pal.Entries.Length; ++i)
                        {
                            // Entry i maps byte value i to an equal grey level, from 0 (black) to
                            // 255 (white).
                            pal.Entries[i] = Color.FromArgb(i, i, i);
                        }

                        grayBitmap.Palette = pal;

                        System.Drawing.Imaging.BitmapData data = grayBitmap.LockBits(
                            bounds,
                            System.Drawing.Imaging.ImageLockMode.WriteOnly,
                            grayBitmap.PixelFormat);

                        // Passing the locked bitmap's stride makes the returned rows line up with
                        // the bitmap's padded rows, so one block copy fills the buffer.
                        byte[] pixels = rawFrame.GetAsArray(PixelFormat.PixelFormatGray8, (ushort)data.Stride);

                        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
                        // The bits must be unlocked before the bitmap can be drawn.
                        grayBitmap.UnlockBits(data);

                        return grayBitmap;
                    }
                // GDI+ stores Format24bppRgb pixels in memory as blue, green, red, matching Bgr24,
                // so no channel swap is needed.
                case PixelFormat.PixelFormatBgr24:
                    {
                        // First, get the data in a format that .NET considers a bitmap
                        Bitmap bmp = new Bitmap(
                            rawFrame.Size.Width,
                            rawFrame.Size.Height,
                            System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                        System.Drawing.Imaging.BitmapData data = bmp.LockBits(
                            bounds,
                            System.Drawing.Imaging.ImageLockMode.WriteOnly,
                            System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                        byte[] pixels = rawFrame.GetAsArray(
                            PixelFormat.PixelFormatBgr24,
                            (ushort)data.Stride
                            );

                        System.Runtime.InteropServices.Marshal.Copy(
                            pixels,
                            0,
                            data.Scan0,
                            pixels.Length
                            );

                        bmp.UnlockBits(data);

                        return bmp;
                    }
                // Format32bppRgb stores blue, green, red and an ignored fourth byte, matching the
                // Bgr32 layout.
                case PixelFormat.PixelFormatBgr32:
                    {
                        Bitmap bmp = new Bitmap(
                            rawFrame.Size.Width,
                            rawFrame.Size.Height,
                            System.Drawing.Imaging.PixelFormat.Format32bppRgb);

                        System.Drawing.Imaging.BitmapData data = bmp.LockBits(
                            bounds,
                            System.Drawing.Imaging.ImageLockMode.WriteOnly, 
                            System.Drawing.Imaging.PixelFormat.Format32bppRgb);

                        byte[] pixels = rawFrame.GetAsArray(
                            PixelFormat.PixelFormatBgr32,
                            (ushort)data.Stride
                            );

                        System.Runtime.InteropServices.Marshal.Copy(
                            pixels,
                            0,
                            data.Scan0,
                            pixels.Length
                            );

                        bmp.UnlockBits(data);

                        return bmp;
                    }
            }
            // A null result makes the pixel-format label read No Bitmap and leaves the image area
            // empty.
            return null;
        }
    }
}
