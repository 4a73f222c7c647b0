// Stand-in for the QR barcode class of the PDF package: the served port of that package has no QR
// encoder. It keeps only what this library calls, hands the encoding on to QRCoder and draws its
// module matrix as a 1-bit image.
using System.Collections.Generic;
using iTextSharp.text.pdf.qrcode;
using QRCoder;

namespace iTextSharp.text.pdf.qrcode
{
    /// <summary>
    /// The key type of the encoder's hints; no hint is read, so it names none.
    /// </summary>
    public enum EncodeHintType { }
}

namespace iTextSharp.text.pdf
{
    public class BarcodeQRCode
    {
        private readonly List<System.Collections.BitArray> modules;
        private readonly int scale;

        /// <summary>
        /// Encodes content with error correction level L; each module is drawn as a square of as
        /// many pixels as fit the requested width and height, at least one. No hint is read.
        /// </summary>
        public BarcodeQRCode(string content, int width, int height, IDictionary<EncodeHintType, object> hints)
        {
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.L))
            {
                modules = data.ModuleMatrix;
            }
            scale = System.Math.Max(1, System.Math.Min(width, height) / modules.Count);
        }

        /// <summary>
        /// A 1-bit image, one component, where a set bit is white and a clear bit a dark module.
        /// </summary>
        public Image GetImage()
        {
            int size = modules.Count * scale;
            int stride = (size + 7) / 8;
            byte[] bits = new byte[stride * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    if (!modules[y / scale][x / scale])
                        bits[y * stride + x / 8] |= (byte)(0x80 >> (x % 8));
            return Image.GetInstance(size, size, 1, 1, bits);
        }
    }
}
