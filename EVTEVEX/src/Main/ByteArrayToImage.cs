/*
 * Decodes a compressed image byte array through the native OpenJPEG functions, rebuilds the
 * decoded components as an in-memory 24-bit BMP, and loads that into a managed Bitmap, which can
 * then be re-encoded as Base64 PNG text. GetBitmap drives the native calls, choosing the 32- or
 * 64-bit entry point on each call. It hands the marshalled image to ImageToBmp, which writes the
 * header and pixel rows byte by byte. Failures show up either as a null return or as an exception,
 * and convertPic turns both into null.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Image = System.Drawing.Image;

namespace EVTEVEX.Main
{
    internal class ByteArrayToImage
    {
        public ByteArrayToImage(){

        }

        /// <summary>
        /// Any exception from decoding or conversion, native or managed, is swallowed and reported
        /// as null.
        /// </summary>
        public static Image convertPic(byte[] pBt)
        {
            try
            {
                return GetBitmap(pBt);
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// The decoded image is copied into a new Bitmap, and that copy is saved as PNG into the
        /// memory stream, whose whole contents become the Base64 string.
        /// </summary>
        public static string convertByteArrayImageTo64(byte[] pBt)
        {
            using(MemoryStream requestStream = new MemoryStream())
            {
                using (Image pic = convertPic(pBt))
                using (Bitmap bit = new Bitmap(pic))
                {
                    bit.Save(requestStream, System.Drawing.Imaging.ImageFormat.Png); //将图像以指定的格式存入缓存内存流
                }
                return Convert.ToBase64String(requestStream.ToArray());
            }
        }
        
        /// <summary>
        /// The stream is closed and the decompressor destroyed right after decoding, before any
        /// managed conversion. The decoded image stays alive until the finally block, so its
        /// component data can still be read.
        /// </summary>
        public static Bitmap GetBitmap(byte[] data)
        {
            Bitmap ret = null;

            //* 解压缩
            IntPtr dinfo = Is64BitProcess() ? API.CreateDecompress64(1 * 2) : API.CreateDecompress32(1 * 2);
            DPARAMETERS dparams;
            // A zero-filled parameter struct is passed to the decoder setup.
            dparams = new DPARAMETERS();
            if (Is64BitProcess())
                API.SetupDecoder64(dinfo, ref dparams);
            else
                API.SetupDecoder32(dinfo, ref dparams);
            // The stream reads from data until it is closed, so data stays pinned until then.
            GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
            IntPtr cio = Is64BitProcess() ? API.CioOpen64(dinfo, data, data.Length) : API.CioOpen32(dinfo, data, data.Length);
            IntPtr image = Is64BitProcess() ? API.Decode64(dinfo, cio) : API.Decode32(dinfo, cio);
            if (Is64BitProcess())
                API.CioClose64(cio);
            else
                API.CioClose32(cio);
            pinned.Free();
            if (Is64BitProcess())
                API.DestroyDecompress64(dinfo);
            else
                API.DestroyDecompress32(dinfo);

            // The stream and decompressor are already released here, so a failed decode leaves
            // nothing else to free.
            if (image == IntPtr.Zero)
                return null;

            try
            {
                // Only the image header is copied into a managed struct; its component pointers
                // still point into native memory owned by the image.
                IMAGE img = (IMAGE)Marshal.PtrToStructure(image, typeof(IMAGE));

                //* 转换
                using (MemoryStream ms = new MemoryStream(ImageToBmp(img)))
                {
                    // Image.FromStream throws when ImageToBmp returns null or an empty stream.
                    // convertPic turns that into a null result.
                    // A copy, as an image read from a stream needs the stream for as long as it lives.
                    using (Image decoded = Image.FromStream(ms))
                        ret = new Bitmap(decoded);
                }
            }
            finally
            {
                //* 释放
                if (Is64BitProcess())
                    API.ImageDestroy64(image);
                else
                    API.ImageDestroy32(image);
            }

            return ret;
        }

        /// <summary>
        /// IntPtr is 8 bytes in a 64-bit process and 4 in a 32-bit one; every native call is routed
        /// through this check.
        /// </summary>
        static bool Is64BitProcess()
        {
            return IntPtr.Size == 8;
        }

        /// <summary>
        /// Returns null for no components, no component array or a first component under 8 bits of
        /// precision, and otherwise a 24-bit bottom-up BMP file.
        /// </summary>
        static byte[] ImageToBmp(IMAGE image)
        {
            MemoryStream ms = new MemoryStream();
            if (image.NumComps <= 0 || image.Comps == IntPtr.Zero)
                return null;
            var compList = new IMAGECOMP[image.NumComps];
            for (var compNo = 0; compNo < image.NumComps; compNo++)
            {
                var comp = (IMAGECOMP)Marshal.PtrToStructure(image.Comps + Marshal.SizeOf(typeof(IMAGECOMP)) * compNo, typeof(IMAGECOMP));
                compList[compNo] = comp;
            }

            if (compList[0].PREC < 8)
                return null;

            if (image.NumComps >= 3
                && compList[0].DX == compList[1].DX
                && compList[1].DX == compList[2].DX
                && compList[0].DY == compList[1].DY
                && compList[1].DY == compList[2].DY
                && compList[0].PREC == compList[1].PREC
                && compList[1].PREC == compList[2].PREC)
            {
                //* 构建BMP图形
                if (compList[0].W <= 0 || compList[0].H <= 0
                    || compList[0].W != compList[1].W || compList[1].W != compList[2].W
                    || compList[0].H != compList[1].H || compList[1].H != compList[2].H
                    || compList[0].Data == IntPtr.Zero || compList[1].Data == IntPtr.Zero || compList[2].Data == IntPtr.Zero)
                    return null;

                int width = compList[0].W;
                int height = compList[0].H;
                // BMP rows must fill a multiple of 4 bytes: width 5 gives 15 bytes, 15 % 4 = 3, so
                // padding is 1.
                int padding = (3 * width) % 4 == 0 ? 0 : 4 - (3 * width) % 4;   // zero bytes after each row

                // Sample offsets and the file size are computed in int, so sizes past int.MaxValue
                // are rejected rather than overflowing.
                long pixelCount = (long)width * height;
                if (pixelCount * Marshal.SizeOf(typeof(Int32)) > int.MaxValue
                    || pixelCount * 3 + (long)height * padding + 54 > int.MaxValue)
                    return null;

                // The 14-byte file header holds the signature, the total size little-endian, four
                // reserved zeros, and pixel data offset 54 (14 + 40).
                ms.Write(Encoding.ASCII.GetBytes("BM"), 0, 2);
                ms.WriteByte((byte)(((height * width * 3) + (height * padding) + 54) & 0xff));
                ms.WriteByte((byte)((((height * width * 3) + (height * padding) + 54) >> 8) & 0xff));
                ms.WriteByte((byte)((((height * width * 3) + (height * padding) + 54) >> 16) & 0xff));
                ms.WriteByte((byte)((((height * width * 3) + (height * padding) + 54) >> 24) & 0xff));
                ms.WriteByte(0);
                ms.WriteByte(0);
                ms.WriteByte(0);
                ms.WriteByte(0);
                ms.WriteByte(54);
                ms.WriteByte(0);
                ms.WriteByte(0);
                ms.WriteByte(0);
                // The 40-byte info header holds its size, the width, a positive height meaning
                // bottom-up rows, one plane, 24 bits per pixel, no compression, the pixel data
                // size, two resolution fields and zero palette counts.
                ms.WriteByte(40);
                ms.WriteByte(0);
                ms.WriteByte(0);
                ms.WriteByte(0);
                ms.WriteByte((byte)(width & 0xff));
                ms.WriteByte((byte)((width >> 8) & 0xff));
                ms.WriteByte((byte)((width >> 16) & 0xff));
                ms.WriteByte((byte)((width >> 24) & 0xff));
                ms.WriteByte((byte)(height & 0xff));
                ms.WriteByte((byte)((height >> 8) & 0xff));
                ms.WriteByte((byte)((height >> 16) & 0xff));
                ms.WriteByte((byte)((height >> 24) & 0xff));
                ms.WriteByte(1);
                ms.WriteByte(0);
                ms.WriteByte(24);
                ms.WriteByte(0);
                ms.WriteByte(0);
                ms.WriteByte(0);
                ms.WriteByte(0);
                ms.WriteByte(0);
                // Pixel data size without the header: width 5 and height 2 give 2 * 15 + 2 * 1 =
                // 32.
                ms.WriteByte((byte)((3 * height * width + height * padding) & 0xff));
                ms.WriteByte((byte)(((height * width * 3) + (height * padding)) >> 8 & 0xff));
                ms.WriteByte((byte)(((height * width * 3) + (height * padding)) >> 16 & 0xff));
                ms.WriteByte((byte)(((height * width * 3) + (height * padding)) >> 24 & 0xff));
                ms.WriteByte(0x9A);
                ms.WriteByte(0x1E);
                ms.WriteByte(0);
                ms.WriteByte(0);
                ms.WriteByte(0x9A);
                ms.WriteByte(0x1E);
                ms.WriteByte(0);
                ms.WriteByte(0);
                ms.WriteByte(0);
                ms.WriteByte(0);
                ms.WriteByte(0);
                ms.WriteByte(0);
                ms.WriteByte(0);
                ms.WriteByte(0);
                ms.WriteByte(0);
                ms.WriteByte(0);

                // Bits beyond 8 are dropped by shifting; a 12-bit component shifts by 4.
                int s0 = (compList[0].PREC <= 8) ? 0 : compList[0].PREC - 8;
                int s1 = (compList[1].PREC <= 8) ? 0 : compList[1].PREC - 8;
                int s2 = (compList[2].PREC <= 8) ? 0 : compList[2].PREC - 8;

                // Output row i / width reads source row height - (i / width + 1), so with height 3
                // the first row written is source row 2; samples are 32-bit ints.
                for (var i = 0; i < width * height; i++)
                {
                    // Signed samples are offset by half their range, so a signed 8-bit -128
                    // becomes 0.
                    int val = Marshal.ReadInt32(compList[0].Data + (((height - (i / width + 1)) * width + (i % width)) * (Marshal.SizeOf(typeof(Int32))))) + ((compList[0].SGND == 1) ? 1 << (compList[0].PREC - 1) : 0);
                    // Rounds by adding the highest dropped bit: 12-bit 2040 gives 127 plus (2040
                    // >> 3) % 2 = 1, so 128. A shift count of -1 is masked to 31, adding 0 for
                    // non-negative values.
                    int r = (val >> s0) + (((val >> (s0 - 1)) % 2));
                    if (r > 255) r = 255;
                    else if (r < 0) r = 0;
                    byte red = (byte)(r);
                    val = Marshal.ReadInt32(compList[1].Data + (((height - (i / width + 1)) * width + (i % width)) * (Marshal.SizeOf(typeof(Int32))))) + ((compList[1].SGND == 1) ? 1 << (compList[1].PREC - 1) : 0);
                    int g = (val >> s1) + (((val >> (s1 - 1)) % 2));
                    if (g > 255) g = 255;
                    else if (g < 0) g = 0;
                    byte green = (byte)(g);
                    val = Marshal.ReadInt32(compList[2].Data + (((height - (i / width + 1)) * width + (i % width)) * (Marshal.SizeOf(typeof(Int32))))) + ((compList[2].SGND != 0) ? 1 << (compList[2].PREC - 1) : 0);
                    int b = (val >> s2) + (((val >> (s2 - 1)) % 2));
                    if (b > 255) b = 255;
                    else if (b < 0) b = 0;
                    byte blue = (byte)(b);
                    // BMP stores each pixel as blue, green, red.
                    ms.WriteByte(blue);
                    ms.WriteByte(green);
                    ms.WriteByte(red);
                    if ((i + 1) % width == 0)
                        for (int k = (3 * width) % 4 == 0 ? 0 : 4 - (3 * width) % 4; k > 0; k--)
                            ms.WriteByte(0);
                }
            }
            // When the component check fails, nothing has been written, so an empty array comes
            // back.
            return ms.ToArray();
        }
    }
}
