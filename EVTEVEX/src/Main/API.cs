/*
 * Declares P/Invoke entry points into the OpenJPEG native decoder. Each function is bound twice
 * under the same exported name, once from a 32-bit DLL and once from a 64-bit DLL, so a caller
 * must pick the variant that matches the process bitness. Used together, they form one decode
 * sequence: create a decompressor, set it up with parameters, open a stream over a byte buffer,
 * and decode it to an image. After that, close the stream, destroy the decompressor and finally
 * destroy the image.
 */
using System;
using System.Runtime.InteropServices;

namespace EVTEVEX.Main
{
    class API
    {
	    /// <summary>
	    /// Calling the variant whose DLL does not match the process bitness fails when that DLL is
	    /// loaded.
	    /// </summary>
	    [DllImport("openjpeg32.dll", EntryPoint = "opj_create_decompress")] public static extern IntPtr CreateDecompress32(short format);
	    [DllImport("openjpeg64.dll", EntryPoint = "opj_create_decompress")] public static extern IntPtr CreateDecompress64(short format);
	    [DllImport("openjpeg32.dll", EntryPoint = "opj_setup_decoder")] public static extern void SetupDecoder32(IntPtr dinfo, ref DPARAMETERS parameters);
	    [DllImport("openjpeg64.dll", EntryPoint = "opj_setup_decoder")] public static extern void SetupDecoder64(IntPtr dinfo, ref DPARAMETERS parameters);
	    [DllImport("openjpeg32.dll", EntryPoint = "opj_cio_open")] public static extern IntPtr CioOpen32(IntPtr dinfo, byte[] buffer, int length);
	    [DllImport("openjpeg64.dll", EntryPoint = "opj_cio_open")] public static extern IntPtr CioOpen64(IntPtr dinfo, byte[] buffer, int length);
	    [DllImport("openjpeg32.dll", EntryPoint = "opj_decode")] public static extern IntPtr Decode32(IntPtr dinfo, IntPtr cio);
	    [DllImport("openjpeg64.dll", EntryPoint = "opj_decode")] public static extern IntPtr Decode64(IntPtr dinfo, IntPtr cio);
	    [DllImport("openjpeg32.dll", EntryPoint = "opj_cio_close")] public static extern void CioClose32(IntPtr cio);
	    [DllImport("openjpeg64.dll", EntryPoint = "opj_cio_close")] public static extern void CioClose64(IntPtr cio);
	    [DllImport("openjpeg32.dll", EntryPoint = "opj_destroy_decompress")] public static extern void DestroyDecompress32(IntPtr dinfos);	
	    [DllImport("openjpeg64.dll", EntryPoint = "opj_destroy_decompress")] public static extern void DestroyDecompress64(IntPtr dinfo);
	    [DllImport("openjpeg32.dll", EntryPoint = "opj_image_destroy")] public static extern void ImageDestroy32(IntPtr image);
	    [DllImport("openjpeg64.dll", EntryPoint = "opj_image_destroy")] public static extern void ImageDestroy64(IntPtr image);
    }
}
