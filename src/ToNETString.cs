using System;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Lorretor.GenApi;


namespace Lorretor {
  /// <summary>
  /// Wraps the native functions that format addresses and access states as text, returning the text
  /// written into a StringBuilder.
  /// </summary>
  public static class ToNETString {
    //
    // LorretorError
    // STR_AddressToString(
    //   uint32_t address,
    //   char* final,
    //   size_t* pSize);
    [DllImport("libLorretorApiC.so")]
    private static extern LorretorError STR_AddressToString(uint address, StringBuilder final, ref IntPtr pSize);
    //
    // LorretorError
    // STR_MacAddressToString(
    //   uint64_t address,
    //   char* final,
    //   size_t* pSize);
    [DllImport("libLorretorApiC.so")]
    private static extern LorretorError STR_MacAddressToString(ulong address, StringBuilder final, ref IntPtr pSize);
    //
    // LorretorError
    // STR_AccessStatusToString(
    //   DeviceAccessStatus status,
    //   char* final,
    //   size_t* pSize);
    [DllImport("libLorretorApiC.so")]
    private static extern LorretorError STR_AccessStatusToString(DeviceAccessStatus status, StringBuilder final, ref IntPtr pSize);

    public static string AddressToString(uint address)
    {
      // Size passed by reference as a pointer-sized value holding the builder's capacity, which
      // is room enough for any address or status name; no size from this call is used to grow it.
      StringBuilder S = new StringBuilder(64);
      IntPtr retSize = (IntPtr)S.Capacity;
      ErrorHandling.ManageError(STR_AddressToString(address, S, ref retSize));
      // Only the characters the native call wrote into the builder are returned; retSize is never
      // read after the call.
      return S.ToString();
    }

    public static string MacAddressToString(ulong address)
    {
      StringBuilder S = new StringBuilder(64);
      IntPtr retSize = (IntPtr)S.Capacity;
      ErrorHandling.ManageError(STR_MacAddressToString(address, S, ref retSize));
      return S.ToString();
    }

    public static string AccessStatusToString(DeviceAccessStatus status)
    {
      StringBuilder S = new StringBuilder(64);
      IntPtr retSize = (IntPtr)S.Capacity;
      ErrorHandling.ManageError(STR_AccessStatusToString(status, S, ref retSize));
      return S.ToString();
    }
  }
}
