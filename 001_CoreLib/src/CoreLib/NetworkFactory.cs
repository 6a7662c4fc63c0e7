/*
 * Builds byte packets from two header classes, each laid out as an 8-byte header followed by a
 * copied payload. ConfigAttribute and BookmarkSet write their enum value into byte 0, a second
 * byte into byte 1 and two 16-bit fields into bytes 4 to 7. BookmarkSet also fills bytes 2 and 3
 * with a ones'-complement checksum computed over the whole packet. Allocation and payload length
 * both go through ClientType.HideDevice and NodeFactory.HideDevice.
 */
using System;

namespace CoreLib {
  public static class NetworkFactory {
    public enum AssistantSettings : byte {
      keywordsInitialized = 1,
      currentData = 2,
      logID = 3,
      queryHeader = 4,
      handlerHandle = 128,
      currentAddress = 129,
      versionCount = 130,
      idLength = 131,
      lastReason = 132,
      lockMap = 133,
      lockEnabled = 134,
      filterDisposed = 135,
      nextOutput = 136
    }

    public enum BitmapType : byte {
      keywordsInitialized = 0,
      currentData = 8,
      logID = 13,
      queryHeader = 14,
      handlerHandle = 15,
      currentAddress = 16,
      versionCount = 2,
      idLength = 3,
      lastReason = 4,
      lockMap = 5,
      lockEnabled = 11,
      filterDisposed = 12
    }

    public const short keywordsInitialized = 8;

    public const byte zr = 32;

    public const short currentData = 20;

    public const short logID = 28;

    public const short queryHeader = 48;

    public const short handlerHandle = 40;

    public const short currentAddress = 48;

    public const short versionCount = 8;

    public class ConfigAttribute {
      public NetworkFactory.AssistantSettings keywordsInitialized;

      public byte bop;

      public ushort boq;

      public ushort currentData;

      public ushort logID;

      public byte[] bor;

      public byte[] HideDevice() {
        // The header takes 8 bytes; the payload is copied starting at offset 8.
        byte[] array = ClientType.HideDevice(8 + (int)NodeFactory.HideDevice(bor));
        array[0] = (byte)keywordsInitialized;
        array[1] = bop;
        Buffer.BlockCopy(bor, 0, array, 8, (int)NodeFactory.HideDevice(bor));
        // BitConverter writes in host byte order, so these 16-bit fields are not converted to
        // network order.
        Buffer.BlockCopy(BitConverter.GetBytes(currentData), 0, array, 4, 2);
        Buffer.BlockCopy(BitConverter.GetBytes(logID), 0, array, 6, 2);
        return array;
      }
    }

    public class BookmarkSet {
      public NetworkFactory.BitmapType keywordsInitialized;

      public byte bos;

      public ushort bot;

      public ushort currentData;

      public byte[] bou;

      public byte[] HideDevice() {
        byte[] array = ClientType.HideDevice(8 + (int)NodeFactory.HideDevice(bou));
        array[0] = (byte)keywordsInitialized;
        array[1] = bos;
        Buffer.BlockCopy(bou, 0, array, 8, (int)NodeFactory.HideDevice(bou));
        Buffer.BlockCopy(BitConverter.GetBytes(bot), 0, array, 4, 2);
        Buffer.BlockCopy(BitConverter.GetBytes(currentData), 0, array, 6, 2);
        // Sum the packet as 16-bit words; with 9 bytes, the words at 0, 2, 4 and 6 are added, then
        // byte 8 alone.
        ulong sum = 0uL;
        int index = 0;
        while (index < (int)NodeFactory.HideDevice(array) - 1) {
          sum += BitConverter.ToUInt16(array, index);
          index += 2;
        }
        if (index != (int)NodeFactory.HideDevice(array)) {
          sum += array[index];
        }
        // Fold carries into the low 16 bits: 0x12345 becomes 0x2346, and the second fold absorbs
        // any carry the first one produces.
        sum = (sum >> 16) + (sum & 65535uL);
        sum += sum >> 16;
        // Store the ones' complement of the folded sum in bytes 2 and 3, so 0x2346 becomes 0xDCB9.
        Buffer.BlockCopy(BitConverter.GetBytes((ushort)(sum ^ 18446744073709551615uL)), 0, array, 2, 2);
        return array;
      }
    }
  }
}
