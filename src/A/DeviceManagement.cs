/*
 * Reads a stream whose first byte, bitwise-inverted, holds flags. When the flags are set, it
 * DES-decrypts the data using an IV and key read from the stream, then inflates Deflate data, and
 * returns the resulting bytes. If the key read from the stream is all zeros, the executing
 * assembly's public key token is used as the key instead. Two static MemoryStreams are reused as
 * scratch buffers, and the locking Decrypt overload serializes access to them. The remaining small
 * classes each wrap one cast, type-handle lookup, array length, date subtraction or static field,
 * and three delegates define callback signatures.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Threading;

namespace A
{
  internal class ResourceDecryptor
  {
    /// <summary>
    /// Lock object guarding the two static buffers below, which every DecryptCore call reuses.
    /// </summary>
    private static readonly object SyncRoot = new object();
    
    /// <summary>
    /// Scratch stream for DES output; it is rewound rather than reallocated for each call, and the
    /// result is copied out with ToArray.
    /// </summary>
    private static readonly MemoryStream DecryptedBuffer = new MemoryStream(0);
    
    private static readonly MemoryStream InflatedBuffer = new MemoryStream(0);
    
    public ResourceDecryptor()
    {
    }
    
    /// <summary>
    /// Parses the hex PublicKeyToken from the assembly's display name into 8 bytes in the order
    /// they are written. Returns ByteArrayHolder.Value when there is no token or the token is null,
    /// and returns null if parsing throws, for example when fewer than 16 characters follow.
    /// </summary>
    private static byte[] GetPublicKeyToken(Assembly assembly)
    {
      try
      {
        string fullName = assembly.FullName;
        // Tries the usual spelling first, then the lower-case one.
        int startIndex = fullName.IndexOf("PublicKeyToken=");
        if (startIndex < 0)
        {
          startIndex = fullName.IndexOf("publickeytoken=");
        }
        
        if (startIndex < 0)
        {
          return ByteArrayHolder.Value;
        }
        
        // 15 is the length of "PublicKeyToken=", which moves the index onto the first hex digit.
        startIndex += 15;
        // A token written as null starts with n.
        if ((fullName[startIndex] == 'n') || (fullName[startIndex] == 'N'))
        {
          return ByteArrayHolder.Value;
        }
        
        string str2 = fullName.Substring(startIndex, 16);
        long num2 = long.Parse(str2, NumberStyles.HexNumber);
        byte[] bytes = BitConverter.GetBytes(num2);
        // On a little-endian machine BitConverter puts the lowest byte first; reversing turns
        // "0123456789abcdef" back into 01 23 45 67 89 AB CD EF.
        Array.Reverse((Array) bytes);
        return bytes;
      } catch {
      }
      
      return null;
    }
    
    /// <summary>
    /// Holds SyncRoot for the whole call because DecryptCore writes into the shared static buffers.
    /// </summary>
    internal static byte[] Decrypt(Stream stream)
    {
      byte[] result;
      object syncRoot;
      Monitor.Enter(syncRoot = SyncRoot);
      try
      {
        result = DecryptCore(97L, stream);
      } finally {
        Monitor.Exit(syncRoot);
      }
      
      return result;
    }
    
    /// <summary>
    /// If the locking path raises HostProtectionException, this overload calls DecryptCore directly
    /// without taking the lock.
    /// </summary>
    internal static byte[] Decrypt(long seed, Stream stream)
    {
      try
      {
        return ResourceDecryptor.Decrypt(stream);
      } catch (HostProtectionException) {
        return ResourceDecryptor.DecryptCore(97L, stream);
      }
    }
    
    /// <summary>
    /// Expects a 4-byte header whose first byte, inverted, carries flags: bit 2 means DES data
    /// follows and bit 8 means Deflate data follows. Decryption runs first, so when both bits are
    /// set the inflate step reads the decrypted bytes.
    /// </summary>
    internal static byte[] DecryptCore(long seed, Stream stream)
    {
      Stream stream2 = stream;
      MemoryStream destination = MemoryStreamHolder.Value;
      ushort num = (ushort) stream.ReadByte();
      // Example: a header byte of 0xF5 becomes 0xFF0A after ~, so both bit 2 and bit 8 are set.
      num = (ushort) ~num;
      int index;
      // Skips the other three header bytes.
      for (index = 1; index < 4; index++)
      {
        int num4 = stream.ReadByte();
      }
      
      if ((num & 2) != 0)
      {
        DESCryptoServiceProvider provider = new DESCryptoServiceProvider();
        // After the header come an 8-byte IV and then an 8-byte key.
        byte[] buffer = ByteArrayFactory.Create(8);
        int num6 = stream.Read(buffer, 0, 8);
        provider.IV = buffer;
        byte[] array2 = ByteArrayFactory.Create(8);
        int num8 = stream.Read(array2, 0, 8);
        bool flag = true;
        byte[] i = array2;
        for (int index2 = 0; index2 < (int) ByteArrayLength.Get(i); index2++)
        {
          byte num10 = i[index2];
          if (num10 != 0)
          {
            flag = false;
            break;
          }
        }
        
        // An all-zero key in the stream means the key is taken from the executing assembly's
        // public key token.
        if (flag)
        {
          array2 = GetPublicKeyToken(Assembly.GetExecutingAssembly());
        }
        
        provider.Key = array2;
        // Rewinds the shared buffer so this call's output starts at offset 0.
        DecryptedBuffer.Position = 0L;
        ICryptoTransform transform = provider.CreateDecryptor();
        int inputBlockSize = transform.InputBlockSize;
        byte[] buffer3 = ByteArrayFactory.Create(transform.OutputBlockSize);
        byte[] buffer4 = ByteArrayFactory.Create(transform.InputBlockSize);
        int position = (int) stream.Position;
        // The strict < keeps the last block for TransformFinalBlock, which strips padding.
        // Example: with length 52, data starting at 20 and a block size of 8, the blocks at 20, 28
        // and 36 go through TransformBlock, and bytes 44–51 go through TransformFinalBlock.
        while (position + inputBlockSize < stream.Length)
        {
          int num13 = stream.Read(buffer4, 0, inputBlockSize);
          int count = transform.TransformBlock(buffer4, 0, inputBlockSize, buffer3, 0);
          DecryptedBuffer.Write(buffer3, 0, count);
          position += inputBlockSize;
        }
        
        int num16 = stream.Read(buffer4, 0, (int) (stream.Length - position));
        byte[] buffer5 = transform.TransformFinalBlock(buffer4, 0, (int) (stream.Length - position));
        DecryptedBuffer.Write(buffer5, 0, (int) ByteArrayLength.Get(buffer5));
        // Later steps read the decrypted bytes from their start instead of the raw stream.
        stream2 = DecryptedBuffer;
        stream2.Position = 0L;
        destination = DecryptedBuffer;
      }
      
      if ((num & 8) != 0)
      {
        // If inflation throws, destination keeps its earlier value, so the decrypted or initial
        // stream's bytes are returned.
        try
        {
          InflatedBuffer.Position = 0L;
          // stream2 is either the raw stream positioned after the header or the rewound decrypted
          // buffer.
          DeflateStream stream3 = new DeflateStream(stream2, CompressionMode.Decompress);
          int count = 1000;
          byte[] buffer6 = ByteArrayFactory.Create(count);
          int num20;
          // Reads in 1000-byte chunks and stops after the first read that returns fewer than 1000
          // bytes.
          do
          {
            num20 = stream3.Read(buffer6, 0, count);
            if (num20 > 0)
            {
              InflatedBuffer.Write(buffer6, 0, num20);
            }
          }
          while (num20 >= count);
          destination = InflatedBuffer;
        } catch (Exception) {
        }
      }
      
      // destination is null only if MemoryStreamHolder.Value was null and no flag step replaced
      // it; in that case the raw remainder of the stream after the header is returned.
      if (destination != null)
      {
        return destination.ToArray();
      }
      
      byte[] buffer7 = ByteArrayFactory.Create((int) (stream.Length - stream.Position));
      int num23 = stream.Read(buffer7, 0, (int) ByteArrayLength.Get(buffer7));
      return buffer7;
    }
  }
}



namespace A
{
  internal sealed class XydSafeCast
  {
    /// <summary>
    /// An "as" cast gives null instead of throwing when value is not an XYD.
    /// </summary>
    internal static XYD Cast(object value)
    {
      return value as XYD;
    }
  }
}



namespace A
{
  internal sealed class AelCast
  {
    internal static AEL Cast(object value)
    {
      // A direct cast throws InvalidCastException when value is of an incompatible type.
      return (AEL) value;
    }
  }
}



namespace A
{
  internal sealed class WydSafeCast
  {
    internal static WYD Cast(object value)
    {
      return value as WYD;
    }
  }
}



namespace A
{
  internal sealed class WyeCast
  {
    internal static WYE Cast(object value)
    {
      return (WYE) value;
    }
  }
}



namespace A
{
  internal sealed class ZjkSafeCast
  {
    internal static ZJK Cast(object value)
    {
      return value as ZJK;
    }
  }
}



namespace A
{
  internal sealed class PeCast
  {
    internal static PE Cast(object value)
    {
      return (PE) value;
    }
  }
}



namespace A
{
  internal sealed class TfeSafeCast
  {
    internal static TFE Cast(object value)
    {
      return value as TFE;
    }
  }
}



namespace A
{
  internal sealed class LmhTypeHandle
  {
    internal static System.RuntimeTypeHandle Get()
    {
      // Gives LMH's runtime type handle without needing an instance.
      return typeof(LMH).TypeHandle;
    }
  }
}



namespace A
{
  internal sealed class RydCast
  {
    internal static RYD Cast(object value)
    {
      return (RYD) value;
    }
  }
}



namespace A
{
  internal sealed class LmhCast
  {
    internal static LMH Cast(object value)
    {
      return (LMH) value;
    }
  }
}



namespace A
{
  internal sealed class RydArrayLength
  {
    internal static nuint Get(RYD[] array)
    {
      // Returns the length as a native unsigned integer; a null array throws
      // NullReferenceException.
      return (nuint) array.Length;
    }
  }
}



namespace A
{
  internal sealed class NydCast
  {
    internal static NYD Cast(object value)
    {
      return (NYD) value;
    }
  }
}



namespace A
{
  internal sealed class DateTimeDifference
  {
    internal static TimeSpan Compute(DateTime left, DateTime right)
    {
      // The result is positive when left is later than right.
      return left - right;
    }
  }
}



namespace A
{
  internal sealed class SheCast
  {
    internal static SHE Cast(object value)
    {
      return (SHE) value;
    }
  }
}



namespace A
{
  internal sealed class BkkCast
  {
    internal static BKK Cast(object value)
    {
      return (BKK) value;
    }
  }
}



namespace A
{
  internal sealed class DisposableSafeCast
  {
    internal static System.IDisposable Cast(object value)
    {
      // Gives null for objects that do not implement IDisposable, so callers can test before
      // disposing.
      return value as System.IDisposable;
    }
  }
}



namespace A
{
  internal sealed class WydCast
  {
    internal static WYD Cast(object value)
    {
      return (WYD) value;
    }
  }
}



namespace A
{
  internal sealed class DgeCast
  {
    internal static DGE Cast(object value)
    {
      return (DGE) value;
    }
  }
}



namespace A
{
  internal sealed class GfeCast
  {
    internal static GFE Cast(object value)
    {
      return (GFE) value;
    }
  }
}



namespace A
{
  internal sealed class DeviceInfoHandlerCast
  {
    internal static DeviceInfoHandler Cast(object value)
    {
      return (DeviceInfoHandler) value;
    }
  }
}



namespace A
{
  internal sealed class OydCast
  {
    internal static OYD Cast(object value)
    {
      return (OYD) value;
    }
  }
}



namespace A
{
  internal sealed class DeviceConnectionHandlerCast
  {
    internal static DeviceConnectionHandler Cast(object value)
    {
      return (DeviceConnectionHandler) value;
    }
  }
}



namespace A
{
  internal sealed class BlackBerryVenderIdsTypeHandle
  {
    internal static System.RuntimeTypeHandle Get()
    {
      // Gives the BlackBerryVenderIds type's runtime handle without needing an instance.
      return typeof(ZALRELIN.Device.Interop.BlackBerryVenderIds).TypeHandle;
    }
  }
}



namespace A
{
  internal sealed class WindowsPhoneVenderIdsTypeHandle
  {
    internal static System.RuntimeTypeHandle Get()
    {
      return typeof(ZALRELIN.Device.Interop.WindowsPhoneVenderIds).TypeHandle;
    }
  }
}



namespace A
{
  internal sealed class RydSafeCast
  {
    internal static RYD Cast(object value)
    {
      return value as RYD;
    }
  }
}



namespace A
{
  internal sealed class MobileConnectionHandlerCast
  {
    internal static MobileConnectionHandler Cast(object value)
    {
      return (MobileConnectionHandler) value;
    }
  }
}



namespace A
{
  internal sealed class DgeSafeCast
  {
    internal static DGE Cast(object value)
    {
      return value as DGE;
    }
  }
}



namespace A
{
  internal sealed class IekCast
  {
    internal static IEK Cast(object value)
    {
      return (IEK) value;
    }
  }
}



namespace A
{
  internal sealed class LmhHolder
  {
    /// <summary>
    /// Shared static slot that holds its default value until some code assigns it.
    /// </summary>
    internal static LMH Value;
  }
}



namespace A
{
  internal sealed class RydHolder
  {
    internal static RYD Value;
  }
}



namespace A
{
  internal sealed class DgeHolder
  {
    internal static DGE Value;
  }
}



namespace A
{
  internal sealed class GfeHolder
  {
    internal static GFE Value;
  }
}



namespace A
{
  /// <summary>
  /// Callback taking an LMH; MobileConnectionHandlerCast converts objects to this delegate type.
  /// </summary>
  public delegate void MobileConnectionHandler(LMH connection);
}



namespace A
{
  /// <summary>
  /// Callback taking a RYD; DeviceConnectionHandlerCast converts objects to this delegate type.
  /// </summary>
  public delegate void DeviceConnectionHandler(RYD connection);
}



namespace A
{
  /// <summary>
  /// Callback taking a DGE; DeviceInfoHandlerCast converts objects to this delegate type.
  /// </summary>
  public delegate void DeviceInfoHandler(DGE deviceInfo);
}
