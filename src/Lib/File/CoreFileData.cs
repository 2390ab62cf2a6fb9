/*
 * Holds a growable byte buffer with a cursor for reading and writing binary fields, plus an
 * in-memory store of named byte blocks. The Get methods read at Pointer and advance it; when the
 * bytes would run past Data.Length they return 0, an empty name or nothing, and leave Pointer as
 * it is. The Set methods write at Pointer, grow Data to fit exactly and advance. Size is the
 * logical length that Alloc and LoadCache set; no Set method changes it.
 */
using System;
using System.IO;
using System.Reflection;
using BRANENO.Lib.MathEx;
using BRANENO.Lib.String;

namespace BRANENO.Lib.File
{
    public class CoreFileData
    {
        /// <summary>
        /// Backing buffer; it can be longer than Size because it is only ever grown.
        /// </summary>
        public byte[] Data = new byte[16];
        public int Size;
        public int Pointer;

        /// <summary>
        /// Sets the logical size and grows Data only when it is too small; Pointer and the existing
        /// bytes are left as they are.
        /// </summary>
        public void Alloc(int size)
        {
            Size = size;
            if (Size > Data.Length)
            {
                Array.Resize(ref Data, Size);
            }
        }

        public void InitPointer(int offset = 0)
        {
            Pointer = CoreMath.Max(0, offset);
        }

        /// <summary>
        /// No bounds check here; each Get method tests its own read.
        /// </summary>
        public void SeekPointer(int size)
        {
            Pointer += size;
        }

        /// <summary>
        /// Compares the bytes of id with Data starting at offset, without moving Pointer.
        /// </summary>
        public bool CheckID(string id, int offset = 0)
        {
            byte[] data = new byte[256];
            CoreAnsiText.SetString(data, id);
            int length = CoreAnsiText.Length(data);
            return CoreAnsiText.Equal(Data, data, length, offset);
        }

        public void GetName(out string name, int size)
        {
            // The bound is Data.Length, not Size, so bytes past Size but inside the buffer are
            // still read.
            if (Pointer + size > Data.Length)
            {
                name = "";
                return;
            }
            CoreAnsiText.GetString(out name, Data, size, Pointer);
            Pointer += size;
        }

        public byte GetByte()
        {
            if (Pointer + 1 > Data.Length)
            {
                return 0;
            }
            byte val;
            unsafe
            {
                fixed (byte* p = &Data[0])
                {
                    val = *(p + Pointer);
                }
            }
            Pointer += 1;
            return val;
        }

        public int GetInt32()
        {
            if (Pointer + 4 > Data.Length)
            {
                return 0;
            }
            int val;
            unsafe
            {
                fixed (byte* p = &Data[0])
                {
                    // Four bytes in the machine's native byte order, the same order SetInt32
                    // writes.
                    val = *(int*)(p + Pointer);
                }
            }
            Pointer += 4;
            return val;
        }

        /// <summary>
        /// Copies size bytes into array at offset, or does nothing when they would run past Data.
        /// </summary>
        public void GetByteArray(byte[] array, int size, int offset = 0)
        {
            if (Pointer + size > Data.Length)
            {
                return;
            }
            Array.Copy(Data, Pointer, array, offset, size);
            Pointer += size;
            return;
        }

        /// <summary>
        /// Writes the name as a fixed field of exactly size bytes and advances by size.
        /// </summary>
        public void SetName(string name, int size)
        {
            byte[] dest = new byte[size + 1];
            Array.Clear(dest, 0, size);
            CoreAnsiText.SetString(dest, name);
            CoreAnsiText.Length(dest);
            // Grows Data to end exactly at the written field.
            if (Pointer + size > Data.Length)
            {
                Array.Resize(ref Data, Pointer + size);
            }
            for (int i = 0; i < size; i++)
            {
                Data[Pointer + i] = dest[i];
            }
            Pointer += size;

            return;
        }

        public void SetByte(byte val)
        {
            if (Pointer + 1 > Data.Length)
            {
                Array.Resize(ref Data, Pointer + 1);
            }
            unsafe
            {
                fixed (byte* p = &Data[0])
                {
                    *(p + Pointer) = val;
                }
            }
            Pointer += 1;
            return;
        }

        public void SetInt32(Int32 val)
        {
            if (Pointer + 4 > Data.Length)
            {
                Array.Resize(ref Data, Pointer + 4);
            }
            unsafe
            {
                fixed (byte* p = &Data[0])
                {
                    *(int*)(p + Pointer) = val;
                }
            }
            Pointer += 4;
            return;
        }

