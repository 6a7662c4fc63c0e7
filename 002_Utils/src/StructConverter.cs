using System.Runtime.InteropServices;


namespace Utils
{
    /// <summary>
    /// Converts structs to and from their marshalled byte layout through a temporary unmanaged
    /// buffer.
    /// </summary>
    public static class StructConverter 
    {
        /// <summary>
        /// converts struct to byte[]
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="TStruct"></param>
        /// <returns></returns>
        public static byte[] StructToBytes<T>(T TStruct) where T : struct
        {
            //initializing return value
            var size = Marshal.SizeOf(typeof(T));
            // The size comes from the marshalled layout, which can differ from the managed size.
            var inBuffer = new byte[size];
            
            //Allocate some unmanaged memory and copy the struct then copy bytes into byte array buffer
            var unManagedBufferPtr = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(TStruct, unManagedBufferPtr, false);
            Marshal.Copy(unManagedBufferPtr, inBuffer, 0, size);
            Marshal.FreeHGlobal(unManagedBufferPtr);
            
            return inBuffer;
        }

        /// <summary>
        /// converts byte[] to struct
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="TBytes"></param>
        /// <returns></returns>
        public static T BytesToStructure<T>(byte[] TBytes) where T : struct
        {
            var size = Marshal.SizeOf(typeof (T));

            var inputKeyPtr = Marshal.AllocHGlobal(size);
            // TBytes must hold at least size bytes or Marshal.Copy throws. Extra bytes are
            // ignored.
            Marshal.Copy(TBytes, 0, inputKeyPtr, size);

            // Fields are read from the unmanaged copy, so the buffer can be freed afterwards.
            var managedKeyStruct = (T) Marshal.PtrToStructure(inputKeyPtr, typeof (T));
            Marshal.FreeHGlobal(inputKeyPtr);
            
            return managedKeyStruct;
        }
    }
}
