using System;
using Ru.RenleRen.Common.FS;

namespace Ru.RenleRen.DEC.FS.PDP11
{
	/// <summary>
	/// Файл на файловой системе DOS-11.
	/// </summary>
	public class DOS11File : BFile
	{
		#region DOS-11 spec

		/// <summary>
		/// Код защиты файла.
		/// </summary>
		public byte ProtectionCode;

		/// <summary>
		/// Цепочка блоков - 512*cnt байт
		/// </summary>
		public DOS11BlockList BlockList;

		/// <summary>
		/// Contiguous file: consecutive blocks without link words (bit 15 of the UFD date word).
		/// </summary>
		public bool IsContiguous;

		#endregion // DOS-11 spec

		/// <summary>
		/// 512-байтный указатель на данные.
		/// </summary>
		private readonly Int32 iDataPtr;

		/// <summary>
		/// Конструктор класса файла DOS-11
		/// </summary>
		/// <param name="parent">Файловая система, где ему быть</param>
		public DOS11File(BFileSystem parent) : base(parent)
		{
			// Starts with an empty block list; file size in bytes is 512 times its block count, so
			// 3 blocks is 1536 bytes.
			BlockList = new DOS11BlockList();
		}

		/// <summary>
		/// Поток данных относительно 512-байтных блоков.
		/// </summary>
		public BFixedBlocksSizeStream DataStream
		{
			// The cast throws if the data stream registered under Stream.Data is not a
			// BFixedBlocksSizeStream.
			get { return (BFixedBlocksSizeStream)Streams.GetStream(Stream.Data); }
			// The setter adds a stream rather than replacing one by key.
			set { Streams.AddStream(value); }
		}

		/// <summary>
		/// Уничтожение класса по всем пунктам.
		/// </summary>
		public override void Destroy()
		{
			base.Destroy();
			// The base cleanup runs first; afterwards BlockList is null, so the object must not be
			// used further.
			BlockList = null;
		}
	}
}
