namespace milaNo.UI.DX11
{
    /// <summary>
    /// A 32-bit BGRA picture: PixelWidth × PixelHeight pixels of 4 bytes, row by row.
    /// </summary>
    public class FastBitmap
    {
        public int PixelWidth;
        public int PixelHeight;
        public byte[] pixelBuffer;
    }

    public static class BitmapFactory
    {
        public static FastBitmap New(int width, int height)
        {
            return new FastBitmap { PixelWidth = width, PixelHeight = height, pixelBuffer = new byte[width * height * 4] };
        }
    }
}