        public void SetByteArray(byte[] array, int size, int offset = 0)
        {
            if (Pointer + size > Data.Length)
            {
                Array.Resize(ref Data, Pointer + size);
            }
            Array.Copy(array, offset, Data, Pointer, size);
            Pointer += size;
            return;
        }

        /// <summary>
        /// All cached blocks lie back to back in CacheData; entry i starts at CacheIndex[i], is
        /// CacheLength[i] bytes long and is keyed by CacheName[i].
        /// </summary>
        byte[] CacheData = new byte[256];
        string[] CacheName = new string[32];
        int[] CacheIndex = new int[32];
        int[] CacheLength = new int[32];

        public void AddIntoCache(string filename)
        {
            AddIntoCache(filename, Data, Size);
        }
        /// <summary>
        /// Copies the first size bytes of data in as a new entry. Empty data, or a name CompareTo
        /// already finds, leaves the cache unchanged.
        /// </summary>
        public void AddIntoCache(string filename, byte[] data, int size)
        {
            if (size <= 0)
            {
                return;
            }
            for (int i = 0; i < NumberOfCache; i++)
            {
                if (CacheName[i].CompareTo(filename) == 0)
                {
                    return;
                }
            }
            // The three index arrays grow together, 32 entries at a time, so they always have the
            // same length.
            if (NumberOfCache + 1 > CacheName.Length)
            {
                Array.Resize(ref CacheName, NumberOfCache + 32);
                Array.Resize(ref CacheIndex, NumberOfCache + 32);
                Array.Resize(ref CacheLength, NumberOfCache + 32);
            }
            if (SizeOfCache + size > CacheData.Length)
            {
                Array.Resize(ref CacheData, SizeOfCache + size);
            }
            Array.Copy(data, 0, CacheData, SizeOfCache, size);
            CacheName[NumberOfCache] = filename;
            CacheIndex[NumberOfCache] = SizeOfCache;
            CacheLength[NumberOfCache] = size;
            SizeOfCache += size;
            NumberOfCache++;
        }
        public int NumberOfCache;
        public int SizeOfCache;

        public void ModifyCache(string filename)
        {
            ModifyCache(filename, Data, Size);
        }
        /// <summary>
        /// Replaces an entry's bytes, possibly with a new length, by rebuilding the whole store so
        /// that later entries shift. An unknown name does nothing.
        /// </summary>
        public void ModifyCache(string filename, byte[] data, int size)
        {
            int index = -1;
            for (int i = 0; i < NumberOfCache; i++)
            {
                if (CacheName[i].CompareTo(filename) == 0)
                {
                    index = i;
                    break;
                }
            }
            if (index >= 0)
            {
                // Change in the entry's length: a 100-byte store whose 10-byte entry becomes 30
                // bytes is rebuilt at 120 bytes.
                int newsize = size - CacheLength[index];
                byte[] newCacheData = new byte[SizeOfCache + newsize];
                int[] newCacheIndex = new int[NumberOfCache];
                int[] newCacheLength = new int[NumberOfCache];
                int point, len;
                point = 0;
                for (int i = 0; i < NumberOfCache; i++)
                {
                    if (i == index)
                    {
                        len = size;
                        Array.Copy(data, 0, newCacheData, point, len);
                    }
                    else
                    {
                        len = CacheLength[i];
                        Array.Copy(CacheData, CacheIndex[i], newCacheData, point, len);
                    }
                    newCacheIndex[i] = point;
                    newCacheLength[i] = len;
                    point += len;
                }
                CacheData = newCacheData;
                CacheIndex = newCacheIndex;
                CacheLength = newCacheLength;
                SizeOfCache = point;
            }
        }
        /// <summary>
        /// Copies the entry into Data and sets Size; Pointer is not reset. Names match ordinally
        /// ignoring case here, while AddIntoCache and ModifyCache use CompareTo.
        /// </summary>
        public bool LoadCache(string filename)
        {
            for (int i = 0; i < NumberOfCache; i++)
            {
                if (string.Compare(filename, CacheName[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    Size = CacheLength[i];
                    if (Size > Data.Length)
                    {
                        Array.Resize(ref Data, Size);
                    }
                    Array.Copy(CacheData, CacheIndex[i], Data, 0, Size);
                    return true;
                }
            }
            return false;
        }
    }
}
