using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;


namespace proxyServer
{
    class StreamingUtils
    {

        public static Bitmap ConvertYUV2RGB(byte[] YUVFrame, int width, int height)
        {
            int sz = width * height;
            int u2 = sz + (sz / 4);
            byte[] RGBFrame = new byte[sz * 3];
            int r = 0, g = 1, b = 2;
            for (int j = 0; j < height; j++)
            {
                int l = j * width;
                int w = (j / 2) * (width / 2);
                int v3 = sz + w;
                int u3 = u2 + w;
                for (int i = 0; i < width; i++)
                {
                    int y = l + i;
                    int v = v3 + (i / 2);
                    int u = u3 + (i / 2);
                    int x = y * 3;
                    double red = ((YUVFrame[y] & 0xFF)) + 1.4075 * ((YUVFrame[v] & 0xFF) - 128);
                    double green = ((YUVFrame[y] & 0xFF)) - 0.3455 * ((YUVFrame[u] & 0xFF) - 128) - 0.7169 * ((YUVFrame[v] & 0xFF) - 128);
                    double blue = ((YUVFrame[y] & 0xFF)) + 1.779 * ((YUVFrame[u] & 0xFF) - 128);
                    red = red < 0 ? 0 : red > 255 ? 255 : red;
                    green = green < 0 ? 0 : green > 255 ? 255 : green;
                    blue = blue < 0 ? 0 : blue > 255 ? 255 : blue;
                    RGBFrame[x + r] = (byte)red;
                    RGBFrame[x + g] = (byte)green;
                    RGBFrame[x + b] = (byte)blue;
                }
            }
            return CreateBitmap(RGBFrame, width, height);
        }

        public static Bitmap CreateBitmap(byte[] RGBFrame, int width, int height)
        {
            PixelFormat pxlFormat = PixelFormat.Format24bppRgb;
            Bitmap bmp = new Bitmap(width, height, pxlFormat);
            BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, pxlFormat);
            IntPtr pNative = bmpData.Scan0;

            Marshal.Copy(RGBFrame, 0, pNative, RGBFrame.Length);
            bmp.UnlockBits(bmpData);
            return bmp;
        }

        public static byte[] YV12toNV21(byte[] input, byte[] output, int width, int height)
        {
            int frameSize = width * height;
            int qFrameSize = frameSize / 4;
            int inputV = frameSize;
            int inputU = frameSize + qFrameSize;

            int outputU = frameSize;
            int outputV = frameSize + qFrameSize;

            Array.Copy(input, 0, output, 0, frameSize); // Y
            Array.Copy(input, inputV, output, outputV, qFrameSize); // Cr (V)
            Array.Copy(input, inputU, output, outputU, qFrameSize); // Cb (U)
            return output;
        }


        string getBase64(IntPtr buf, uint bufSize)
        {
            if (IntPtr.Zero != buf && bufSize > 0)
            {
                Byte[] buffer = new Byte[bufSize];
                Marshal.Copy(buf, buffer, 0, (int)bufSize);
                using (MemoryStream ms = new MemoryStream(buffer))
                {
                    try
                    {
                        Image returnImage;
                        using (Image sourceImage = Image.FromStream(ms))
                        {
                            returnImage = ResizeImage(sourceImage, new Size(640, 360), true);
                        }
                        using (MemoryStream output = new MemoryStream())
                        {
                            returnImage.Save(output, ImageFormat.Jpeg);
                            byte[] byteImage = output.ToArray();
                            returnImage.Dispose();
                            return Convert.ToBase64String(byteImage);
                        }
                    }
                    catch (Exception ex)
                    {
                        return "Exception: " + ex.Message;
                    }
                }
            }
            return "";
        }

        public static Image ResizeImage(Image image, Size size, bool preserveAspectRatio = true)
        {
            int newWidth;
            int newHeight;
            if (preserveAspectRatio)
            {
                int originalWidth = image.Width;
                int originalHeight = image.Height;
                float percentWidth = (float)size.Width / (float)originalWidth;
                float percentHeight = (float)size.Height / (float)originalHeight;
                float percent = percentHeight < percentWidth ? percentHeight : percentWidth;
                newWidth = (int)(originalWidth * percent);
                newHeight = (int)(originalHeight * percent);
            }
            else
            {
                newWidth = size.Width;
                newHeight = size.Height;
            }
            Image newImage = new Bitmap(newWidth, newHeight);
            using (Graphics graphicsHandle = Graphics.FromImage(newImage))
            {
                graphicsHandle.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                graphicsHandle.DrawImage(image, 0, 0, newWidth, newHeight);
            }
            return newImage;
        }
    }
    
}
