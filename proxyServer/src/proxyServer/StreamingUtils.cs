/*
 * Converts raw 4:2:0 planar video frames. ConvertYUV2RGB turns a frame into a 24-bit Bitmap
 * through CreateBitmap, and YV12toNV21 swaps its two chroma planes into a buffer the caller
 * supplies.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace proxyServer
{
    class StreamingUtils
    {
        public static Bitmap ConvertYUV2RGB(byte[] YUVFrame, int width, int height)
        {
            // Expects a Y plane of width*height bytes, then the V plane, then the U plane a
            // quarter of that later; 4x2 gives Y at 0-7, V at 8-9 and U at 10-11.
            var frameSize = width * height;
            var positionOfV = frameSize;
            var positionOfU = positionOfV + (frameSize / 4);
            var rgb = new byte[frameSize * 3];
            Parallel.For(0, height, i =>
            {
                int yIndex = i * width;
                // Each 2x2 block of pixels shares one U and one V sample, hence row i/2 and column
                // j>>1.
                int uvRowIndex = (i / 2) * (width / 2);

                int uPositionRow = uvRowIndex + positionOfU;
                int vPositionRow = uvRowIndex + positionOfV;

                for (int j = 0; j < width; ++j)
                {
                    int yPosition = yIndex + j;
                    int uPosition = uPositionRow + (j >> 1);
                    int vPosition = vPositionRow + (j >> 1);

                    int yFinalPosition = yPosition * 3;

                    int yValue = YUVFrame[yPosition] & 0xff;
                    int uValue = (YUVFrame[uPosition] & 0xff) - 128;
                    int vValue = (YUVFrame[vPosition] & 0xff) - 128;

                    // Full-range BT.601 (JPEG) coefficients, clamped to 0-255; bytes are written
                    // in R, G, B order.
                    rgb[yFinalPosition] = (byte)Math.Max(0, Math.Min(255, yValue + 1.4020 * vValue));
                    rgb[yFinalPosition + 1] = (byte)Math.Max(0, Math.Min(255, yValue - 0.344136 * uValue - 0.714136 * vValue));
                    rgb[yFinalPosition + 2] = (byte)Math.Max(0, Math.Min(255, yValue + 1.772 * uValue));
                }
            });

            return CreateBitmap(rgb, width, height);
        }

        public static Bitmap CreateBitmap(byte[] RGBFrame, int width, int height)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);

            BitmapData updateBimapData;

            updateBimapData = bitmap.LockBits(new Rectangle(0, 0, width, height),
                ImageLockMode.WriteOnly, bitmap.PixelFormat);

            var imagePtr = updateBimapData.Scan0;

            // Copies the whole array in one block starting at Scan0; UnlockBits must follow to
            // commit the pixels.
            Marshal.Copy(RGBFrame, 0, imagePtr, RGBFrame.Length);

            bitmap.UnlockBits(updateBimapData);
            return bitmap;
        }
        public static byte[] YV12toNV21(byte[] input, byte[] output, int width, int height)
        {

            int frameSize = width * height;
            int qFrameSize = frameSize / 4;

            // The input's first chroma plane goes to frameSize+frameSize/4 and its second to
            // frameSize; for 4x4, input bytes 16-19 land at 20-23 and bytes 20-23 at 16-19. Output
            // needs at least frameSize*3/2 bytes.
            int tempFrameSize = frameSize;
            int tempQFrameSize = frameSize + qFrameSize;


            Buffer.BlockCopy(input, 0, output, 0, frameSize); // Y
            Buffer.BlockCopy(input, tempFrameSize, output, tempQFrameSize, qFrameSize); // U
            Buffer.BlockCopy(input, tempQFrameSize, output, tempFrameSize, qFrameSize); // V

            return output;
        }
    }

}
