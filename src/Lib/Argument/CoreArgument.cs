/*
 * Keeps key/value pairs packed in one growable byte buffer, each item laid out as a 2-byte key
 * length, a 2-byte value length, the key bytes, then the value bytes. The typed Set overloads turn
 * strings and numbers into bytes and append through the byte-array Set. The typed Get overloads
 * look up through the byte-array Get and convert back, returning a default on a miss. Lookups scan
 * from the start, so for a repeated key the first stored item wins. LoadCore and SaveCore move the
 * buffer as a 16-byte name tag, Size, NumberOfItem, then the raw bytes.
 */
using BRANENO.Lib.FileDT;

namespace BRANENO.Lib.Argument {
	// [Key] (tag) - [Val] data
	public class CoreArgument {
		/// <summary>
		/// Size of the scratch buffer the key is written into before its length is measured.
		/// </summary>
		public const int SIZE_KEY_MAX = 256;
		public const int SIZE_VAL_MAX = 32768;
		public const int SIZE_HEADER = 24;

		//data           ～ +size   [key-len+val-len+key+val]
		public byte[] Data = new byte[256];
		/// <summary>
		/// Bytes of Data in use; Data.Length can be larger.
		/// </summary>
		public int Size;
		public int NumberOfItem;

		public CoreArgument() {
		}

		/// <summary>
		/// Only the counters reset; later Sets overwrite the old bytes from offset 0.
		/// </summary>
		public void SetStart() {
			Size = NumberOfItem = 0;
		}
		/// <summary>
		/// A null value adds nothing; the encoded bytes are measured by CoreAnsiText.Length because
		/// lenVal stays 0.
		/// </summary>
		public void Set(string key, string val, bool isUnicode=false) {
			if (val != null) {
				byte[] temp;
				if (isUnicode) {
					temp = System.Text.Encoding.GetEncoding("utf-8").GetBytes(val);
				} else {
					temp = System.Text.Encoding.GetEncoding("us-ascii").GetBytes(val);
				}
				Set(key, temp);
			}
		}
		public void Set(string key, int val) {
			byte[] temp = new byte[64];
			String.CoreAnsiText.IntToString(temp, val);
			Set(key, temp); }
		/// <summary>
		/// The uint is cast to int, so in an unchecked context 3000000000 is stored as -1294967296
		/// and the uint Get casts it back.
		/// </summary>
		public void Set(string key, uint val) {
			byte[] temp = new byte[64];
			String.CoreAnsiText.IntToString(temp, (int)val);
			Set(key, temp); }
		public void Set(string key, double val) {
			byte[] temp = new byte[64];
			String.CoreAnsiText.DoubleToString(temp, val);
			Set(key, temp); }


		/// <summary>
		/// With lenVal at 0 or below, the value length is measured up to SIZE_VAL_MAX; an empty key
		/// or value stores nothing.
		/// </summary>
		unsafe public void Set(string key, byte[] val, int lenVal=0) {
			int lenKey, lenData;
			byte[] temp = new byte[SIZE_KEY_MAX];
			System.Array.Clear(temp, 0, SIZE_KEY_MAX);
			String.CoreAnsiText.SetString(temp, key);
			lenKey = String.CoreAnsiText.Length(temp, SIZE_KEY_MAX);
			if (lenVal <= 0) {
				lenData = String.CoreAnsiText.Length(val, SIZE_VAL_MAX);
			} else {
				lenData = lenVal;
			}
			if (lenKey <= 0 || lenData <= 0) {
				return;
			}
			// Key "ab" with value "123" needs 2+2+2+3 = 9 bytes.
			int itemsize = 2+2+lenKey+lenData;
			if (Size+itemsize >= Data.Length) {
				// Grows to exactly the bytes needed.
				System.Array.Resize(ref Data, Size+itemsize);
			}
			// Both lengths are written as 16-bit values in machine byte order.
			fixed (byte* dataPtr=&Data[0], keyPtr=&temp[0], valPtr=&val[0]) {
				byte* P = dataPtr + Size;
				*(short*)P = (short)lenKey; P+=2;
				*(short*)P = (short)lenData; P+=2;
				for (int i=0; i<lenKey; i++) {
					*(P++) = keyPtr[i];
				}
				for (int i=0; i<lenData; i++) {
					*(P++) = valPtr[i];
				}
			}
			Size += itemsize;
			NumberOfItem++;
		}

