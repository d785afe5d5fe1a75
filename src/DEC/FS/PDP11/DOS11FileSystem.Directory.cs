using System;

using Ru.RenleRen.DEC.OS.PDP11;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Support.Converters;
using Ru.RenleRen.Helpers;

namespace Ru.RenleRen.DEC.FS.PDP11
{
	/// <summary>
	/// Утилитный класс по работе с именем UFD каталога нестандартного формата
	/// </summary>
	public class UserFilesDirectory : BDirectory
	{
		#region DirectoryName

		/// <summary>
		/// Проверяет нестандартный формат имени на валидность для таковых
		///	в DOS-11.
		/// </summary>
		/// <param name="dirName">Проверяемое имя каталога без контрольных [ ]</param>
		/// <returns>True - это имя каталога в DOS-11</returns>
		public static bool IsNotNamedAndNotZeroZero(string dirName)
		{
			// Only a pair of octal parts, each at most 377 octal (255), both non-zero, yields
			// true; a wrong length, a missing comma or an unparsable part yields false.
			bool result = false;
			dirName = dirName.TrimStart('[').TrimEnd(']'); // обработка случая, если по ошибке переданы []
			// "377,377" is 7 characters, so 8 or more can never be a valid pair; shorter strings
			// still go through the part checks.
			if (dirName.Length < 8) // запись вида PPP,PPP не длиннее 7 символов
			{
				string[] parts = dirName.Split(',');
				if (parts.Length == 2)
				{
					// каждая из частей этой записи есть 8-ричное число в допустимых пределах
					int uicPart = 0;
					int firstPart;
					// The && short-circuits, so firstPart is only assigned when the left call
					// runs, which it always does; uicPart keeps 0 if the first part fails.
					result = IsGoodUFDPart(parts[0], out firstPart) && IsGoodUFDPart(parts[1], out uicPart);
					if (result)
					{
						// нулевые части не позволяем
						result = (firstPart > 0) && (uicPart > 0);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Проверяет нестандартный формат имени на отсутствие каких либо ошибок,
		/// тем самым определяя, есть ли здесь имя каталога.
		/// </summary>
		/// <param name="dirName">Имя каталога</param>
		/// <returns>Есть ли?</returns>
		public static bool IsNamed(string dirName)
		{
			// Starting from true means anything that is not a two-part comma string counts as a
			// name; only a pair of valid octal parts flips it to false.
			bool result = true;
			dirName = dirName.TrimStart('[').TrimEnd(']'); // обработка случая, если по ошибке переданы []
			if (dirName.Length < 8) // запись вида PPP,PPP не длиннее 7 символов
			{
				string[] parts = dirName.Split(',');
				if (parts.Length == 2)
				{
					// каждая из частей этой записи есть 8-ричное число в допустимых пределах
					int uicPart = 0;
					// Both parts write into the same out variable because only the validity
					// matters here; zero parts count as valid, unlike in IsNotNamedAndNotZeroZero.
					result = !IsGoodUFDPart(parts[0], out uicPart) || !IsGoodUFDPart(parts[1], out uicPart);
				}
			}
			return result; // сложно описывать, но все дело в инверсии начального значения
		}

		/// <summary>
		/// Проверяет нестандартный формат имени на наличие только числовых частей, что обязательно для UFD
		/// в DOS-11.
		/// </summary>
		/// <param name="dirName">Имя каталога UFD без []</param>
		/// <returns>Действительно ли?</returns>
		public static bool IsNoNamed(string dirName)
		{
			bool result = false;
			dirName = dirName.TrimStart('[').TrimEnd(']'); // обработка случая, если по ошибке переданы []
			// This form has no comma: exactly six characters split as 3+3, for example "001002"
			// gives "001" and "002".
			if (dirName.Length == 6)
			{
				string first = dirName.Substring(0, 3);
				string second = dirName.Substring(3, 3);
				int uicPart = 0;
				// Zero parts pass here, so "000000" is accepted.
				result = IsGoodUFDPart(first, out uicPart) && IsGoodUFDPart(second, out uicPart);
			}
			return result;
		}

		/// <summary>
		/// Контролирует верность конкретного элемента UFD - PPN <= 377 (8-ричное)
		/// </summary>
		/// <param name="part">PPN-часть UFD для контроля</param>
		/// <param name="uicPart">PPN-часть UFD в виде числа</param>
		/// <returns>Годится ли эта часть</returns>
		private static bool IsGoodUFDPart(string part, out int uicPart)
		{
			bool result = false;
			uicPart = 0;
			try
			{
				// Any parse failure is swallowed by the empty catch below and reported as false,
				// with uicPart reset to 0.
				uicPart = OctalConverters.Octal(part);
				// Only the upper bound is checked; a negative result, if the converter can return
				// one, would pass.
				result = uicPart <= 255;
			}
			catch { }
			return result;
		}

		#endregion // DirectoryName

		#region IDirectory implementations

		/// <summary>
		/// Заполнение нестандартного UFD-имени через структуру UIC
		/// </summary>
		private UIC uic;

		/// <summary>
		/// Заполнение нестандартного UFD-имени через TextIC
		/// </summary>
		private string uicFormatDirectoryName;

		/// <summary>
		/// Простое, стандартное имя UFD.
		/// </summary>
		private string directoryName;

		/// <summary>
		/// Класс имени директории для PDP-11.
		/// </summary>
		/// <param name="parent">Родительская файловая система в рамках которой будет наше имя</param>
		public UserFilesDirectory(BFileSystem parent) : base(parent)
		{
			// The empty string, not null, is passed because Init trims directoryName
			// unconditionally.
			Init(null, String.Empty);
		}

		/// <summary>
		/// Класс имени директории для PDP-11 через структуру UIC.
		/// </summary>
		/// <param name="parent">Родительская файловая система в рамках которой будет наше имя</param>
		/// <param name="uic">Структура с PPN текстовой записью</param>
		public UserFilesDirectory(BFileSystem parent, UIC uic) : base(parent)
		{
			// uic must not be null here, as its UserIdentificationCode is read before Init runs.
			Init(uic, uic.UserIdentificationCode);
		}

		/// <summary>
		/// Класс имени директории для PDP-11 через TextIC.
		/// </summary>
		/// <param name="parent">Родительская файловая система в рамках которой будет наше имя</param>
		/// <param name="directoryName">Строка текстового TextIC на файловой системе</param>
		public UserFilesDirectory(BFileSystem parent, string directoryName) : base(parent)
		{
			Init(null, directoryName);
		}

		/// <summary>
		/// Доступ к UIC-описания UFD.
		/// </summary>
		public UIC UIC
		{
			get { return uic; }
			// Assigning UIC also replaces the simple directory name with the UIC text, so both
			// names always come from the same source.
			set { Init(value, value.UserIdentificationCode); }
		}

		/// <summary>
		/// Повтор для контрактности. Перекрытие.
		/// </summary>
		public override string DirectoryName
		{
			// The brackets stripped on input are added back here; an empty name stays empty,
			// without "[]".
			get { return (!StringHelpers.IsNullOrEmpty(directoryName)) ? "[" + directoryName + "]" : string.Empty; }
			set
			{
				if (StringHelpers.IsNotNullOrEmpty(value))
				{
					directoryName = value.TrimStart('[').TrimEnd(']');
				}
				else
				{
					directoryName = string.Empty;
				}
			}
		}
		
		/// <summary>
		/// Простое имя каталога.
		/// </summary>
		public override string SimpleDirectoryName
		{
			get { return directoryName; }
		}

		/// <summary>
		/// Имя каталога в формате [PPP,PPP].
		/// </summary>
		public string UICFormatDirectoryName
		{
			get { return uicFormatDirectoryName; }
		}

		/// <summary>
		/// A UIC-format name takes priority and is returned as a single part; otherwise the simple
		/// name is split on dots and each part is bracketed.
		/// </summary>
		public override string[] DirectoryParts
		{
			get
			{
				string[] result;
				if (StringHelpers.IsNullOrEmpty(UICFormatDirectoryName))
				{
					if (StringHelpers.IsNotNullOrEmpty(directoryName))
					{
						result = directoryName.Split('.');
						// тонкости специальных каталогов
						bool isSpecial = StringHelpers.IsCSEQ(result[0], "@MetaFiles@") || StringHelpers.IsCSEQ(result[0], "@LostAndFound@");
						// The two special metafile directories are returned without brackets; all
						// other parts get them.
						string pre = isSpecial ? "" : "[";
						string post = isSpecial ? "" : "]";
						// UFD может быть задан в PPN представлении (только для основного UFD можно, что не обговаривается)
						for (int i = 0; i < result.Length; i++)
						{
							// A six-digit octal part such as "001002" is rewritten through UIC
							// into its comma form before bracketing.
							if (IsNoNamed(result[i]))
							{
								UIC uic = new UIC(result[i]);
								result[i] = pre + uic.UserIdentificationCode.TrimStart('[').TrimEnd(']') + post;
							}
							else
							{
								result[i] = pre + result[i] + post;
							}
						}
					}
					else
					{
						// An empty name still yields one empty part, never an empty array.
						result = new string[] { string.Empty };
					}
				}
				else
				{
					result = new string[] { UICFormatDirectoryName };
				}
				return result;
			}
		}

		#endregion // IDirectory implementations

		#region Privats

		/// <summary>
		/// Инициализация состояния класса.
		/// </summary>
		/// <param name="uic">Структура UIC для специального нестандартного формата имени</param>
		/// <param name="directoryName">Простое стандартное имя каталога</param>
		private void Init(UIC uic, string directoryName)
		{
			this.uic = uic;
			if (GenericHelpers.IsNotNull(uic))
			{
				uicFormatDirectoryName = uic.UserIdentificationCode;
			}
			else
			{
				uicFormatDirectoryName = null;
			}
			// Brackets are stripped here, so stored names never carry them; a null directoryName
			// would throw.
			this.directoryName = directoryName.TrimStart('[').TrimEnd(']');
		}

		#endregion // Privates
	}
}
