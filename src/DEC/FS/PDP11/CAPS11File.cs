using System;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Std;
using Ru.RenleRen.DEC.OS.PDP11;
using Ru.RenleRen.Types;

namespace Ru.RenleRen.DEC.FS.PDP11
{
    /// <summary>
    /// Класс файла с данными в файл-системе CAPS-11.
    /// </summary>
    public class CAPS11File : BFile
    {
        /// <summary>
        /// Заголовок файла на ленте.
        /// </summary>
        public CAPS11FileHeader FileHeader = new CAPS11FileHeader { SentinelFileFlag = (byte)' ', RecordLength = CAPS11Consts.DefaultBlockSize, UnUsedTrailer = new byte[12] };

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="parent">Файл системы, которой данный файл принадлежит.</param>
        public CAPS11File(BFileSystem parent)
            : base(parent)
        {
        }

        /// <summary>
        /// Тип файла.
        /// </summary>
        public CAPS11FileTypes FileType
        {
            // Every header-derived property reads FileHeader directly; a file that came without
            // a tape header has an ordinary one: 128-byte records, not the sentinel.
            get { return FileHeader.FileType; }
        }

        /// <summary>
        /// Длина записи.
        /// </summary>
        public UInt16 RecordLength
        {
            get { return FileHeader.RecordLength; }
        }

        /// <summary>
        /// Порядковый номер файла.
        /// </summary>
        public Byte FileSequenceNumber
        {
            get { return FileHeader.FileSequenceNumber; }
        }

        /// <summary>
        /// Длина продолжения записи заголовка.
        /// </summary>
        public Byte HeaderContinuationLength
        {
            get { return FileHeader.HeaderContinuationLength; }
        }

        /// <summary>
        /// Соответствующий файлу поток данных файла.
        /// </summary>
        public BSimpleBlocksStream DataStream
        {
            // Returns whatever stream is registered as Data, cast to the block stream type; the
            // cast fails at run time if another stream type was added under Data.
            get { return (BSimpleBlocksStream)Streams.GetStream(Stream.Data); }
            // The setter adds the stream to the collection; which slot it fills depends on the
            // stream's own Type, not on this property.
            set { Streams.AddStream(value); }
        }

        /// <summary>
        /// Соответствующий файлу поток заголовка файла.
        /// </summary>
        public BTextStream HeaderStream
        {
            // The header is kept as a text stream holding the serialized header fields, so it can
            // be exported and imported as text.
            get { return (BTextStream)Streams.GetStream(Stream.Header); }
            set { Streams.AddStream(value); }
        }

        /// <summary>
        /// Освобождение неуправляемых ресурсов.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
        }
    }
}
