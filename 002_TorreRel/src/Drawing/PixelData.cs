using System.Runtime.InteropServices;

namespace TorreRel.Drawing
{
    /// <summary>
    /// Holds the pixel data for an individual pixel in a bitmap.
    /// </summary>
    [StructLayout(LayoutKind.Explicit,Size=4)]
    public struct PixelData
    {
        /// <summary>
        /// The blue value of the full pixel.
        /// </summary>
        [FieldOffset(0)]
        public byte blue;
        /// <summary>
        /// The green value of the full pixel.
        /// </summary>
        [FieldOffset(1)]
        public byte green;
        /// <summary>
        /// The red value of the full pixel.
        /// </summary>
        [FieldOffset(2)]
        public byte red;
        /// <summary>
        /// The alpha (transparency) value of the full pixel.
        /// </summary>
        [FieldOffset(3)]
        public byte alpha;
    }
}
