using System;
using System.IO;


namespace Utils
{

	public class BinaryStream
	{
		public bool IsEofOrError;
		/// <summary>
		/// One scratch buffer serves all reads and writes, so one instance must not be used by two
		/// threads at once.
		/// </summary>
		readonly byte[] buffer = new byte [16];

		// Формат представления данных - машиннозависимый или фиксированный порядок байт? 
		public bool DataIsBigEndian { get; set; }

		// Поток для чтения/записи
		public Stream BaseStream { get; private set; }

		public BinaryStream (Stream baseStream, bool dataIsBigEndian)
		{
			BaseStream = baseStream;
			DataIsBigEndian = dataIsBigEndian;
		}

		#region Read

		/// <summary>
		/// Прочитать последовательность байт из потока.
		/// </summary>
		/// <param name="buffer">Массив байт для записи данных.</param>
		/// <param name="offset">Смещение в массиве.</param>
		/// <param name="count">Количество читаемых байт.</param>
		/// <returns>Кол-во считанных байт (число меньше count - конец данных достигнут). 
		/// Если произошла ошибка, то исключение.</returns>
		public int Read (byte[] buffer, int offset, int count)
		{
			// Leaves IsEofOrError untouched; stream exceptions reach the caller.
			return BaseStream.Read (buffer, offset, count);
		}

		/// <summary>
		/// Считать байт из потока.
		/// </summary>
		public byte ReadByte ()
		{
			// On a short read the value is still built from the buffer, partly from bytes of an
			// earlier call; check IsEofOrError after every read.
			FillBuffer (1);
			return buffer [0];
		}

		/// <summary>
		/// Считать целое беззнаковое двухбайтовое значение из потока.
		/// </summary>
		public ushort ReadUInt16 ()
		{
			FillBuffer (2);
			if (!DataIsBigEndian)
				return (ushort) ((buffer [1] << 8) + buffer [0]);
			return (ushort) ((buffer [0] << 8) + buffer [1]);
		}

		/// <summary>
		/// Считать целое знаковое двухбайтовое значение из потока.
		/// </summary>
		public short ReadInt16 ()
		{
			// Bits are reinterpreted, not range-checked: 0xFFFF becomes -1.
			return (short) ReadUInt16 ();
		}

		/// <summary>
		/// Считать целое знаковое четырехбайтовое значение из потока.
		/// </summary>
		public int ReadInt32 ()
		{
			return (int) ReadUInt32 ();
		}

		/// <summary>
		/// Считать целое беззнаковое четырехбайтовое значение из потока.
		/// </summary>
		public uint ReadUInt32 ()
		{
			FillBuffer (4);
			if (!DataIsBigEndian)
				return (uint) (buffer [3] << 24) + (uint) (buffer [2] << 16) + (uint) (buffer [1] << 8) + buffer [0];
			return (uint) (buffer [0] << 24) + (uint) (buffer [1] << 16) + (uint) (buffer [2] << 8) + buffer [3];
		}

		/// <summary>
		/// Считать целое беззнаковое четырехбайтовое значение из потока, а также задать порядок байт.
		/// </summary>
		public uint ReadUInt32 (bool dataIsBigEndian)
		{
			// This overload ignores DataIsBigEndian and uses the argument.
			FillBuffer (4);
			if (!dataIsBigEndian)
				return (uint) (buffer [3] << 24) + (uint) (buffer [2] << 16) + (uint) (buffer [1] << 8) + buffer [0];
			return (uint) (buffer [0] << 24) + (uint) (buffer [1] << 16) + (uint) (buffer [2] << 8) + buffer [3];
		}

		/// <summary>
		/// Считать целое знаковое восьмибайтовое значение из потока.
		/// </summary>
		public long ReadInt64 ()
		{
			return (long) ReadUInt64 ();
		}

		/// <summary>
		/// Считать целое беззнаковое восьмибайтовое значение из потока.
		/// </summary>
		public ulong ReadUInt64 ()
		{
			FillBuffer (8);
			if (!DataIsBigEndian)
				return ((ulong) buffer [7] << 56) + ((ulong) buffer [6] << 48) + ((ulong) buffer [5] << 40) + ((ulong) buffer [4] << 32) + ((ulong) buffer [3] << 24) + ((ulong) buffer [2] << 16) + ((ulong) buffer [1] << 8) + (ulong) buffer [0];
			return ((ulong) buffer [0] << 56) + ((ulong) buffer [1] << 48) + ((ulong) buffer [2] << 40) + ((ulong) buffer [3] << 32) + ((ulong) buffer [4] << 24) + ((ulong) buffer [5] << 16) + ((ulong) buffer [6] << 8) + (ulong) buffer [7];
		}

