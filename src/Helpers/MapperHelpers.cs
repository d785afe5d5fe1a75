/*
 * Maps attributed .NET objects onto byte buffers. The methods read and write single members at
 * computed offsets, fill whole objects from raw data, give an object a fresh buffer, and compute
 * or check word checksums. An offset is found by walking the reflected members in order. Each
 * member's Map length is added to a running cursor, and Set attributes move or reset that cursor.
 * A length can depend on values already read: a MapName names another member by its MacName, and
 * GetValueByMacName finds it on the static trail stack and the _Parent chains. Each entry point
 * pushes its object before measuring and pops it afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Ru.RenleRen.Types;
using Ru.RenleRen.Types.MappedArrays.Attributes;
using Ru.RenleRen.Support.Converters;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.DEC.Common.PDP11;
using Ru.RenleRen.Types.MappedArrays;

namespace Ru.RenleRen.Helpers
{
	/// <summary>
	/// Класс расширений для мэппинга атрибутированных объектов:
	///		GetValue + SetValue
	///		TwoWayMapper + OneWayMapper
	///		GetOffsetByMemberName + GetOffsetByMacName + GetOffsetByMemberName
	///		
	///		+ другие перегрузки
	/// </summary>
	public static class MapperHelpers
	{
		#region support classes

		/// <summary>
		/// One node of the trail stack: Obj is the object whose members are being measured or
		/// mapped, and Prev is the node pushed before it.
		/// </summary>
		private class Chain
		{
			public object Obj;
			public Chain Prev;
		}

		/// <summary>
		/// Pairs a built-in type with its size in bytes; GetNETTypesLength reads this table when a
		/// type has no mapped members of its own.
		/// </summary>
		private class TypeLen
		{
			public Type type;
			public int len;
		}

		#endregion

		#region support variables

		/// <summary>
		/// Top of the trail stack; null when no mapping is in progress. GetValueByMacName searches
		/// from here towards older nodes, so the innermost object's MacNames win over those of the
		/// objects that enclose it.
		/// </summary>
		private static Chain trail = null;

		#endregion

		#region support constant

		/// <summary>
		/// Массив типов с длинами для встроенных в .NET типов данных
		/// </summary>
		private static readonly TypeLen[] typeLens = new TypeLen[]
		{
			new TypeLen { type = typeof(bool), len = 1 },
			new TypeLen { type = typeof(byte), len = 1 },
			new TypeLen { type = typeof(short), len = 2 },
			new TypeLen { type = typeof(UInt16), len = 2 },
			new TypeLen { type = typeof(int), len = 4 },
			new TypeLen { type = typeof(UInt32), len = 4 },
			new TypeLen { type = typeof(long), len = 8 },
			new TypeLen { type = typeof(UInt64), len = 8 }
		};

		#endregion

		/// <summary>
		/// Изменить все значения элементов массива на указанное
		/// </summary>
		/// <typeparam name="T">Тип массива</typeparam>
		/// <param name="arr">массив</param>
		/// <param name="val">новое значение по умолчанию</param>
		/// <returns></returns>
		public static void Clear<T>(this MappedArray<T> arr, T val = default(T))
		{
			// Writes val through the indexer into every slot from 0 to Count - 1; with val omitted
			// every element becomes default(T), and an empty array is left untouched.
			for (int i = 0; i < arr.Count; i++)
				arr[i] = val;
		}

		#region Get Value

		#region Extensions for objects of Attributeble classes

		/// <summary>
		/// Реализация аксессора <elementIndex> для массива типа MappedArray
		/// </summary>
		/// <typeparam name="T">Тип массива</typeparam>
		/// <param name="obj">массив</param>
		/// <param name="elementIndex">индекс</param>
		/// <returns>Значение типа Т</returns>
		public static T GetValue<T>(this MappedArray<T> obj, long elementIndex)
		{
			// Stays default(T) when the IsNotNull check on obj fails; otherwise it is replaced
			// below or an exception is thrown.
			T res = default(T);

			if (obj.IsNotNull())
			{
				// The array's backing buffer and base offset are non-public fields of
				// BaseMappedClass, so they are read through reflection.
				FieldInfo MappedToBytesFI = typeof(BaseMappedClass).GetField("_Data", BindingFlags.NonPublic | BindingFlags.Instance);
				FieldInfo OffsetFI = typeof(BaseMappedClass).GetField("_BaseOffset", BindingFlags.NonPublic | BindingFlags.Instance);
				var data = (MappedToByteArray)MappedToBytesFI.GetValue(obj);
				var offset = (long)OffsetFI.GetValue(obj);

				// Pushes the array so that MapName lengths resolved while measuring the element
				// type can see its values.
				trail = new Chain { Obj = obj, Prev = trail };

				long currentOffset = offset;
				// The element type is the first generic argument of the runtime type's base class,
				// not of the runtime type itself.
				Type generArg = obj.GetType().BaseType.GetGenericArguments()[0];
				if (generArg.IsSubclassOf(typeof(BaseMappedClass)) || generArg == typeof(T))
				{
					// Element stride: the mapped length of the element type, replaced by
					// FullLengthAttribute.SizeInBytes when present. For example, members summing
					// to 6 bytes with FullLength 8 give an 8-byte stride.
					long structLen = generArg.GetTypeLength();
					var fltAttr = generArg.GetCustomAttribute(typeof(FullLengthAttribute)) as FullLengthAttribute;
					if (fltAttr != null)
					{
						structLen = fltAttr.SizeInBytes;
					}
					// Integer division, so a trailing partial element cannot be addressed: a
					// 20-byte buffer with 6-byte elements gives 3, and index 3 throws.
					var numEl = data.Bytes.Length / structLen;
					if (elementIndex >= numEl)
					{
						// Pops the trail before throwing so the stack stays balanced for the
						// caller.
						trail = trail.Prev;
						throw new IndexOutOfRangeException();
					}

					// The slice covers bytes [index * stride, (index + 1) * stride); index 2 with
					// stride 8 gives bytes 16 to 24.
					MappedToByteArray objSlice = data[new MyRange(elementIndex * structLen, (elementIndex + 1) * structLen)];

					if (generArg.IsSubclassOf(typeof(BaseMappedClass)))
					{
						// Mapped elements are built by the element type's (MappedToByteArray,
						// long) constructor over the slice, so they view its bytes rather than
						// holding their own.
						res = (T)generArg.GetConstructor(new Type[] { typeof(MappedToByteArray), typeof(long) })
							.Invoke(new object[] { objSlice, currentOffset });
					}
					else if (typeof(T) == typeof(byte))
					{
						// A byte element is read from the slice at currentOffset and passed
						// through IConvertible.ToByte.
						res = (T)typeof(byte).GetInterface("IConvertible").GetMethod("To" + typeof(T).Name)
							.Invoke(objSlice.Bytes[currentOffset], new object[1]);

					}
					else if (typeof(T) == typeof(ushort))
					{
						// A ushort element is read through the slice's Words indexer at
						// currentOffset.
						res = (T)typeof(ushort).GetInterface("IConvertible").GetMethod("To" + typeof(T).Name)
							.Invoke(objSlice.Words[currentOffset], new object[1]);
					}
					else
					{
						throw new ArgumentException(typeof(T).Name + " is not 'byte' of 'UInt16'");
					}
				}
				else
				{
					throw new ArgumentException(typeof(T).Name + " is not BaseMappedClass child class");
				}

				// Clears Obj before popping so the popped node no longer references the array.
				trail.Obj = null;
				trail = trail.Prev;
			}

			// A mapped result gets the array as its _Parent, and the static UpdateParent is run on
			// it. GetValueByMacName can then reach the array's MacNames from the element.
			if (res != null && res.GetType().IsSubclassOf(typeof(BaseMappedClass)))
			{
				FieldInfo parentFI = typeof(BaseMappedClass).GetField("_Parent", BindingFlags.NonPublic | BindingFlags.Instance);
				MethodInfo updateParent = typeof(BaseMappedClass).GetMethod("UpdateParent", BindingFlags.NonPublic | BindingFlags.Static,
																			Type.DefaultBinder, new Type[] { typeof(BaseMappedClass) }, null);
				parentFI.SetValue(res, (object)obj);
				updateParent.Invoke(res, new object[] { res });
			}

			return res;
		}


		/// <summary>
		/// Получить значение по имени элемента
		/// </summary>
		/// <param name="obj">Объект</param>
		/// <param name="memberName">Имя элемента</param>
		/// <returns>Значение элемента на основании его типа и аттрибута</returns>
		public static object GetValue(this BaseMappedClass obj, string memberName)
		{
			// Stays null when obj fails the check, when the name matches no member or several
			// members, or when the member has no MapAttribute.
			object value = null;

			if (obj.IsNotNull())
			{
				var objType = obj.GetType();

				FieldInfo MappedToBytesFI = typeof(BaseMappedClass).GetField("_Data", BindingFlags.NonPublic | BindingFlags.Instance);
				FieldInfo OffsetFI = typeof(BaseMappedClass).GetField("_BaseOffset", BindingFlags.NonPublic | BindingFlags.Instance);

				var data = (MappedToByteArray)MappedToBytesFI.GetValue(obj);
				var offset = (long)OffsetFI.GetValue(obj);

				trail = new Chain { Obj = obj, Prev = trail };

				long currentOffset = offset;
				// GetMember returns every member with that name; requiring exactly one rules out
				// overloaded names.
				var memberInfo = objType.GetMember(memberName);
				if (memberInfo.IsNotNull() && memberInfo.Length == 1)
				{
					var member = memberInfo[0];

					var memberType = member.GetMemberType();
					// Resolves to the private BaseMappedClass overload, which measures the
					// preceding members without applying OnlyIfGT or Round. Its result is relative
					// to the object start, so the base offset is added.
					currentOffset += obj.GetOffsetByMemberName(memberName);

					var attrMap = member.GetCustomAttribute(typeof(MapAttribute)) as MapAttribute;
					if (attrMap != null)
					{
						string typeName = memberType.IsNotNull() ? memberType.FullName ?? String.Empty : String.Empty;
						var memberTypeIsArray = memberType.IsNotNull() && memberType.IsArray;
						long vLen = 0;


						// A member with a fixed Length or a MapName has a known size; the else
						// branch handles an open-ended member that runs to the end of the object's
						// data.
						if (!attrMap.Length.Equals(0) || attrMap.MapName.IsNotNullOrEmpty())
						{
							vLen = memberType.GetMemberLength(attrMap);

							if (attrMap.DataType == PDP11Type.Plain)
							{
								if (memberTypeIsArray)
								{
									// An array member is built element by element by CreateArray,
									// starting at the member's absolute offset.
									value = CreateArray(member, vLen, data.Bytes, currentOffset, attrMap);
								}
								else if (typeName.IsCIEQ("System.String"))
									{
										// получить последовательность байт
										byte[] str = data.Bytes.ToArray();
										// декодировать строку в ASCII кодировке и отрезать завершающие нулевые байты
										value = Encoding.ASCII.GetString(str, (int)currentOffset, (int)vLen).TrimEnd('\0');
									}
								else // остальные типы данных
								{
									// варианты длин - 1,2,4, не 1,2,4 - использовать интерфейсы
									if (vLen == 1)
									{
										// A one-byte member is returned boxed as byte, whatever
										// the member's declared type.
										value = data.Bytes[currentOffset];
									}
									else if (vLen == 2)
									{
										// BigByteEndian puts the high byte first; any other order
										// puts the low byte first. For example, bytes 0x34, 0x12
										// read little-endian give 0x1234.
										var wb = attrMap.DataOrder == ByteOrder.BigByteEndian ? data.Bytes.GetBEWord(currentOffset) : data.Bytes.GetLEWord(currentOffset);


										value = wb;
										// For a member type other than UInt16, an explicit
										// operator from UInt16 declared on that type is used when
										// it returns the member type; otherwise the raw UInt16 is
										// returned.
										if (memberType != typeof(UInt16))
										{
											var ucast = memberType.GetMethod("op_Explicit", new Type[] { typeof(UInt16) });
											if (ucast.IsNotNull() && ucast.ReturnType == memberType)
												value = ucast.Invoke(null, new object[] { wb });
										}
									}
									else if (vLen == 4)
									{
										// Plain four-byte members are rejected on this path with
										// an exception.
										throw new ArgumentOutOfRangeException("MapperHelpers.GetValue need checking for len = 4 ");
									}
									else if (vLen > 0)
									{
										// Any other positive length passes a vLen-byte slice to
										// DynamicCast, which picks a conversion for the member
										// type.
										value = DynamicCast(data[new MyRange(currentOffset, currentOffset + vLen)], memberType, attrMap);
									}
								}
							}
							else if (attrMap.DataType == PDP11Type.Radix50)
							{
								// vLen bytes rounded up to whole words: 6 bytes give 3 words, and
								// 5 bytes also give 3. BigWordEndian selects InvertRadix50 for
								// decoding.
								var wordLen = ((vLen + 1) / 2);
								value = attrMap.DataOrder == ByteOrder.BigWordEndian
									  ? data.Bytes.GetWords(currentOffset, wordLen).InvertRadix50()
									  : data.Bytes.GetWords(currentOffset, wordLen).Radix50();
							}
							else
							{
								// Only Plain and Radix50 data types are handled; any other value
								// throws.
								throw new ArgumentOutOfRangeException("MapperHelpers.GetValue Invalid DataType in Map Attribute");
							}
						}
						else
						{
							if (memberTypeIsArray)
							{
								// Arrays without a length or a MapName are rejected here.
								throw new NotImplementedException("MapperHelpers.GetValue isArray = true");
							}
							// The slice runs from currentOffset to buffer length − type length +
							// currentOffset. For example, a 40-byte buffer, an 8-byte type and
							// offset 6 give bytes 6 to 38.
							vLen = obj.GetType().GetTypeLength();
							value = DynamicCast(data[new MyRange(currentOffset, data.Bytes.Length - vLen + currentOffset)], memberType, attrMap);
						}
					}
				}

				// Pops the trail; the parent link below is applied after the pop, as in the
				// generic overload.
				trail.Obj = null;
				trail = trail.Prev;
			}

			// Only results derived from BaseMappedClass are linked to obj as their parent; plain
			// values are returned as read.
			if (value.IsNotNull() && value.GetType().IsSubclassOf(typeof(BaseMappedClass)))
			{
				FieldInfo parentFI = typeof(BaseMappedClass).GetField("_Parent", BindingFlags.NonPublic | BindingFlags.Instance);
				MethodInfo updateParent = typeof(BaseMappedClass).GetMethod("UpdateParent", BindingFlags.Static | BindingFlags.NonPublic,
																			Type.DefaultBinder, new Type[] { typeof(BaseMappedClass) }, null);
				parentFI.SetValue(value, (object)obj);
				updateParent.Invoke(value, new object[] { value });
			}

			return value;
		}

		#endregion

		#endregion

		#region Set Value

		#region Extensions for objects of Attributeble classes

		/// <summary>
		/// Реализация мутатора <elementIndex> для массива типа MappedArray - в ГОТОВОМ объекте!!
		/// </summary>
		/// <typeparam name="T">тип массива</typeparam>
		/// <param name="obj">массив</param>
		/// <param name="elementIndex">индекс</param>
		/// <param name="value">значение</param>>
		public static void SetValue<T>(this MappedArray<T> obj, long elementIndex, T value)
		{
			// Does nothing when obj fails the check; all type checks below end in
			// ArgumentException.
			if (obj.IsNotNull())
			{
				FieldInfo MappedToBytesFI = typeof(BaseMappedClass).GetField("_Data", BindingFlags.NonPublic | BindingFlags.Instance);
				FieldInfo OffsetFI = typeof(BaseMappedClass).GetField("_BaseOffset", BindingFlags.NonPublic | BindingFlags.Instance);

				var data = (MappedToByteArray)MappedToBytesFI.GetValue(obj);
				var offset = (long)OffsetFI.GetValue(obj);

				// Pushed so that lengths measured for the element type can resolve MapNames
				// against the array.
				trail = new Chain { Obj = obj, Prev = trail };

				long currentOffset = offset;
				var objType = obj.GetType();
				var genericType = objType.BaseType.GetGenericArguments()[0];
				var valueType = value.GetType();
				// Requires the value's runtime type to equal the element type exactly, so a value
				// of a derived class is rejected.
				if (genericType == valueType)
				{
					if (genericType.IsSubclassOf(typeof(BaseMappedClass)) || genericType == typeof(T))
					{
						if (valueType.IsSubclassOf(typeof(BaseMappedClass)) || valueType == typeof(T))
						{
							FieldInfo dataFI = typeof(BaseMappedClass).GetField("_Data", BindingFlags.NonPublic | BindingFlags.Instance);
							FieldInfo offsetFI = typeof(BaseMappedClass).GetField("_BaseOffset", BindingFlags.NonPublic | BindingFlags.Instance);
							var valueData = (MappedToByteArray)dataFI.GetValue(obj);
							var valueOffset = (long)offsetFI.GetValue(obj);

							// Uses the same stride rule as GetValue<T>: the mapped length,
							// overridden by FullLengthAttribute.
							var aLen = genericType.GetTypeLength();
							var fltAttr = genericType.GetCustomAttribute(typeof(FullLengthAttribute)) as FullLengthAttribute;
							if (fltAttr != null)
							{
								aLen = fltAttr.SizeInBytes;
							}

							// Slice of the target element: bytes [index * stride, (index + 1) *
							// stride) of the array's buffer.
							MappedToByteArray objSlice = data[new MyRange(elementIndex * aLen, (elementIndex + 1) * aLen)];

							if (valueType.IsSubclassOf(typeof(BaseMappedClass)))
							{
								dataFI = typeof(BaseMappedClass).GetField("_Data", BindingFlags.NonPublic | BindingFlags.Instance);
								offsetFI = typeof(BaseMappedClass).GetField("_BaseOffset", BindingFlags.NonPublic | BindingFlags.Instance);
								valueData = (MappedToByteArray)dataFI.GetValue(value);
								valueOffset = (long)offsetFI.GetValue(value);
								var valueLen = valueType.GetTypeLength();
								fltAttr = genericType.GetCustomAttribute(typeof(FullLengthAttribute)) as FullLengthAttribute;
								if (fltAttr != null)
								{
									valueLen = fltAttr.SizeInBytes;
								}

								if (aLen != valueLen)
								{
									throw new FormatException(String.Format("Mismatch member's length - member length {0} vs object length {1}",aLen, valueLen));
								}
								// The index is checked against the number of whole elements in the
								// buffer, as in GetValue<T>.
								var numEl = data.Bytes.Length / aLen;
								if (elementIndex >= numEl)
								{
									trail = trail.Prev;
									throw new IndexOutOfRangeException();
								}
								
								// Copies valueLen bytes from the value's own buffer, starting at
								// its base offset, into the slice. The value and the array may use
								// different buffers.
								for (int i = 0; i < valueLen; i++)
								{
									objSlice.Bytes[currentOffset + i] = valueData.Bytes[valueOffset + i];
								}
							}
							else if (typeof(T) == typeof(byte))
							{
								// Byte elements are converted with Convert.ToByte, which throws
								// OverflowException for values outside 0 to 255.
								objSlice.Bytes[currentOffset] = Convert.ToByte(value);

							}
							else if (typeof(T) == typeof(ushort))
							{
								// UInt16 elements are written through the slice's Words indexer at
								// currentOffset.
								objSlice.Words[currentOffset] = Convert.ToUInt16(value);
							}
							else
							{
								throw new ArgumentException(typeof(T).Name + " is not 'byte' of 'UInt16'");
							}
						}
						else
						{
							throw new ArgumentException(typeof(T).Name + " is not 'BaseMappedClass' child class, not 'byte' and not 'UInt16'");
						}
					}
					else
					{
						throw new ArgumentException(typeof(T).Name + " is not 'BaseMappedClass' child class, not 'byte' and not 'UInt16'");
					}
				}
				else
				{
					throw new ArgumentException(typeof(T).Name + " is not 'BaseMappedClass' child class, not 'byte' and not 'UInt16'");
				}

				trail.Obj = null;
				trail = trail.Prev;
			}
		}

		/// <summary>
		/// Установить значение элемента по его имени. !!!!!!!
		/// </summary>
		/// <param name="obj">Значение элемента</param>
		/// <param name="memberName">Имя элемента</param>
		/// <param name="value">Значение</param>
		public static void SetValue(this BaseMappedClass obj, string memberName, object value)
		{
			// Does nothing when obj fails the check; a member that is not found, or has no
			// MapAttribute and is not a mapped object of the same type, is left unwritten.
			if (obj.IsNotNull())
			{
				FieldInfo MappedToBytesFI = typeof(BaseMappedClass).GetField("_Data", BindingFlags.NonPublic | BindingFlags.Instance);
				FieldInfo OffsetFI = typeof(BaseMappedClass).GetField("_BaseOffset", BindingFlags.NonPublic | BindingFlags.Instance);

				var data = (MappedToByteArray)MappedToBytesFI.GetValue(obj);
				var offset = (long)OffsetFI.GetValue(obj);

				trail = new Chain { Obj = obj, Prev = trail };

				long currentOffset = offset;
				var memberInfo = obj.GetType().GetMember(memberName);
				if (memberInfo.IsNotNull() && memberInfo.Length == 1)
				{
					var member = memberInfo[0];

					// Offset measured by the private BaseMappedClass overload, relative to the
					// object start, then added to the base offset.
					currentOffset += obj.GetOffsetByMemberName(memberName);

					var memberType = member.GetMemberType();
					var valueType = value.GetType();
					var memberTypeIsBMC = memberType.IsSubclassOf(typeof(BaseMappedClass));
					var valueTypeIsBMC = valueType.IsSubclassOf(typeof(BaseMappedClass));
					// A mapped value of exactly the member's type is copied byte for byte into the
					// member's place, and the nested object's attributes are not consulted.
					if (memberType == valueType && memberTypeIsBMC && valueTypeIsBMC)
					{
						FieldInfo dataFI = typeof(BaseMappedClass).GetField("_Data", BindingFlags.NonPublic | BindingFlags.Instance);
						FieldInfo offsetFI = typeof(BaseMappedClass).GetField("_BaseOffset", BindingFlags.NonPublic | BindingFlags.Instance);
						var objData = (MappedToByteArray)dataFI.GetValue(obj);
						var objOffset = (long)offsetFI.GetValue(obj);
						var aLen = memberType.GetTypeLength();

						dataFI = typeof(BaseMappedClass).GetField("_Data", BindingFlags.NonPublic | BindingFlags.Instance);
						offsetFI = typeof(BaseMappedClass).GetField("_BaseOffset", BindingFlags.NonPublic | BindingFlags.Instance);
						var valueData = (MappedToByteArray)dataFI.GetValue(value);
						var valueOffset = (long)offsetFI.GetValue(value);
						var valueLen = memberType.GetTypeLength();

						if (aLen != valueLen)
						{
							throw new FormatException(String.Format("Mismatch member's length - member length {0} vs object length {1}", aLen, valueLen));
						}
						// Writes into objData, which is the same buffer as data, starting at the
						// member's absolute offset.
						for (var i = 0; i < valueLen; i++)
						{
							objData.Bytes[currentOffset + i] = valueData.Bytes[valueOffset + i];
						}
					}
					else
					{
						// Every other case is driven by the member's MapAttribute.
						var attrMapMN = member.GetCustomAttribute(typeof(MapAttribute)) as MapAttribute;
						if (attrMapMN != null)
						{
							string typeName = memberType.IsNotNull() ? memberType.FullName ?? String.Empty : String.Empty;
							var memberTypeIsArray = memberType.IsNotNull() && memberType.IsArray;
							long vLen = memberType.GetMemberLength(attrMapMN);
							if (attrMapMN.DataType == PDP11Type.Plain)
							{
								if (memberTypeIsArray)
								{
									// Only a byte[] of exactly vLen elements is accepted; its
									// bytes are stored at consecutive positions from the member's
									// offset.
									Array valueArray = (Array)value;
									if (valueArray.Length != vLen)
									{
										throw new NotImplementedException("MapperHelpers.SetValue length of array memeber and array value differ");
									}
									if (valueArray.GetType().FullName.IsCSNE(typeof(byte[]).FullName))
									{
										throw new NotImplementedException("MapperHelpers.SetValue array value is not byte[]");
									}
									for (var i = 0; i < vLen; i++)
									{
										data.Bytes[currentOffset + i] = (byte)valueArray.GetValue(i);
									}
								}
								else if (typeName.IsCIEQ("System.String"))
									{
										// Pad byte for unused positions: 0 unless the member has a
										// FillCharAttribute.
										byte bFiller = 0;
										IArray<byte> vBytes = SmartArrayHelpers.ToBytes((string)value);

										FillCharAttribute attr = member.GetCustomAttribute(typeof(FillCharAttribute)) as FillCharAttribute;
										if (attr != null)
										{
											bFiller = (byte)attr.Filler;
										}

										// Writes exactly vLen bytes, padding or cutting the string
										// to fit. With vLen 4, "AB" becomes A, B, filler, filler
										// and "ABCDEF" becomes ABCD. The loop stops early at the
										// end of the buffer.
										for (int i = 0; i < vLen; i++)
										{
											if (currentOffset + i >= data.Bytes.Length)
												break;

											if (i < vBytes.Length)
											{
												data.Bytes[currentOffset + i] = vBytes[i];
											}
											else
											{
												data.Bytes[currentOffset + i] = bFiller;
											}
										}
									}
								else // остальные типы данных
								{
									// варианты длин - 1,2,4, не 1,2,4 - использовать интерфейсы
									if (vLen == 1)
									{
										// Keeps only the low 8 bits of the value as Int64: 300 is
										// stored as 44, and -1 as 255.
										data.Bytes[currentOffset] = unchecked((byte)Convert.ToInt64(value));
									}
									else if (vLen == 2)
									{
										// An explicit operator on the value's type that returns
										// UInt16 is preferred. Otherwise the low 16 bits of
										// Convert.ToInt64 are kept, so 70000 is stored as 4464.
										UInt16 valAsUInt16;
										if (valueType != typeof(UInt16))
										{
											var cast = valueType.GetMethod("op_Explicit", new Type[] { valueType });
											valAsUInt16 = cast.IsNull() || cast.ReturnType != typeof(UInt16) ? unchecked((UInt16)Convert.ToInt64(value)) : (UInt16)cast.Invoke(null, new object[] { value });
										}
										else
										{
											valAsUInt16 = (UInt16)value;
										}

										// Byte order matches the read path in GetValue:
										// BigByteEndian stores the high byte first, any other
										// order stores the low byte first.
										if (attrMapMN.DataOrder == ByteOrder.BigByteEndian)
											data.Bytes.PutBEWord(currentOffset, valAsUInt16);
										else
											data.Bytes.PutLEWord(currentOffset, valAsUInt16);
									}
									else if (vLen == 4)
									{
										// Plain four-byte members are rejected on this path with
										// an exception.
										throw new ArgumentOutOfRangeException("MapperHelpers.SetValue vLen = 4");
									}
									else if (vLen > 0)
									{
										// Other lengths need a DynamicCast to byte[] that yields
										// exactly vLen bytes.
										var valueArrayObj = value.DynamicCast(typeof(byte[]), attrMapMN);
										if (valueArrayObj.IsNull())
										{
											throw new NotImplementedException("MapperHelpers.SetValue array value can't cast to byte[]");
										}
										Array valueArray = (Array)valueArrayObj;
										if (valueArray.Length != vLen)
										{
											throw new NotImplementedException("MapperHelpers.SetValue length of array memeber and array value differ");
										}
										for (var i = 0; i < vLen; i++)
										{
											data.Bytes[currentOffset + i] = (byte)valueArray.GetValue(i);
										}
									}
								}
							}
							else if (attrMapMN.DataType == PDP11Type.Radix50)
							{
								// A string that fails IsRadix50 leaves the buffer unchanged,
								// without an error.
								string vValue = (string)value;
								if (vValue.IsRadix50())
								{
									// Writes vLen / 2 words; word i encodes characters 3i to 3i+2.
									// Words past the end of the string get 0. For example, vLen 6
									// and "ABCD" give the words for "ABC", "D" and 0.
									for (int i = 0; i < vLen / 2; i++)
									{
										var valStart = i * 3;
										var valEnd = i * 3 + 3;
										if (valEnd > vValue.Length)
											valEnd = vValue.Length;
										// The word index is the byte offset divided by 2, so an
										// odd offset maps to the word that contains it.
										data.Words[currentOffset / 2 + i] = valStart < vValue.Length ? vValue.Substring(valStart, valEnd - valStart).Rad50Encode()
																									: (UInt16)0;
									}
								}
							}
							else
							{
								throw new ArgumentOutOfRangeException("Invalid DataType in Map Attribute");
							}
						}
					}
				}

				trail.Obj = null;
				trail = trail.Prev;
			}
		}

		#endregion

		#endregion

		#region Mappers

		#region Extensions for objects of Attributeble classes

		/// <summary>
		/// Модифицировать содержимое атрибутированного класса - анализируются аттрибуты SetAttribute и MapAttribute, в зависимости от аттрибутов
		/// значения атрибутированных элеметов объекта заменяются на рассчитанные значения 
		/// </summary>
		/// <param name="obj">атрибутированый объект</param>
		public static void UpdateCheckSumms(this BaseMappedClass obj)
		{
			// Walks the members in GetMembers order with the same cursor rules as OneWayMapper. At
			// a CheckSumm member it sums the preceding words. That sum is stored in the .NET value
			// of the next Map member; the buffer itself is not written here.
			if (obj.IsNotNull())
			{
				Type objType = obj.GetType();

				FieldInfo MappedToBytesFI = typeof(BaseMappedClass).GetField("_Data", BindingFlags.NonPublic | BindingFlags.Instance);
				FieldInfo OffsetFI = typeof(BaseMappedClass).GetField("_BaseOffset", BindingFlags.NonPublic | BindingFlags.Instance);

				var data = (MappedToByteArray)MappedToBytesFI.GetValue(obj);
				var offset = (long)OffsetFI.GetValue(obj);

				MemberInfo[] mbInfo = objType.GetMembers();
				long currentOffset = offset;

				// Set after a CheckSumm member, so the next Map member receives checker instead of
				// only advancing the cursor.
				bool wordLenSumm = false;
				UInt16 checker = 0;

				foreach (var member in mbInfo)
				{
					var setAttr = member.GetCustomAttribute(typeof(SetAttribute)) as SetAttribute;
					if (setAttr != null)
					{
						UpdateOffset(ref currentOffset, setAttr);
						// ".=N" counts from the object's start
						if (!setAttr.IsOffset) currentOffset += offset;
					}

					var attrMap = member.GetCustomAttribute(typeof(MapAttribute)) as MapAttribute;
					if (attrMap != null)
					{
						if (wordLenSumm)
						{
							// Stores the sum in the member's field or property through the private
							// SetValue, converted to the member's type by DynamicCast.
							obj.SetValue(member, checker, null);
							wordLenSumm = false;
						}
						var memberType = member.GetMemberType();
						currentOffset += memberType.GetMemberLength(attrMap);
					}
					else
					{
						var attr = member.GetCustomAttribute(typeof(CheckSummAttribute)) as CheckSummAttribute;
						if (attr != null)
						{
							// Adds little-endian words from the object start up to the cursor;
							// UInt16 addition wraps, so 0xFFFF + 0x0002 gives 0x0001.
							for (long i = offset; i < currentOffset; i += 2)
							{
								checker += data.Bytes.GetLEWord(i);
							}
							wordLenSumm = true;
							data.Bytes.GetLEWord(currentOffset);
							// The CheckSumm member itself is set to true.
							obj.SetValue(member, true, null);
						}
					}
				}
			}
		}

		#endregion

		#region Extensions for objects of types

		#region generics

		/// <summary>
		/// Gives each static Map member with Length 0 (a label) its byte offset from the start of
		/// T, converted to the member's type. Every Map member, including instance members, still
		/// moves the cursor. For example, Map members of 2 and 4 bytes followed by a label give the
		/// label 6.
		/// </summary>
		public static void StaticFieldsValueUpdater<T>()
		{
			// in declaration order: GetMembers() lists static fields after all instance fields, which would give a label the end offset
			var classMembers = typeof(T).GetMembers().OrderBy(m => m.MetadataToken).ToArray();
			long currentOffset = 0;

			foreach (var member in classMembers)
			{
				var setAttr = member.GetCustomAttribute(typeof(SetAttribute)) as SetAttribute;
				if (setAttr != null)
				{
					UpdateOffset(ref currentOffset, setAttr);
				}
				var mapAttr = member.GetCustomAttribute(typeof(MapAttribute)) as MapAttribute;
				if (mapAttr != null)
				{
					var field = member as FieldInfo;
					var prop = member as PropertyInfo;
					var memberType = member.GetMemberType();
					// Only static members with a zero Length are assigned; other members only move
					// the cursor.
					if (((field.IsNotNull() && field.IsStatic) ||
						(prop.IsNotNull() && prop.GetAccessors(true)[0].IsStatic)) && mapAttr.Length == 0)
					{
						if (field.IsNotNull())
						{
							field.SetValue(null, currentOffset.DynamicCast(field.FieldType, mapAttr));
						}
						else if (prop.IsNotNull())
						{
							prop.SetValue(null, currentOffset.DynamicCast(prop.PropertyType, mapAttr), null);
						}
					}
					// A label's own length is usually 0, but a MapName on it can still add bytes
					// through GetMemberLength.
					currentOffset += memberType.GetMemberLength(mapAttr);
				}
			}
		}

		#endregion

		/// <summary>
		/// Обеспечить двухстороннее преобразование данных объекта атрибутированного класса через аттрибуты GetAttribute и MapAttribute:
		///		- из данных объекта формирется массив, в котором размещаются данные объекта согласно указанных аттрибутов
		///		- из данных в массиве объект устанавливает в свои атрибутированные поля данные согласно указанных аттрибутов
		///	Реализация двунаправленного мэппинга
		/// </summary>
		/// <param name="obj">атрибутированный объект</param>
		/// <param name="size">если работа происходит с массивами (например в тестах) - размер блока данных</param>
		public static void TwoWayMapper(this BaseMappedClass obj, long size = 0)
		{
			// Gives obj a new buffer of bufferLen bytes, wrapped as little-endian, with base
			// offset 0. A nonzero size wins over the mapped length of obj's type.
			if (obj.IsNotNull())
			{
				Type objType = obj.GetType();
				long bufferLen = size != 0 ? size : objType.GetTypeLength();

				FieldInfo MappedToBytesFI = typeof(BaseMappedClass).GetField("_Data", BindingFlags.NonPublic | BindingFlags.Instance);
				FieldInfo OffsetFI = typeof(BaseMappedClass).GetField("_BaseOffset", BindingFlags.NonPublic | BindingFlags.Instance);
				MappedToBytesFI.SetValue(obj, new MappedToByteArray(new SmartArray<byte>(bufferLen), ByteOrder.LittleByteEndian));
				OffsetFI.SetValue(obj, 0);
			}
		}

		/// <summary>
		/// Обеспечить преобразование данных массива байт в объекты  атрибутированного класса с заполенением этих объектов согласно заведенных атрибутов.
		/// 
		/// </summary>
		/// <param name="obj">атрибутированный объект, поля которых будут заполняться</param>
		/// <param name="data">массив байт с данными, из которых будут заполняться поля объекта</param>
		/// <param name="baseOffset">смещение в массиве байт, при котором</param>
		public static void OneWayMapper(this object obj, IArray<byte> data, long baseOffset = 0)
		{
			if (obj.IsNotNull())
			{
				// Pushed so that MapName and OnlyIfGT lookups for later members can read values
				// already stored in earlier members.
				trail = new Chain { Obj = obj, Prev = trail };

				Type objType = obj.GetType();
				// Members are processed in the order GetMembers returns them, and that order
				// defines the layout.
				MemberInfo[] mbInfo = objType.GetMembers();
				long currentOffset = baseOffset;

				foreach (var member in mbInfo)
				{
					var ieAttr = member.GetCustomAttribute(typeof(IgnoreErrorAttribute)) as IgnoreErrorAttribute;
					var hasIEAttr = ieAttr.IsNotNull();
					var cond = true;

					var ifGTAttr = member.GetCustomAttribute(typeof(OnlyIfGTAttribute)) as OnlyIfGTAttribute;
					if (ifGTAttr != null)
					{
						// The referenced length is resolved through the string overload of
						// GetMemberLength. When CompareTo returns false the member is skipped
						// entirely, including its Set attribute and its advance of the cursor.
						var len = member.GetMemberType().GetMemberLength(ifGTAttr.Field);
						cond = ifGTAttr.CompareTo(len);
					}

					if (cond)
					{
						var setAttr = member.GetCustomAttribute(typeof(SetAttribute)) as SetAttribute;
						if (setAttr != null)
						{
							UpdateOffset(ref currentOffset, setAttr);
							// ".=N" counts from the object's start, not from the start of the data
							if (!setAttr.IsOffset) currentOffset += baseOffset;
						}

						var attrMap = member.GetCustomAttribute(typeof(MapAttribute)) as MapAttribute;
						if (attrMap != null)
						{
							var field = member as FieldInfo;
							var prop = member as PropertyInfo;
							Type memberType = member.GetMemberType();
							String typeName = memberType.IsNotNull() ? memberType.FullName ?? String.Empty : String.Empty;
							var memberTypeIsArray = memberType.IsNotNull() && memberType.IsArray;
							// Static members are written with a null target, so they need no
							// instance.
							object target = field.IsNotNull() && field.IsStatic || prop.IsNotNull() && prop.GetAccessors(true)[0].IsStatic ? null : obj;
							long vLen = memberType.GetMemberLength(attrMap);

							int roundTo = 0;
							// A RoundAttribute makes the cursor advance by the member length
							// rounded up to a multiple of RoundByBytes.
							var attrR = member.GetCustomAttribute(typeof(RoundAttribute)) as RoundAttribute;
							if (attrR != null)
							{
								roundTo = attrR.RoundByBytes;
							}

							if (attrMap.DataType == PDP11Type.Plain)
							{
								MemberInfo[] errorMember = null;
								FieldInfo errorField = null;
								PropertyInfo errorProp = null;

								// With IgnoreError, the named bool member is cleared before the
								// read and set to true if the read throws. If that member is
								// missing or not bool, the exception is rethrown.
								if (hasIEAttr)
								{
									errorMember = objType.GetMember(ieAttr.Name);
									if (errorMember.IsNotNull() && errorMember.Length != 0)
									{
										errorField = errorMember[0] as FieldInfo;
										errorProp = errorMember[0] as PropertyInfo;
										if (errorField.IsNotNull() && errorField.FieldType == typeof(bool))
										{
											errorField.SetValue(target, false);
										}
										else if (errorProp.IsNotNull() && errorProp.PropertyType == typeof(bool))
										{
											errorProp.SetValue(target, false, null);
										}
									}
								}

								try
								{
									if (memberTypeIsArray)
									{
										Type elementType = memberType.GetElementType();
										if (vLen != 0 || attrMap.MapName.IsNotNullOrEmpty())
										{
											// SetSet builds and assigns the array. vLen is then
											// converted below into the number of bytes the array
											// takes, for Byte fields.
											target.SetSet(member, attrMap, data, currentOffset);
											if (elementType.IsNotNull())
											{
												long elemLen = elementType.GetTypeLength();
												if (attrMap.Field == FieldType.Word)
													elemLen *= 2;
												if (attrMap.Field == FieldType.Byte)
												{
													if (attrMap.MapName.IsNullOrEmpty())
													{
														// a fixed .BLKB n takes its n bytes (whole elements), not the rest of the data
														vLen = vLen / elemLen * elemLen;
													}
													else
													{
														// With a MapName, vLen holds an element count, so it
														// is multiplied by the element size: 3 elements of 2
														// bytes advance 6 bytes. Without one, 7 bytes of
														// 2-byte elements become 6.
														vLen *= elemLen;
													}
												}
											}
										}
										else
										{
											// An array with no length and no MapName takes
											// elements until the data ends. Each element is cast
											// from a slice running to the end of the data. Because
											// vLen stays 0 here, the cursor does not move past the
											// array.
											var elements = Activator.CreateInstance(typeof(List<>).MakeGenericType(new Type[] { elementType }));
											var toArray = elements.GetType().GetMethod("ToArray");
											var elementList = (IList)elements;
											long position = currentOffset;
											while (position < data.Length)
											{
												var elm = DynamicCast(data[new MyRange(position, MyIndex.End)], elementType, null);
												elementList.Add(elm);
												// Called with no name, so it returns the element's
												// full measured length; a length of 0 or less ends
												// the loop, which otherwise could not advance.
												var elemLen = elm.GetOffsetByMemberName();
												if (elemLen <= 0) break;
												position += elemLen;
											}
											target.SetValue(member, toArray.Invoke(elements, new object[0]), attrMap);
										}
									}
									else if (typeName.IsCIEQ("System.String"))
										{
											// ASCII decode of vLen bytes, with trailing NULs
											// removed.
											string str = Encoding.ASCII.GetString(data.ToArray(), (int)currentOffset, (int)vLen).TrimEnd('\0');
											target.SetValue(member, str, attrMap);
										}
									else if (typeName.IsCIEQ("System.Byte") && vLen == 1)
									{
										byte temp = 0;
										// When the byte lies past the end of the data, the member
										// gets 0 and vLen becomes 0, so the cursor stays put.
										if (currentOffset + 1 <= data.Length)
										{
											temp = data[currentOffset];
										}
										else
										{
											vLen = 0;
										}
										target.SetValue(member, temp, attrMap);
									}
									else if (typeName.IsCIEQ("System.UInt16") && vLen == 2)
									{
										UInt16 temp = 0;
										// Same end-of-data rule for two-byte members: 0 is stored
										// and the cursor does not move.
										if (currentOffset + 2 <= data.Length)
										{
											temp = attrMap.DataOrder == ByteOrder.BigByteEndian ? data.GetBEWord(currentOffset) : data.GetLEWord(currentOffset);
										}
										else
										{
											vLen = 0;
										}
										target.SetValue(member, temp, attrMap);
									}
									else if ((typeName.IsCIEQ("System.UInt32") || typeName.IsCIEQ("System.Int32")) && vLen == 4)
									{
										UInt32 temp = 0;
										if (currentOffset + 4 <= data.Length)
										{
											// LittleByteEndianNoWordAlignment, BigByteEndian and
											// BigWordEndian each have their own reader; any other
											// order uses the little-endian reader.
											switch (attrMap.DataOrder)
											{
												case ByteOrder.LittleByteEndianNoWordAlignment:
													temp = data.GetLBEDWordNoWordRound(currentOffset);
													break;
												case ByteOrder.BigByteEndian:
													temp = data.GetBBEDWord(currentOffset);
													break;
												case ByteOrder.BigWordEndian:
													temp = data.GetBWEDWord(currentOffset);
													break;
												case ByteOrder.LittleByteEndian:
												default:
													temp = data.GetLBEDWord(currentOffset);
													break;
											}
										}
										else
										{
											vLen = 0;
										}
										// An Int32 member takes the word's bits as they are (a SIMH length word with
										// its class bits set is above Int32.MaxValue).
										target.SetValue(member, typeName.IsCIEQ("System.Int32") ? unchecked((int)temp) : temp, attrMap);
									}
									else // остальные типы данных
									{
										// Other types are read only when they fit entirely in the
										// data. Otherwise vLen is cut to what is left and the
										// member is not set: 10 bytes of data, offset 8 and vLen 4
										// give vLen 2.
										if (vLen > 0)
										{
											if (currentOffset + vLen > data.Length)
											{
												vLen = data.Length - currentOffset;
											}
											else
											{
												target.SetSet(member, attrMap, data, currentOffset);
											}
										}
									}
								}
								catch (Exception)
								{
									if (hasIEAttr)
									{
										if (errorField.IsNotNull() && errorField.FieldType == typeof(bool))
										{
											errorField.SetValue(target, true);
										}
										else if (errorProp.IsNotNull() && errorProp.PropertyType == typeof(bool))
										{
											errorProp.SetValue(target, true, null);
										}
										else
										{
											throw;
										}
									}
									else
									{
										throw;
									}
								}
							}
							else if (attrMap.DataType == PDP11Type.Radix50)
							{
								// Same Radix50 decoding as GetValue, with surrounding spaces
								// trimmed before the value is stored.
								var wordLen = ((vLen + 1) / 2);
								var s = attrMap.DataOrder == ByteOrder.BigWordEndian
									  ? data.GetWords(currentOffset, wordLen).InvertRadix50().Trim()
									  : data.GetWords(currentOffset, wordLen).Radix50().Trim();
								target.SetValue(member, s, attrMap);
							}
							else
							{
								throw new ArgumentOutOfRangeException("Invalid DataType in Map Attribute");
							}

							// Rounds up to a multiple of roundTo: 5 with roundTo 2 becomes 6, and
							// 6 stays 6.
							if (roundTo != 0 && vLen % roundTo != 0)
							{
								vLen = (vLen / roundTo + 1) * roundTo;
							}
							currentOffset += vLen;
						}
						else
						{
							var attr = member.GetCustomAttribute(typeof(CheckSummAttribute)) as CheckSummAttribute;
							if (attr != null)
							{
								UInt16 checker = 0;
								// Sums the words from the object start up to the cursor and
								// compares the total with the word stored at the cursor. The
								// member receives the comparison result, and the cursor is not
								// moved.
								for (long i = baseOffset; i < currentOffset; i += 2)
								{
									checker += data.GetLEWord(i);
								}
								var storedChecksum = data.GetLEWord(currentOffset);
								obj.SetValue(member, checker == storedChecksum, null);
							}
						}
					}
				}

				trail.Obj = null;
				trail = trail.Prev;
			}
		}

		/// <summary>
		/// Reads the object's whole length as one number through GetBWEWord and splits it into
		/// members from the most significant end. Each member takes remainder / 256^(bytes left −
		/// its length). For a 3-byte object with members of 1 and 2 bytes, 0x123456 gives 0x12 and
		/// then 0x3456.
		/// </summary>
		public static void OneWayMapper2(this object obj, IArray<byte> data, long baseOffset = 0)
		{
			if (obj.IsNotNull())
			{
				trail = new Chain { Obj = obj, Prev = trail };

				Type objType = obj.GetType();
				long objLen = objType.GetTypeLength();
				var remainder = data.GetBWEWord(baseOffset, objLen);

				MemberInfo[] mbInfo = objType.GetMembers();
				long currentOffset = baseOffset;

				foreach (var member in mbInfo)
				{
					var setAttr = member.GetCustomAttribute(typeof(SetAttribute)) as SetAttribute;
					if (setAttr != null)
					{
						UpdateOffset(ref currentOffset, setAttr);
					}

					var attrMap = member.GetCustomAttribute(typeof(MapAttribute)) as MapAttribute;
					if (attrMap != null)
					{
						Type memberType = member.GetMemberType();
						long vLen = memberType.GetMemberLength(attrMap);
						// objLen is reduced by each member's length below, so the divider always
						// covers the bytes of the members that follow; for the last member it is
						// 256^0 = 1.
						UInt64 divider = Pow(256, objLen - vLen);
						int elem = (int)(remainder / divider);
						remainder = remainder % divider;

						if (attrMap.DataType == PDP11Type.Plain)
						{
							obj.SetValue(member, elem, attrMap);
						}
						else
						{

							// Only Plain members can be unpacked this way.
							throw new ArgumentOutOfRangeException("Invalid DataType in Map Attribute");
						}
						objLen -= vLen;
						currentOffset += vLen;
					}
				}

				trail.Obj = null;
				trail = trail.Prev;
			}
		}

		/// <summary>
		/// Dispatches one member: arrays go to CreateAndSetArray, other members with a positive
		/// length go to CreateAndSetValue. A non-array member of length 0 is left as it is, and
		/// static members throw.
		/// </summary>
		private static void SetSet(this object wObj, MemberInfo member, MapAttribute attr, IArray<byte> data, long offset)
		{
			Type memberType = member.GetMemberType();
			var memberTypeIsArray = member.IsArray();
			var memberIsStatic = member.IsStatic();

			var vLen = memberType.GetMemberLength(attr);
			if (!memberIsStatic)
			{
				if (memberTypeIsArray)
				{
					wObj.CreateAndSetArray(member, vLen, data, offset, attr);
				}
				else if (vLen > 0)
				{
					wObj.CreateAndSetValue(member, data, offset, vLen, attr);
				}
			}
			else
			{
				throw new NotImplementedException("MapperHelpers.SetSet not implemented to static");
			}
		}

		/// <summary>
		/// The array is built in every case but assigned only when the member's element type is
		/// known; both a field and a property are handled.
		/// </summary>
		private static void CreateAndSetArray(this object obj, MemberInfo member, long len, IArray<byte> data, long offset, MapAttribute attr)
		{
			var field = member as FieldInfo;
			var prop = member as PropertyInfo;

			Type elementType = member.GetArrayElementType();
			Array arrValue = CreateArray(member, len, data, offset, attr);
			if (elementType.IsNotNull())
			{
				field?.SetValue(obj, arrValue);
				if (prop.IsNotNull())
					prop.SetValue(obj, arrValue, null);
			}
		}

		/// <summary>
		/// Builds an array of the member's element type from the data. Word fields double len into
		/// bytes. A Byte field with a MapName treats len as a count; otherwise len is divided by
		/// the element size. Each element advances offset by the element size.
		/// </summary>
		private static Array CreateArray(MemberInfo member, long len, IArray<byte> data, long offset, MapAttribute attr)
		{
			Array res = null;

			Type elementType = member.GetArrayElementType();
			if (elementType.IsNotNull())
			{
				long aLen = elementType.GetTypeLength();
				if (attr.Field == FieldType.Word)
					len *= 2;

				// For example, len 8 with 2-byte elements gives 4 elements for a fixed Byte field
				// and 8 with a MapName. A Word field with len 4 gives 8 bytes, so 4 elements.
				var elements = attr.Field == FieldType.Byte
								? (attr.MapName.IsNullOrEmpty() ? len / aLen : len)	// a fixed .BLKB n holds n bytes, not the rest of the data
								: (aLen != 0 ? len / aLen : 0);
				long available = data.Length - offset;
				// Rejects a count that cannot fit in the remaining data: with 10 bytes left and
				// 4-byte elements, at most 2 elements are allowed.
				if (elements < 0 || (aLen > 0 && elements > available / aLen))
				{
					throw new ArgumentOutOfRangeException("len", String.Format("{0}.{1} element count {2} exceeds available data", "MapperHelpers", "CreateArray", elements));
				}
				res = Array.CreateInstance(elementType, elements);
				// Elements with a constructor taking the data's own type share the data directly.
				var ctor = elementType.GetConstructor(new Type[] { data.GetType(), typeof(long) });
				if (ctor.IsNotNull())
				{
					for (uint i = 0; i < res.Length; i++)
					{
						var newInstance = ctor.Invoke(new object[] { data, offset });
						res.SetValue(newInstance, i);
						offset += aLen;
					}
				}
				else
				{
					// Otherwise a (MappedToByteArray, long) constructor gets the data wrapped as
					// little-endian.
					ctor = elementType.GetConstructor(new Type[] { typeof(MappedToByteArray), typeof(long) });
					if (ctor.IsNotNull())
					{
						var mappedData = new MappedToByteArray(data, ByteOrder.LittleByteEndian);
						for (uint i = 0; i < res.Length; i++)
						{
							var newInstance = ctor.Invoke(new object[] { mappedData, offset });
							res.SetValue(newInstance, i);
							offset += aLen;
						}
					}
					else
					{
						for (uint i = 0; i < res.Length; i++)
						{
							// Plain elements are cast from one little-endian word for Word fields
							// or one byte otherwise, while offset still moves by the element size.
							var elem = DynamicCast(attr.Field == FieldType.Word ? data.GetLEWord(offset) : data[offset], elementType, null);
							res.SetValue(elem, i);
							offset += aLen;
						}
					}
				}
			}

			return res;
		}

		/// <summary>
		/// Reads a Byte field as length bytes and a Word field as words rounded up, so 3 bytes give
		/// 2 words. Array members receive that buffer as is; other members get it through
		/// DynamicCast.
		/// </summary>
		private static void CreateAndSetValue(this object obj, MemberInfo member, IArray<byte> data, long offset, long length, MapAttribute attr)
		{
			if (attr.IsNull())
			{
				throw new ArgumentNullException("attr");
			}

			var field = member as FieldInfo;
			var prop = member as PropertyInfo;
			object buff;
			switch (attr.Field)
			{
				case FieldType.Byte:
					buff = data.GetBytes(offset, length);
					break;
				case FieldType.Word:
					buff = data.GetWords(offset, (length + 1) / 2);
					break;
				default:
					buff = null;
					break;
			}
			if (field.IsNotNull())
			{
				var val = field.FieldType.IsArray ? buff : buff.DynamicCast(field.FieldType, attr);
				field.SetValue(obj, val);
			}
			else if (prop.IsNotNull())
			{
				var setter = prop.GetSetMethod(true);
				// Non-public setters are accepted; a property with no setter is left unchanged.
				setter?.Invoke(obj, new object[] { prop.PropertyType.IsArray ? buff : buff.DynamicCast(prop.PropertyType, attr) });
			}
		}

		/// <summary>
		/// Finds a value by a '/'-separated MacName path. The first segment is looked up on the
		/// innermost trail object, then along its _Parent chain, then on older trail nodes. Later
		/// segments descend into the value found so far. Returns null when the first segment is
		/// never matched.
		/// </summary>
		private static object GetValueByMacName(string name)
		{
			object res = null;

			var names = name.Split('/');

			Chain macTrail = trail;
			bool run = true;
			while (run && macTrail.IsNotNull())
			{
				object current = macTrail.Obj;
				while (run && current.IsNotNull())
				{
					Type mType = current.GetType();
					MemberInfo[] mbInfo = mType.GetMembers();
					foreach (var member in mbInfo)
					{
						var attrMap = member.GetCustomAttribute(typeof(MapAttribute)) as MapAttribute;
						if (attrMap != null && attrMap.MacName.IsCIEQ(names[0]))
						{
							var field = member as FieldInfo;
							var prop = member as PropertyInfo;
							// A static member is read with a null target; an instance member is
							// read from the object being searched.
							var target = field.IsNotNull() && field.IsStatic || prop.IsNotNull() && prop.GetAccessors(true)[0].IsStatic ? null : current;
							if (field.IsNotNull())
							{
								res = field.GetValue(target);
							}
							else if (prop.IsNotNull())
							{
								res = prop.GetGetMethod()?.Invoke(target, null);
							}

							int i = 1;
							// A one-segment path ends the search at its first match.
							run = i < names.Length;
							while (i < names.Length)
							{
								run = true;
								mType = res.GetType();
								mbInfo = mType.GetMembers();
								foreach (var mmbr in mbInfo)
								{
									attrMap = mmbr.GetCustomAttribute(typeof(MapAttribute)) as MapAttribute;
									if (attrMap != null && attrMap.MacName.IsCIEQ(names[i]))
									{
										// run is cleared only when the current segment is matched.
										// If the last segment is not matched, the search continues
										// in the parent and in older trail nodes.
										run = false;
										field = mmbr as FieldInfo;
										prop = mmbr as PropertyInfo;
										target = field.IsNotNull() && field.IsStatic || prop.IsNotNull() && prop.GetAccessors(true)[0].IsStatic ? null : res;
										if (field.IsNotNull())
										{
											res = field.GetValue(target);
											break;
										}
										if (prop.IsNotNull())
										{
											res = prop.GetGetMethod()?.Invoke(target, null);
											break;
										}
									}
								}
								i++;
							}
							break;
						}
					}
					if (!run)
					{
						break;
					}
					// Only mapped objects have a _Parent to follow; for any other object this
					// trail node is finished.
					if (mType.IsSubclassOf(typeof(BaseMappedClass)))
					{
						current = typeof(BaseMappedClass).GetField("_Parent", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(current);
					}
					else
					{
						current = null;
					}
				}
				if (run)
				{
					macTrail = macTrail.Prev;
				}
			}

			return res;
		}

		/// <summary>
		/// Converts val to the member's declared type with DynamicCast and assigns it to whichever
		/// of field or property the member is.
		/// </summary>
		private static void SetValue(this object obj, MemberInfo member, object val, MapAttribute attr)
		{
			var field = member as FieldInfo;
			var prop = member as PropertyInfo;
			field?.SetValue(obj, val.DynamicCast(field.FieldType, attr));
			if (prop.IsNotNull())
				prop.SetValue(obj, val.DynamicCast(prop.PropertyType, attr), null);
		}

		/// <summary>
		/// Starts from attr.Length. "@&lt;LEN&gt;" gives the member type's mapped length, and
		/// "@#name" gives the offset of a MacName inside that type. A bare "&lt;LEN&gt;" or "#name"
		/// throws. Any other name reads a value through the trail, converted to Int32.
		/// </summary>
		private static long GetMemberLength(this Type memberType, MapAttribute attr)
		{
			long length = attr.Length;

			if (attr.MapName.IsNotNullOrEmpty())
			{
				// macro
				if (attr.MapName[0] == '@')
				{
					if (attr.MapName.Substring(1, attr.MapName.Length - 1).Equals("<LEN>"))
					{
						if (memberType == null)
						{
							// если нет типа данных - мэпинг невозможен - этого не должно случиться - ствить проверку с исключением
							throw new ArgumentNullException("memberType");
						}
						length = memberType.GetTypeLength();
					}
					else if (attr.MapName[1] == '#')
					{
						if (memberType == null)
						{
							// если нет типа данных - мэпинг невозможен - этого не должно случиться - ствить проверку с исключением
							throw new ArgumentNullException("memberType");
						}
						length = memberType.GetOffsetByMacName(attr.MapName.Substring(2, attr.MapName.Length - 2));
					}
					else
					{
						throw new ArgumentException("@MACNAME");
					}
				}
				else if (attr.MapName.Equals("<LEN>"))
				{
					throw new ArgumentException("<LEN>");
				}
				else if (attr.MapName[0] == '#')
				{
					throw new ArgumentException("#MACNAME");
				}
				else
				{
					// выяснить длину из другого поля считанного из файл
					length = Convert.ToInt32(GetValueByMacName(attr.MapName));
				}
				// Choices remap a MapName-derived length: the first pair whose If equals it
				// supplies Then, otherwise Else is used. With If 1 → Then 4 and Else 0, 1 becomes
				// 4 and 2 becomes 0.
				if (attr.Choices.IsNotNull() && attr.Choices.Length != 0)
				{
					bool found = false;
					foreach (var pair in attr.Choices)
					{
						found = pair.If == length;
						if (found)
						{
							length = pair.Then;
							break;
						}
					}
					if (!found)
					{
						length = attr.Else;
					}
				}
			}

			return length;
		}

		/// <summary>
		/// Applies the same name rules to a bare name, without Choices. A null or empty name gives
		/// 0.
		/// </summary>
		private static long GetMemberLength(this Type memberType, string name)
		{
			long length = 0;

			if (name.IsNotNullOrEmpty())
			{
				// macro
				if (name[0] == '@')
				{
					if (name.Substring(1, name.Length - 1).Equals("<LEN>"))
					{
						if (memberType.IsNull())
						{
							// если нет типа данных - мэпинг невозможен - этого не должно случиться - ствить проверку с исключением
							throw new ArgumentNullException("memberType");
						}
						length = memberType.GetTypeLength();
					}
					else if (name[1] == '#')
					{
						if (memberType.IsNull())
						{
							// если нет типа данных - мэпинг невозможен - этого не должно случиться - ствить проверку с исключением
							throw new ArgumentNullException("memberType");
						}
						length = memberType.GetOffsetByMacName(name.Substring(2, name.Length - 2));
					}
					else
					{
						throw new ArgumentException("@MACNAME");
					}
				}
				else if (name.Equals("<LEN>"))
				{
					throw new ArgumentException("<LEN>");
				}
				else if (name[0] == '#')
				{
					throw new ArgumentException("#MACNAME");
				}
				else
				{
					// выяснить длину из другого поля считанного из файл
					length = Convert.ToInt32(GetValueByMacName(name));
				}
			}

			return length;
		}

		/// <summary>
		/// Sums the Map lengths of t's members, applying Set adjustments. A type with Map members
		/// of 2 and 4 bytes gives 6. When the sum is 0, the built-in size table is used: int gives
		/// 4, and an unlisted type gives 0.
		/// </summary>
		public static long GetTypeLength(this Type t)
		{
			long summLength = 0;

			MemberInfo[] mbInfo = t.GetMembers();
			foreach (var member in mbInfo)
			{
				var setAttr = member.GetCustomAttribute(typeof(SetAttribute)) as SetAttribute;
				if (setAttr != null)
				{
					UpdateOffset(ref summLength, setAttr);
				}

				var attrMap = member.GetCustomAttribute(typeof(MapAttribute)) as MapAttribute;
				if (attrMap != null)
				{
					var memberType = member.GetMemberType();
					// A MapName-based length reads values through the trail, so the result can
					// depend on which objects are on the stack at the time.
					summLength += memberType.GetMemberLength(attrMap);
				}
			}
			if (summLength.Equals(0))
			{
				summLength = GetNETTypesLength(t);
			}

			return summLength;
		}

		/// <summary>
		/// Linear lookup in typeLens; types not listed return 0.
		/// </summary>
		private static int GetNETTypesLength(Type t)
		{
			int res = 0;

			for (uint i = 0; i < typeLens.Length; i++)
			{
				if (typeLens[i].type.Equals(t))
				{
					res = typeLens[i].len;
					break;
				}
			}

			return res;
		}

		/// <summary>
		/// Returns the offset at which the member with the given MacName starts. If no member
		/// matches, the full summed length is returned.
		/// </summary>
		public static long GetOffsetByMacName(this Type t, string macName)
		{
			long summLength = 0;

			MemberInfo[] mbInfo = t.GetMembers();
			foreach (var member in mbInfo)
			{
				var setAttr = member.GetCustomAttribute(typeof(SetAttribute)) as SetAttribute;
				if (setAttr != null)
				{
					UpdateOffset(ref summLength, setAttr);
				}

				var attrMap = member.GetCustomAttribute(typeof(MapAttribute)) as MapAttribute;
				if (attrMap != null)
				{
					if (attrMap.MacName.IsCIEQ(macName))
					{
						break;
					}

					var memberType = member.GetMemberType();
					summLength += memberType.GetMemberLength(attrMap);
				}
			}

			return summLength;
		}

		/// <summary>
		/// Returns the offset of the named Map member, applying OnlyIfGT, FullLength and Round to
		/// the members before it. With a null or empty name it returns the object's full length.
		/// obj is pushed so that MapNames can read its own values.
		/// </summary>
		public static long GetOffsetByMemberName(this object obj, string name = null)
		{
			if (name.IsNull())
			{
				name = string.Empty;
			}

			trail = new Chain { Obj = obj, Prev = trail };
			Type objType = obj.GetType();
			long summLength = 0;

			MemberInfo[] mbInfo = objType.GetMembers();
			foreach (var member in mbInfo)
			{
				bool cond = true;
				var ifGTAttr = member.GetCustomAttribute(typeof(OnlyIfGTAttribute)) as OnlyIfGTAttribute;
				if (ifGTAttr != null)
				{
					var len = member.GetMemberType().GetMemberLength(ifGTAttr.Field);
					cond = ifGTAttr.CompareTo(len);
				}

				if (cond)
				{
					var setAttr = member.GetCustomAttribute(typeof(SetAttribute)) as SetAttribute;
					if (setAttr != null)
					{
						UpdateOffset(ref summLength, setAttr);
					}

					var attrMap = member.GetCustomAttribute(typeof(MapAttribute)) as MapAttribute;
					if (attrMap != null)
					{
						if (member.Name.IsCIEQ(name))
						{
							break;
						}

						var memberType = member.GetMemberType();
						long vLen = memberType.GetMemberLength(attrMap);
						var memberFullLenAttr = memberType.GetCustomAttribute(typeof(FullLengthAttribute)) as FullLengthAttribute;
						if (memberFullLenAttr != null)
						{
							vLen = memberFullLenAttr.SizeInBytes;
						}
						// A member that still has length 0 is measured from its current value: an
						// IArray as its Length times the element size, or a mapped array as its
						// buffer size.
						if (vLen.Equals(0))
						{
							var memberValue = obj != null ? ReflectionHelpers.GetValue(obj, member) : null;
							if (memberValue.IsNotNull())
							{
								var memberValueType = memberValue.GetType();
								if (memberValueType.Name.Split('`')[0].IsCSEQ("IArray") ||
									memberValueType.GetInterfaces().Where(x => x.Name.Split('`')[0].IsCSEQ("IArray")).Any())
								{
									var itemLength = GetNETTypesLength(memberValueType.GetGenericArguments()[0]);
									// For example, an IArray of UInt16 with Length 5 gives 10
									// bytes.
									vLen = (long)memberValueType.GetProperty("Length").GetValue(memberValue, new object[] { }) * itemLength;
								}
								else
								{
									Type genArg = memberValueType.BaseType.GetGenericArguments()[0];
									if (genArg.IsSubclassOf(typeof(BaseMappedClass)))
									{
										vLen = genArg.GetTypeLength();
										FieldInfo MappedToBytesFI = typeof(BaseMappedClass).GetField("_Data", BindingFlags.NonPublic | BindingFlags.Instance);
										FieldInfo OffsetFI = typeof(BaseMappedClass).GetField("_BaseOffset", BindingFlags.NonPublic | BindingFlags.Instance);
										var data = (MappedToByteArray)MappedToBytesFI.GetValue(memberValue);
										var offset = (long)OffsetFI.GetValue(memberValue);
										// Rounds the buffer down to whole elements: 20 bytes of
										// 6-byte elements give 18.
										vLen = data.Bytes.Length / vLen * genArg.GetTypeLength();
									}
								}
							}
						}

						int roundTo = 0;
						var attr = member.GetCustomAttribute(typeof(RoundAttribute)) as RoundAttribute;
						if (attr != null)
						{
							roundTo = attr.RoundByBytes;
						}
						if (roundTo != 0 && vLen % roundTo != 0)
						{
							vLen = (vLen / roundTo + 1) * roundTo;
						}

						summLength += vLen;
					}
				}
			}

			trail.Obj = null;
			trail = trail.Prev;

			return summLength;
		}

		/// <summary>
		/// Same offset sum as the public overload, but obj is not pushed and OnlyIfGT, Round and
		/// IArray values are not applied. GetValue and SetValue by member name use this overload.
		/// </summary>
		private static long GetOffsetByMemberName(this BaseMappedClass obj, string name)
		{
			Type objType = obj.GetType();
			long summLength = 0;

			MemberInfo[] mbInfo = objType.GetMembers();
			foreach (var member in mbInfo)
			{
				var setAttr = member.GetCustomAttribute(typeof(SetAttribute)) as SetAttribute;
				if (setAttr != null)
				{
					UpdateOffset(ref summLength, setAttr);
				}

				var attrMap = member.GetCustomAttribute(typeof(MapAttribute)) as MapAttribute;
				if (attrMap != null)
				{
					if (member.Name.IsCIEQ(name))
					{
						break;
					}

					var memberType = member.GetMemberType();
					long vLen = memberType.GetMemberLength(attrMap);
					var memberFATT = memberType.GetCustomAttribute(typeof(FullLengthAttribute)) as FullLengthAttribute;
					if (memberFATT != null)
					{
						vLen = memberFATT.SizeInBytes;
					}
					if (vLen.Equals(0))
					{
						object memberValue = ReflectionHelpers.GetValue(obj, member);
						Type genArg = memberValue.GetType().BaseType.GetGenericArguments()[0];
						if (genArg.IsSubclassOf(typeof(BaseMappedClass)))
						{
							vLen = genArg.GetTypeLength();
							FieldInfo dataFI = typeof(BaseMappedClass).GetField("_Data", BindingFlags.NonPublic | BindingFlags.Instance);
							FieldInfo offsetFI = typeof(BaseMappedClass).GetField("_BaseOffset", BindingFlags.NonPublic | BindingFlags.Instance);
							var data = (MappedToByteArray)dataFI.GetValue(memberValue);
							var offset = (long)offsetFI.GetValue(memberValue);
							// A zero-length member whose value is a mapped array counts its buffer
							// rounded down to whole elements.
							vLen = data.Bytes.Length / vLen * genArg.GetTypeLength();
						}
					}

					summLength += vLen;
				}
			}

			return summLength;
		}

		/// <summary>
		/// Converts source to destType, trying each step only when the previous one does not apply.
		/// Steps in order: unchanged if assignable, explicit operator, IConvertible, enum, byte
		/// array to integer, MappedToByteArray to IArray slice, then constructors.
		/// </summary>
		private static object DynamicCast(this object source, Type destType, MapAttribute attr)
		{
			object res = source;
			Type srcType = source.GetType();
			if (srcType != destType && !destType.IsAssignableFrom(srcType))
			{
				var ucast = ReflectionHelpers.MyGetMethod(srcType, "op_Explicit", new Type[] { srcType }, destType);
				if (ucast.IsNotNull())
				{
					res = ucast.Invoke(null, new object[] { source });
				}
                else
                {
				    // The IConvertible method name is built from the target name, for example
				    // ToInt32 for Int32. Targets without such a method fall through to the next
				    // step.
				    var mi = srcType.GetInterface("IConvertible")?.GetMethod("To" + destType.Name);
				    if (mi.IsNotNull())
				    {
					    res = mi.Invoke(source, new object[1]);
				    }
                    else
                    {
				        if (destType.IsEnum)
				        {
					        if (source is IArray<UInt16>)
					        {
						        // An enum is built from the first element of a word or byte array,
						        // or else from the source value itself.
						        res = Enum.ToObject(destType, ((IArray<UInt16>)source)[0]);
					        }
							else if (source is IArray<byte>)
					        {
								res = Enum.ToObject(destType, ((IArray<byte>)source)[0]);
							}
							else
							{
								res = Enum.ToObject(destType, source);
							}
				        }
						else if (srcType.GetInterfaces().Contains(typeof(IArray<byte>)) && ((IArray<byte>)source).Length <= 8 &&
								 (destType.Name.IsCIEQ("byte") || destType.Name.IsCIEQ("UInt16") || destType.Name.IsCIEQ("Int16") ||
									destType.Name.IsCIEQ("UInt32") || destType.Name.IsCIEQ("Int32")))
						{
							UInt64 res1 = 0;

							if(attr.DataOrder == ByteOrder.LittleByteEndian || attr.DataOrder == ByteOrder.LittleByteEndianNoWordAlignment)
							{
								for (long i = ((IArray<byte>)source).Length - 1; i >= 0; i--)
								{
									// Little-endian assembly runs from the last byte down, so byte
									// 0 is least significant: 0x34, 0x12 give 0x1234.
									res1 = (res1 * 256) + ((IArray<byte>)source)[i];
								}
							}
							else if(attr.DataOrder == ByteOrder.BigByteEndian)
							{
								res1 = ((IArray<byte>)source).GetBBEWord(0, ((IArray<byte>)source).Length);
							}
							else if(attr.DataOrder == ByteOrder.BigWordEndian)
							{
								res1 = ((IArray<byte>)source).GetBWEWord(0, ((IArray<byte>)source).Length);
							}

							// UInt64's IConvertible conversions check range: bytes FF FF cast to
							// Int16 give 65535 and throw OverflowException.
							mi = typeof(UInt64).GetInterface("IConvertible")?.GetMethod("To" + destType.Name);
							if (mi.IsNotNull())
							{
								res = mi.Invoke(res1, new object[1]);
							}
							else
							{
								var ctor = destType.GetConstructor(new Type[] { typeof(UInt64) });
								if (ctor.IsNotNull())
								{
									res = ctor.Invoke(new object[] { res1 });
								}
								else
								{
									try
									{
										res = Activator.CreateInstance(destType, new object[] { res1 });
									}
									catch
									{
										throw;
									}
								}
							}
						}
						else
						{
							var srcIsMappedToByteArray = srcType.Name.IsCSEQ(typeof(MappedToByteArray).Name);
							var dstIsArray = destType.Name.Split('`')[0].IsCSEQ("IArray");
							if (srcIsMappedToByteArray && dstIsArray)
							{
								var s = (MappedToByteArray)source;
								var itemLength = GetNETTypesLength(destType.GetGenericArguments()[0]);
								var elementCount = GetMemberLength(destType, attr);
								// The length comes from GetMemberLength in bytes. One-byte items
								// take that many bytes; two-byte items take half as many words, so
								// 8 bytes give 4 words.
								if (attr.Length == 1 || itemLength == 1)
								{
									res = s.Bytes[new MyRange(0, elementCount)];
								}
								else if (itemLength == 2)
								{
									res = s.Words[new MyRange(0, elementCount / 2)];
								}
								else
								{
									throw new NotImplementedException(String.Format("{0}.{1} MappedToByteArray for {2} byte length not implemented", "MapperHelpers", "DynamicCast", attr.Length));
								}
							}
							else
							{
								// The last step tries, in order: a (source type, int) constructor
								// called with 0, a one-argument constructor, and a (source, long)
								// constructor with 0L.
								var ctor = destType.GetConstructor(new Type[] { srcType, typeof(int) });
								if (ctor.IsNotNull())
								{
									res = ctor.Invoke(new object[] { source, 0 });
								}
								else
								{
									try
									{
										res = Activator.CreateInstance(destType, new object[] { source });
									}
									catch
									{
										try
										{
											res = Activator.CreateInstance(destType, new object[] { source, 0L });
										}
										catch
										{
											throw;
										}
									}
								}
							}
						}
                    }
                }
			}

			return res;
		}

		/// <summary>
		/// Получить текущее относительное смещение по текущему значению и настройкам (текущий сдвиг)
		/// </summary>
		/// <param name="currentOffset"></param>
		/// <param name="attr"></param>
		private static void UpdateOffset(this ref long currentOffset, SetAttribute attr)
		{
			// An indirect adjustment is a value read through the trail by MacName, doubled when it
			// counts words. A relative Set adds to the cursor and an absolute Set replaces it.
			// With the cursor at 10 and Adjust 4, a relative Set gives 14 and an absolute one
			// gives 4.
			long correct;
			if (attr.IsIndirectOffset)
			{
				correct = Convert.ToInt64(GetValueByMacName(attr.MacName));
				if (attr.IsWordOffset)
				{
					correct *= 2;
				}
			}
			else
			{
				correct = attr.Adjust;
			}
			currentOffset = attr.IsOffset ? currentOffset + correct
										  : correct;
		}

		/// <summary>
		/// Repeated multiplication, so a power of 0 or less gives 1 and Pow(256, 2) gives 65536.
		/// </summary>
		private static UInt64 Pow(long bas, long pow)
		{
			UInt64 res = 1;

			for (int i = 0; i < pow; i++)
			{
				res *= (UInt64)bas;
			}

			return res;
		}

		#endregion

		#endregion
	}
}
