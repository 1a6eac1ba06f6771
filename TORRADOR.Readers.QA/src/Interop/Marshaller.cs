/*
 * Moves data across the native boundary in both directions. Outbound, a string becomes a
 * null-terminated byte array pinned by a GCHandle. Its address is taken for the native call and
 * the handle is freed afterwards, so the order is CreatePinnedAnsiString,
 * GetAddressOfPinnedObject, the call, then FreeGCHandles. Inbound, the PtrTo helpers copy a
 * pointer-and-length pair, as returned by BM_GetData, into managed strings, numbers, arrays,
 * bitmaps or structures. Most return a default (empty string, zero, false or null) when the
 * pointer is zero or the length is not positive; the structure readers make no such check.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using TORRADOR.Readers.QA.FullPage;

namespace TORRADOR.Readers.QA.Interop
{
	internal sealed class Marshaller
	{
        /// <summary>
        /// A null string gives a default GCHandle whose IsAllocated is false, which
        /// GetAddressOfPinnedObject maps to IntPtr.Zero and FreeGCHandles skips; otherwise the
        /// caller owns the handle and the array stays fixed in memory until it is freed.
        /// </summary>
        internal static GCHandle CreatePinnedAnsiString(String aValue)
        {
            GCHandle rtrn = new GCHandle();

            if (aValue != null)
                rtrn = GCHandle.Alloc(StringToAnsi(aValue), GCHandleType.Pinned);

            return rtrn;
        }

        /// <summary>
        /// The returned address is valid only while the handle remains allocated.
        /// </summary>
        internal static IntPtr GetAddressOfPinnedObject(GCHandle aHandle)
        {
            IntPtr ptr = IntPtr.Zero;
            if (aHandle.IsAllocated)
                ptr = aHandle.AddrOfPinnedObject();

            return ptr;
        }

        /// <summary>
        /// Each UTF-16 char is cast to a byte, keeping only its low 8 bits: "Ab" gives 41 62 00,
        /// and U+0141 becomes 0x41. A null argument throws, which is why CreatePinnedAnsiString
        /// checks for null first.
        /// </summary>
        internal static byte[] StringToAnsi(String aOriginal)
        {
            byte[] buf = new byte[aOriginal.Length + 1];
            for (int i = 0; i < aOriginal.Length; i++)
                buf[i] = (byte)aOriginal[i];

            buf[aOriginal.Length] = 0;
            return buf;
        }

        /// <summary>
        /// Unallocated handles are skipped, so handles from null strings can be passed in with the
        /// rest.
        /// </summary>
        internal static void FreeGCHandles(params GCHandle[] aHandles)
        {
            if (aHandles != null && aHandles.Length > 0)
                foreach (GCHandle handle in aHandles)
                    if (handle.IsAllocated)
                        handle.Free();
        }

        /// <summary>
        /// Decodes aDataLength bytes as ASCII, where bytes above 0x7F become '?', and cuts at the
        /// first null. For example, bytes 41 42 00 43 with length 4 give "AB".
        /// </summary>
        internal static String PtrToAsciiString(IntPtr aDataPtr, int aDataLength)
        {
            String managedData = String.Empty;

            if(aDataPtr != IntPtr.Zero && aDataLength > 0)
            {
                byte[] buffer = PtrToByteArray(aDataPtr, aDataLength);
                ASCIIEncoding converter = new ASCIIEncoding();
                managedData = converter.GetString(buffer);

                //remove the null terminator
                int terminator = managedData.IndexOf('\0');
                if (terminator >= 0)
                    managedData = managedData.Substring(0, terminator);
            }

            return managedData;
        }

        /// <summary>
        /// aDataLength counts bytes of UTF-16 little-endian text, so bytes 41 00 42 00 00 00 with
        /// length 6 give "AB".
        /// </summary>
        internal static String PtrToUnicodeString(IntPtr aDataPtr, int aDataLength)
        {
            String managedData = String.Empty;

            if (aDataPtr != IntPtr.Zero && aDataLength > 0)
            {
                byte[] buffer = PtrToByteArray(aDataPtr, aDataLength);
                UnicodeEncoding converter = new UnicodeEncoding();
                managedData = converter.GetString(buffer);
                
                //remove the null terminator
                int terminator = managedData.IndexOf('\0');
                if (terminator >= 0)
                    managedData = managedData.Substring(0, terminator);
            }

            return managedData;
        }

        /// <summary>
        /// Always reads four bytes once the length is positive, whatever its value; a zero pointer
        /// returns 0, which cannot be told apart from a stored zero.
        /// </summary>
        internal static Int32 PtrToInt32(IntPtr aDataPtr, int aDataLength)
        {
            Int32 managedData = 0;
            if (aDataPtr != IntPtr.Zero && aDataLength > 0)
                managedData = Marshal.ReadInt32(aDataPtr);

            return managedData;
        }

        /// <summary>
        /// Copies exactly one four-byte float.
        /// </summary>
        internal static float PtrToFloat(IntPtr aDataPtr, int aDataLength)
        {
            float floatValue = 0;

            if(aDataPtr != IntPtr.Zero && aDataLength > 0)
            {
                float[] floatArray = new float[1];
                Marshal.Copy(aDataPtr, floatArray, 0, 1);
                floatValue = floatArray[0];
            }

            return floatValue;
        }

        /// <summary>
        /// Copies the encoded image bytes into managed memory and lets the array overload decode
        /// them; returns null for a zero pointer or a non-positive length.
        /// </summary>
        internal static Bitmap PtrToBitmap(IntPtr aDataPtr, int aDataLength)
        {
            Bitmap bitmapImage = null;

            if (aDataPtr != IntPtr.Zero && aDataLength > 0)
            {
                byte[] buffer = PtrToByteArray(aDataPtr, aDataLength);
                bitmapImage = PtrToBitmap(buffer, aDataLength);
            }

            return bitmapImage;
        }

        /// <summary>
        /// A Bitmap built from a stream needs that stream kept open for its lifetime. The image is
        /// therefore redrawn into a fresh Bitmap of the same size, format and resolution, and the
        /// temporary image and stream are released. Only 8bpp indexed and 24bpp RGB are handled.
        /// Any exception, including from a null array or an aDataLength larger than the array,
        /// yields null.
        /// </summary>
        internal static Bitmap PtrToBitmap(byte[] aManagedData, int aDataLength)
        {
            Bitmap bitmapImage = null;
            Bitmap tempImage = null;
            Stream memoryStream = null;
            try
            {
                if (aManagedData.Length > 0)
                {
                    memoryStream = new MemoryStream();
                    memoryStream.Write(aManagedData, 0, aDataLength);
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    tempImage = new Bitmap(memoryStream);

                    bitmapImage = new Bitmap(tempImage.Width, tempImage.Height, tempImage.PixelFormat);
                    bitmapImage.SetResolution(tempImage.HorizontalResolution, tempImage.VerticalResolution);

                    // Graphics.FromImage cannot draw onto an indexed-format image, so palette
                    // indices are copied raw; the palette is assigned first so those indices keep
                    // their colours.
                    if (tempImage.PixelFormat == PixelFormat.Format8bppIndexed)
                    {

                        bitmapImage.Palette = tempImage.Palette;

                        BitmapData tempPixels = tempImage.LockBits(new Rectangle(0, 0, tempImage.Width, tempImage.Height), ImageLockMode.ReadOnly, tempImage.PixelFormat);
                        BitmapData bitmapPixels = bitmapImage.LockBits(new Rectangle(0, 0, bitmapImage.Width, bitmapImage.Height), ImageLockMode.ReadWrite, bitmapImage.PixelFormat);

                        // Stride includes row padding: width 10 at 8bpp gives stride 12, so height
                        // 5 copies 60 bytes. Both bitmaps share width and format, so their strides
                        // match.
                        int byteLength = tempPixels.Stride * tempPixels.Height;
                        byte[] bytebuffer = new byte[byteLength];

                        Marshal.Copy(tempPixels.Scan0, bytebuffer, 0, byteLength);
                        Marshal.Copy(bytebuffer, 0, bitmapPixels.Scan0, byteLength);

                        tempImage.UnlockBits(tempPixels);
                        bitmapImage.UnlockBits(bitmapPixels);
                    }
                    else if (tempImage.PixelFormat == PixelFormat.Format24bppRgb)
                    {
                        Graphics g = Graphics.FromImage(bitmapImage);
                        g.DrawImage(tempImage, 0, 0);
                        g.Dispose();
                    }
                    else
                        throw new Exception("Unhandled image format " + tempImage.PixelFormat.ToString());
                }
            }
            catch (Exception)
            {
                // A partially built copy is discarded so the caller sees null rather than an
                // incomplete image.
                if (bitmapImage != null)
                    bitmapImage.Dispose();
                bitmapImage = null;
            }

            // Runs on success and failure alike, so the temporary image and the stream are always
            // released.
            if (tempImage != null)
                tempImage.Dispose();

            if (memoryStream != null)
                memoryStream.Close();

            return bitmapImage;
        }

        internal static Byte PtrToByte(IntPtr aDataPtr, int aDataLength)
        {
            Byte managedData = 0;

            if (aDataPtr != IntPtr.Zero && aDataLength > 0)
                managedData = Marshal.ReadByte(aDataPtr);

            return managedData;
        }

        /// <summary>
        /// Returns null, not an empty array, for a zero pointer or a non-positive length.
        /// </summary>
        internal static Byte[] PtrToByteArray(IntPtr aDataPtr, int aDataLength)
        {
            Byte[] byteArrayResult = null;

            if (aDataPtr != IntPtr.Zero && aDataLength > 0)
            {
                byteArrayResult = new Byte[aDataLength];
                Marshal.Copy(aDataPtr, byteArrayResult, 0, aDataLength);
            }

            return byteArrayResult;
        }

        /// <summary>
        /// aDataLength is an element count, not a byte count: 200 copies 800 bytes.
        /// </summary>
        internal static Int32[] PtrToIntArray(IntPtr aDataPtr, int aDataLength)
        {
            Int32[] intArray = null;

            if (aDataPtr != IntPtr.Zero && aDataLength > 0)
            {
                intArray = new Int32[aDataLength];
                Marshal.Copy(aDataPtr, intArray, 0, aDataLength);
            }

            return intArray;
        }

        /// <summary>
        /// Copies two bytes per char, so 200 copies 400 bytes of UTF-16 data.
        /// </summary>
        internal static Char[] PtrToCharArray(IntPtr aDataPtr, int aDataLength)
        {
            Char[] charArray = null;

            if (aDataPtr != IntPtr.Zero && aDataLength > 0)
            {
                charArray = new Char[aDataLength];
                Marshal.Copy(aDataPtr, charArray, 0, aDataLength);
            }

            return charArray;
        }

        /// <summary>
        /// Leading and trailing whitespace is trimmed, and capacity is set to aDataLength: "  AB
        /// \0" with length 6 gives "AB" with capacity 6.
        /// </summary>
        internal static StringBuilder PtrToAsciiStringBuilder(IntPtr aDataPtr, int aDataLength)
        {
            StringBuilder buffer = null;

            if(aDataPtr != IntPtr.Zero && aDataLength > 0)
            {
                String text = PtrToAsciiString(aDataPtr, aDataLength);
                text = text.Trim();
                buffer = new StringBuilder(text, 0, text.Length, aDataLength);
            }

            return buffer;
        }

        /// <summary>
        /// Casts without a range check, so values the enum does not define pass through; a zero
        /// pointer yields value 0.
        /// </summary>
        internal static ValidationCode PtrToValidationCode(IntPtr aDataPtr, int aDataLength)
        {
            int val = PtrToInt32(aDataPtr, aDataLength);
            return (ValidationCode)val;
        }

        internal static TriState PtrToTriState(IntPtr aDataPtr, int aDataLength)
        {
            int val = PtrToInt32(aDataPtr, aDataLength);
            return (TriState)val;
        }

        /// <summary>
        /// Reads one byte, where any nonzero value is true.
        /// </summary>
        internal static Boolean PtrToBool(IntPtr aDataPtr, int aDataLength)
        {
            Boolean retVal = false;

            if (aDataPtr != IntPtr.Zero && aDataLength > 0)
                retVal = Convert.ToBoolean(Marshal.ReadByte(aDataPtr));

            return retVal;
        }

        /// <summary>
        /// Reads the native codeline structure at aDataPtr without a zero check and ignores
        /// aDataLength; puData in it is a second pointer, followed to read a single Int32.
        /// </summary>
        internal static FullPage.MRZCodelineData PtrToCodelineDataInt(IntPtr aDataPtr, int aDataLength)
        {
            MRZCodelineData native = (MRZCodelineData)Marshal.PtrToStructure(aDataPtr, typeof(MRZCodelineData));
            FullPage.MRZCodelineData managed = new FullPage.MRZCodelineData();
            managed.puCodelineNum = native.puCodelineNum;
            // sizeof(Int32) is passed only to satisfy the positive-length check; exactly four
            // bytes are read.
            managed.puData = PtrToInt32(native.puData, sizeof(Int32));
            return managed;
        }

        internal static FullPage.MRZCodelineData PtrToCodelineDataFloat(IntPtr aDataPtr, int aDataLength)
        {
            MRZCodelineData native = (MRZCodelineData)Marshal.PtrToStructure(aDataPtr, typeof(MRZCodelineData));
            FullPage.MRZCodelineData managed = new FullPage.MRZCodelineData();
            managed.puCodelineNum = native.puCodelineNum;
            managed.puData = PtrToFloat(native.puData, sizeof(Int32));
            return managed;
        }

        internal static FullPage.MRZCodelineData PtrToCodelineDataIntArray(IntPtr aDataPtr, int aDataLength)
        {
            MRZCodelineData native = (MRZCodelineData)Marshal.PtrToStructure(aDataPtr, typeof(MRZCodelineData));
            FullPage.MRZCodelineData managed = new FullPage.MRZCodelineData();
            managed.puCodelineNum = native.puCodelineNum;
            // Always reads MAX_CODELINE_LENGTH elements (800 bytes), so the native buffer must
            // hold at least that many.
            managed.puData = PtrToIntArray(native.puData, Constants.MAX_CODELINE_LENGTH);
            return managed;
        }

        internal static FullPage.MRZCodelineData PtrToCodelineDataCharArray(IntPtr aDataPtr, int aDataLength)
        {
            MRZCodelineData native = (MRZCodelineData)Marshal.PtrToStructure(aDataPtr, typeof(MRZCodelineData));
            FullPage.MRZCodelineData managed = new FullPage.MRZCodelineData();
            managed.puCodelineNum = native.puCodelineNum;
            // Always reads MAX_CODELINE_LENGTH chars (400 bytes), regardless of the actual
            // codeline length.
            managed.puData = PtrToCharArray(native.puData, Constants.MAX_CODELINE_LENGTH);
            return managed;
        }

        /// <summary>
        /// The structure readers copy raw memory into the managed layout, so each managed struct
        /// must match its native layout and aDataPtr must be valid.
        /// </summary>
        internal static TestResult PtrToTestResult(IntPtr aDataPtr, int aDataLength)
        {
            return (TestResult)Marshal.PtrToStructure(aDataPtr, typeof(TestResult));
        }

        internal static TravelDocType PtrToQATravelDocType(IntPtr aDataPtr, int aDataLength)
        {
            return (TravelDocType)Marshal.PtrToStructure(aDataPtr, typeof(TravelDocType));
        }

        internal static CodelineTestResult PtrToQACodelineResult(IntPtr aDataPtr, int aDataLength)
        {
            return (CodelineTestResult)Marshal.PtrToStructure(aDataPtr, typeof(CodelineTestResult));
        }

        internal static DecodedDG1Data PtrToDG1Data(IntPtr aDataPtr, int aDataLength)
        {
            return (DecodedDG1Data)Marshal.PtrToStructure(aDataPtr, typeof(DecodedDG1Data));
        }
    }
}