		/// <summary>
		/// Заполнить буфер данными из потока с проверкой на ошибки и конец файла.
		/// </summary>
		/// <param name="numBytes">Кол-во байт в 0..buffer.Length</param>
		protected void FillBuffer (int numBytes)
		{
			if (numBytes > buffer.Length)
				throw new ArgumentOutOfRangeException (numBytes + " > " + buffer.Length);

			var num = Math.Min (numBytes, buffer.Length);
			try {
				// A single Read call: fewer bytes than asked, even before the real end, is
				// reported as end of data.
				var got = BaseStream.Read (buffer, 0, num);
				// Set on every call, so the flag reflects only the last read.
				IsEofOrError = (got < num);
			} catch {
				IsEofOrError = true;
			}
		}
		#endregion

		#region Write

		/// <summary>
		/// Записать последовательность байт в поток.
		/// </summary>
		/// <param name="buffer">Массив байт для записи в поток.</param>
		/// <param name="offset">Смещение в массиве.</param>
		/// <param name="count">Количество записываемых байт.</param>
		public void Write (byte[] buffer, int offset, int count)
		{
			// Unlike the typed writers, exceptions propagate and IsEofOrError is not changed.
			BaseStream.Write (buffer, offset, count);
		}

		/// <summary>
		/// Записать байт в поток с проверкой на ошибку ввода/вывода.
		/// </summary>
		/// <param name="val">Байт для записи в поток.</param>
		public void WriteByte (byte val)
		{
			try {
				BaseStream.WriteByte (val);
				IsEofOrError = false;
			} catch {
				IsEofOrError = true;
			}
		}

		/// <summary>
		/// Записать короткое целое в поток в формате машины.
		/// </summary>
		public void WriteInt16 (Int16 val)
		{
			WriteUInt16 ((ushort) val);
		}

		/// <summary>
		/// Записать двухбайтовое беззнаковое целое в поток в формате машины с проверкой на ошибку ввода/вывода.
		/// </summary>
		/// <param name="val">Значение для записи.</param>
		public void WriteUInt16 (UInt16 val)
		{
			try {
				if (DataIsBigEndian) {
					// Big-endian: 0x1234 is written as 0x12, 0x34.
					buffer [0] = (byte) (val >> 8);
					buffer [1] = (byte) val;
				} else {
					buffer [0] = (byte) val;
					buffer [1] = (byte) (val >> 8);
				}
				BaseStream.Write (buffer, 0, 2);
				IsEofOrError = false;
			} catch {
				IsEofOrError = true;
			}
		}

		/// <summary>
		/// Записать длинное целое в поток в формате машины.
		/// </summary>
		public void WriteInt32 (Int32 val)
		{
			WriteUInt32 ((uint) val);
		}

		/// <summary>
		/// Записать четырехбайтовое беззнаковое целое в поток в формате машины с проверкой на ошибку ввода/вывода.
		/// </summary>
		/// <param name="val">Значение для записи.</param>
		public void WriteUInt32 (UInt32 val)
		{
			try {
				if (DataIsBigEndian) {
					buffer [0] = (byte) (val >> 24);
					buffer [1] = (byte) ((val >> 16) & 0xFF);
					buffer [2] = (byte) ((val >> 8) & 0xFF);
					buffer [3] = (byte) val;
				} else {
					buffer [0] = (byte) val;
					buffer [1] = (byte) ((val >> 8) & 0xFF);
					buffer [2] = (byte) ((val >> 16) & 0xFF);
					buffer [3] = (byte) (val >> 24);
				}
				BaseStream.Write (buffer, 0, 4);
				IsEofOrError = false;
			} catch {
				IsEofOrError = true;
			}
		}

		/// <summary>
		/// Записать четырехбайтовое беззнаковое целое в поток в формате машины с проверкой на ошибку ввода/вывода.
		/// </summary>
		public void WriteUInt32 (UInt32 val, bool dataIsBigEndian)
		{
			try {
				if (dataIsBigEndian) {
					buffer [0] = (byte) (val >> 24);
					buffer [1] = (byte) ((val >> 16) & 0xFF);
					buffer [2] = (byte) ((val >> 8) & 0xFF);
					buffer [3] = (byte) val;
				} else {
					buffer [0] = (byte) val;
					buffer [1] = (byte) ((val >> 8) & 0xFF);
					buffer [2] = (byte) ((val >> 16) & 0xFF);
					buffer [3] = (byte) (val >> 24);
				}
				BaseStream.Write (buffer, 0, 4);
				IsEofOrError = false;
			} catch {
				IsEofOrError = true;
			}
		}

