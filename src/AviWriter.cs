/*
 * Open creates the file, writes the whole header with zeroed size and count fields, and returns a
 * 24-bit bitmap that the caller draws each frame into. Each AddFrame copies that bitmap's pixels
 * out as one chunk. Close appends the index, patches the sizes and counts once the frame total is
 * known, closes the file and disposes the bitmap. The writer, bitmap, reused frame buffer and
 * frame count are shared across these calls, so AddFrame needs a successful Open first.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace JPGs_to_AVI_2
{
    // Writes an uncompressed AVI 1.0 file: RIFF 'AVI ' holding hdrl, movi (one '00db' chunk a frame)
    // and idx1. Frames are the bitmap's 24-bit BGR rows, top row first, stored as a bottom-up DIB.
    public class AviWriter
    {
#region Variables
        // Positions of the fields that Close patches, fixed by the header's layout.
        private const int RiffSizeAt = 4, TotalFramesAt = 48, LengthAt = 140, MoviSizeAt = 216;

        /// <summary>
        /// Null before a successful Open and after Close.
        /// </summary>
        private BinaryWriter _writer;
        private Bitmap _bitmap;
        private int _frameSize;
        private byte[] _frame;
        private int _frameCount;
#endregion

        public class AviException : Exception
        {
            public AviException(string message, Exception inner) : base(message, inner)
            {
            }
        }

#region Methods
        public Bitmap Open(string fileName, uint frameRate, int width, int height)
        {
            try
            {
                _writer = new BinaryWriter(File.Create(fileName));
            }
            catch (Exception ex)
            {
                throw new AviException("Cannot create " + fileName, ex);
            }

            _bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            // Rows are 3 bytes a pixel padded to a multiple of 4, as in GDI+ 24-bit bitmaps: width
            // 42 gives 126, rounded up to 128, times height 30 is 3840 bytes.
            _frameSize = (width * 3 + 3) / 4 * 4 * height;
            _frame = new byte[_frameSize];
            var rate = (int) frameRate;

            // Rate 10 gives 100000 microseconds a frame, and flag 0x10 in avih marks the file as
            // having an index.
            Write(FourCC("RIFF"), 0, FourCC("AVI "), FourCC("LIST"), 192, FourCC("hdrl"),
                FourCC("avih"), 56, 1000000 / rate, _frameSize * rate, 0, 0x10, 0, 0, 1, _frameSize, width, height, 0, 0, 0, 0,
                FourCC("LIST"), 116, FourCC("strl"),
                FourCC("strh"), 56, FourCC("vids"), 0, 0, 0, 0, 1, rate, 0, 0, _frameSize, -1, 0, 0, width | height << 16,
                FourCC("strf"), 40, 40, width, height, 1 | 24 << 16, 0, _frameSize, 0, 0, 0, 0,
                FourCC("LIST"), 0, FourCC("movi"));
            // The writer keeps ownership of this bitmap, and Close disposes it.
            return _bitmap;
        }

        public void AddFrame()
        {
            var data = _bitmap.LockBits(new Rectangle(0, 0, _bitmap.Width, _bitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            // Copies the padded buffer in one go, which relies on the locked stride matching the
            // row size computed in Open.
            Marshal.Copy(data.Scan0, _frame, 0, _frameSize);
            _bitmap.UnlockBits(data);

            Write(FourCC("00db"), _frameSize);
            _writer.Write(_frame);
            ++_frameCount;
        }

        public void Close()
        {
            // A failed Open never assigns the writer, so Close after it, or a second Close, does
            // nothing.
            if (_writer == null)
                return;

            // Index offsets count from the 'movi' fourcc; every chunk is 8 header bytes plus a frame.
            Write(FourCC("idx1"), 16 * _frameCount);
            // Each 16-byte entry is fourcc, key-frame flag, offset and size; with 3840-byte frames
            // the second offset is 4 + 3848 = 3852.
            for (var i = 0; i < _frameCount; ++i)
                Write(FourCC("00db"), 0x10, 4 + i * (8 + _frameSize), _frameSize);

            // The RIFF size leaves out its own 8 bytes of fourcc and size.
            var length = (int) _writer.BaseStream.Length;
            Patch(RiffSizeAt, length - 8);
            Patch(TotalFramesAt, _frameCount);
            Patch(LengthAt, _frameCount);
            Patch(MoviSizeAt, 4 + _frameCount * (8 + _frameSize));

            _writer.Close();
            _writer = null;
            _bitmap.Dispose();
        }

        /// <summary>
        /// Leaves the stream at the patched field, so it is only called once all appending is done.
        /// </summary>
        private void Patch(int position, int value)
        {
            _writer.Seek(position, SeekOrigin.Begin);
            _writer.Write(value);
        }

        private void Write(params int[] values)
        {
            foreach (var value in values)
                _writer.Write(value);
        }

        /// <summary>
        /// On a little-endian machine BinaryWriter writes this int back in the string's own byte
        /// order.
        /// </summary>
        private static int FourCC(string code)
        {
            return BitConverter.ToInt32(Encoding.ASCII.GetBytes(code), 0);
        }
#endregion
    }
}