		/// <summary>
		/// Bytes are decoded over the whole maxlen and cut at the first NUL, dropping the zero
		/// padding of the fresh buffer.
		/// </summary>
		public void Get(string key, string defaults, out string result, int maxlen=0, bool isUnicode=false) {
			if (maxlen <= 0) {
				maxlen = SIZE_VAL_MAX;
			}
			byte[] temp = new byte[maxlen+1];
			byte[] temp2 = new byte[maxlen+1];
			if (Get(key, temp2, temp, maxlen)) {
				if (isUnicode) {
					result = System.Text.Encoding.GetEncoding("utf-8").GetString(temp, 0, maxlen);
				} else {
					result = System.Text.Encoding.GetEncoding("us-ascii").GetString(temp, 0, maxlen);
				}
			} else {
				result = defaults;
			}
			int indexEnd = result.IndexOf('\0');
			if (indexEnd >= 0) {
				result = result.Substring(0, indexEnd);
			}
		}
		public int Get(string key, int defaults) {
			byte[] temp = new byte[64];
			// One buffer serves as default and result; on a miss the caller's default is returned
			// instead.
			if (Get(key, temp, temp, 0)) {
				return String.CoreAnsiText.StringToInt(temp);
			} else {
				return defaults;
			}
		}
		public uint Get(string key, uint defaults) {
			byte[] temp = new byte[64];
			if (Get(key, temp, temp, 0)) {
				return (uint)String.CoreAnsiText.StringToInt(temp);
			} else {
				return defaults;
			}
		}
		public double Get(string key, double defaults) {
			byte[] temp = new byte[64];
			if (Get(key, temp, temp, 0)) {
				return String.CoreAnsiText.StringToDouble(temp);
			} else {
				return defaults;
			}
		}

		/// <summary>
		/// Copies at most maxlen bytes and writes no terminator, so the result must already be
		/// zeroed; on a miss defaults are copied into result.
		/// </summary>
		unsafe public bool Get(string key, byte[] defaults, byte[] result, int maxlen=0) {
			if (maxlen <= 0) {
				maxlen = result.Length;
			}
			int lenKey, lenData;
			byte[] temp = new byte[SIZE_KEY_MAX];
			System.Array.Clear(temp, 0, SIZE_KEY_MAX);
			String.CoreAnsiText.SetString(temp, key);
			int lenWant = key.Length;
			fixed (byte* dataPtr=&Data[0]) {
				byte *P2 = dataPtr;
				// The scan stops at the first header or item that would pass this limit, or at a
				// zero length.
				int limit = Lib.MathEx.CoreMath.Min(Size, Data.Length);
				for (int i=0; i<NumberOfItem; i++) {
					int pos = (int)(P2 - dataPtr);
					if (pos + 4 > limit) {
						break;
					}
					lenKey = *(short*)P2;
					P2 += 2;
					lenData = *(ushort*)P2;
					P2 += 2;
					if (lenKey <= 0 || lenData <= 0) {
						break;
					}
					if (pos + 4 + lenKey + lenData > limit) {
						break;
					}
					// The stored key starts right after the header, and its value follows lenKey
					// bytes later.
					if (lenKey == lenWant && Lib.String.CoreAnsiText.Equal(Data, temp, lenKey, (int)(P2-dataPtr))) {
						for (int j=0; j<Lib.MathEx.CoreMath.Min(maxlen, lenData); j++) {
							result[j] = Data[(P2 - dataPtr) + lenKey + j];
						}
						return true;
					}
					P2 += lenKey + lenData;
				}
				String.CoreAnsiText.Copy(result, defaults);
			}
			return false;
		}

		public bool Load(string filename) {
			CoreFileDT filedata = new CoreFileDT();
			if (!filedata.Load(filename)) {
				return false;
			}
			return LoadCore(filedata.FileData);
		}

		public bool Save(string filename) {
			CoreFileDT filedata = new CoreFileDT();
			SaveCore(filedata.FileData);
			return filedata.Save(filename);
		}

		public bool LoadCore(File.CoreFileData filedata) {
			if (!filedata.CheckID("BRANENO Argument")) {
				return false;
			}
			// Skips the 16-byte name tag checked above.
			filedata.InitPointer(16);
			int size = filedata.GetInt32();
			int numberOfItem = filedata.GetInt32();
			// Negative counts leave the current contents untouched.
			if (size < 0 || numberOfItem < 0) {
				return false;
			}
			Size = size;
			NumberOfItem = numberOfItem;
			// The buffer only grows; bytes past Size keep their old content.
			if (Size > Data.Length) {
				System.Array.Resize(ref Data, Size);
			}
			filedata.GetByteArray(Data, Size, 0);
			return true;
		}

		public void SaveCore(File.CoreFileData filedata) {
			// Writes in the order LoadCore reads.
			filedata.InitPointer(0);
			filedata.SetName("BRANENO Argument", 16);
			filedata.SetInt32(Size);
			filedata.SetInt32(NumberOfItem);
			filedata.SetByteArray(Data, Size);
		}
	}
}