		/// <summary>
		/// Записать длинное длинное целое в поток в формате машины.
		/// </summary>
		public void WriteInt64 (Int64 val)
		{
			WriteUInt64 ((ulong) val);
		}

		/// <summary>
		/// Записать длинное длинное беззнаковое целое в поток в формате машины с проверкой на ошибку ввода/вывода.
		/// </summary>
		/// <param name="val">Значение для записи.</param>
		public void WriteUInt64 (UInt64 val)
		{
			try {
				if (DataIsBigEndian) {
					buffer [0] = (byte) (val >> 56);
					buffer [1] = (byte) ((val >> 48) & 0xFF);
					buffer [2] = (byte) ((val >> 40) & 0xFF);
					buffer [3] = (byte) ((val >> 32) & 0xFF);
					buffer [4] = (byte) ((val >> 24) & 0xFF);
					buffer [5] = (byte) ((val >> 16) & 0xFF);
					buffer [6] = (byte) ((val >> 8) & 0xFF);
					buffer [7] = (byte) val;
				} else {
					buffer [0] = (byte) val;
					buffer [1] = (byte) ((val >> 8) & 0xFF);
					buffer [2] = (byte) ((val >> 16) & 0xFF);
					buffer [3] = (byte) ((val >> 24) & 0xFF);
					buffer [4] = (byte) ((val >> 32) & 0xFF);
					buffer [5] = (byte) ((val >> 40) & 0xFF);
					buffer [6] = (byte) ((val >> 48) & 0xFF);
					buffer [7] = (byte) (val >> 56);
				}
				BaseStream.Write (buffer, 0, 8);
				IsEofOrError = false;
			} catch {
				IsEofOrError = true;
			}
		}

		/// <summary>
		/// Записать все не ноль символы как ASCII.
		/// </summary>
		public bool WriteAscii (string data)
		{
			return BaseStream.WriteAscii (data);
		}

		// Записать в поток size байт (значением filler, если оно задано, иначе нулями)
		public long FillOutput (long size, byte? filler = null)
		{
			try {
				// A new array is already zeroed, so MemSet runs only for a non-zero filler.
				var fill = new byte [8 * 1024];
				if (filler != null && (int?) filler != 0x00)
					fill.MemSet (0, fill.Length, (byte) filler);
				long got = 0;
				while (size > 0) {
					// Never above 8192, so the cast to int is exact.
					long num = Math.Min (fill.Length, size);
					// Write throws on failure, giving -1; bytes already written stay in the
					// stream. Size of zero or less returns 0.
					Write (fill, 0, (int) num);
					size -= num;
					got += num;
				}
				return got;
			} catch {
			}
			return -1;
		}
		#endregion

		// common

		// Установить текущую позицию потока в pos с проверкой на успешность
		public bool TrySetPos (long pos)
		{
			return BaseStream.TrySetPos (pos);
		}

		// Перейти в начало потока.
		public bool TrySeekToBeg ()
		{
			return BaseStream.TrySetPos (0);
		}

		// Перейти в конец потока.
		public bool TrySeekToEnd ()
		{
			return TrySeekTo (0, SeekOrigin.End);
		}

		// Получить текущую позицию в потоке с проверкой на успешность
		public bool TryGetPos (out long pos)
		{
			pos = 1;
			try {
				pos = BaseStream.Position;
				return true;
			} catch {
			}
			return false;
		}

		// Возвратить текущую позицию потока или -1, если ошибка.
		public long GetPos ()
		{
			try {
				return BaseStream.Position;
			} catch {
			}
			return -1;
		}

		// Перейти в указанную позицию потока с проверкой на успешность
		public bool TrySeekTo (long pos, SeekOrigin origin)
		{
			try {
				BaseStream.Seek (pos, origin);
				return true;
			} catch {
			}
			return false;
		}

		// Возвратить размер потока или -1, если ошибка.
		public long TryGetLength ()
		{
			try {
				return BaseStream.Length;
			} catch {
			}
			return -1;
		}

		// Изменить размер потока с проверкой на успешность
		public bool TrySetLength (long length)
		{
			try {
				BaseStream.SetLength (length);
				return true;
			} catch {
			}
			return false;
		}

		// Размер потока.
		public long Length { get { return BaseStream.Length; } }
	}
}
