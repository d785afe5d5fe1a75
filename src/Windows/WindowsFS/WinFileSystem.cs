using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.Std;
using Ru.RenleRen.Types;
using Stream = Ru.RenleRen.Common.FS.Stream;

namespace Ru.RenleRen.Windows.WindowsFS
{
	/// <summary>
	/// The host folder as a file system. Files in the folder are in the root directory, a
	/// sub-folder such as "[1,1]" is the directory of that name, and the "@MetaFiles@" sub-folder
	/// holds the meta files. A stream other than Data is the host file of the same name with
	/// "." and the stream's external name added, e.g. "HELLO.TXT.Header"; a file that repeats an
	/// earlier name in its directory has '#' and its DoubleCount after the name, e.g. "HELLO.TXT#1".
	/// </summary>
	public class WinFileSystem : PathBasedFileSystem
	{
		private BDirectory Root;
		private List<BFile> Files;

		public WinFileSystem(IInformator pInformator, string path, bool pIsReadonly)
			: base(pInformator, path, pIsReadonly)
		{
			Init();
		}

		public override FileSystem FileSystem => FileSystem.WinFS;

		public override Stream Streams => Stream.Data | Stream.Text | Stream.Header | Stream.Fixed | Stream.Image | Stream.Binary;

		public override int FilesCount => Files.Count;

		public override void Init()
		{
			Root = new BDirectory(this, string.Empty);
			Files = new List<BFile>();
			Array.Clear(MyMetaFiles, 0, MyMetaFiles.Length);
		}

		public override void Destroy()
		{
			Root = null;
			Files = null;
		}

		/// <summary>
		/// Reads the folder: its files, then each sub-folder in name order. Deeper folders are not
		/// read.
		/// </summary>
		public override StatusCode Parse()
		{
			Init();
			ParseFolder(HostPath, Root);
			foreach (string folder in SortedNames(Directory.GetDirectories(HostPath)))
			{
				BDirectory dir = Root.SearchOrAddDirectory(this, Path.GetFileName(folder));
				if (dir.IsMetaDirectory)
					ParseMetaFolder(folder, dir);
				else
					ParseFolder(folder, dir);
			}
			return StatusCode.OK;
		}

		/// <summary>
		/// Meta files at negative indices, as MetaFiles.Get numbers them; files from 0.
		/// </summary>
		public override BFile Get(int fileIdx)
		{
			if (fileIdx < 0)
				return -fileIdx < MyMetaFiles.Length ? MyMetaFiles[-fileIdx] : null;
			return fileIdx < Files.Count ? Files[fileIdx] : null;
		}

		public override StatusCode Put(string hostFileName, DateTime hostFileDate, bool isReadonly, byte[] data)
		{
			if (MetaFiles.CheckAndCreate(hostFileName, this, data, out MetaFile metaFile) > 0)
			{
				metaFile.Directories.Add(Root.SearchOrAddDirectory(this, BDirectory.MetaDirectoryName));
				MyMetaFiles[(int)metaFile.Type] = metaFile;
			}
			else
			{
				BFile file = AddFile(Root, Path.GetFileName(hostFileName), 0, hostFileDate, isReadonly);
				BSimpleBlocksStream stream = new BSimpleBlocksStream { Type = Stream.Data, IsValid = true };
				stream.Data.Add(new SmartArray<byte>(data));
				file.AddStream(stream);
			}
			return StatusCode.OK;
		}

		/// <summary>
		/// Keeps the file as it is, for Save; a meta file takes the slot of its type.
		/// </summary>
		public override StatusCode Put(BFile file)
		{
			if (file is MetaFile metaFile)
				MyMetaFiles[(int)metaFile.Type] = metaFile;
			else
				Files.Add(file);
			return StatusCode.OK;
		}

		/// <summary>
		/// The folder keeps no order of its own: the order meta file carries it to the target.
		/// </summary>
		public override void SortFiles()
		{
		}

		public override StatusCode Render()
		{
			SortFiles();
			return StatusCode.OK;
		}

		/// <summary>
		/// Writes every stream of every file (meta files first) under the folder, each file in the
		/// sub-folders its first directory names, under the host name its own file system gives.
		/// </summary>
		public override StatusCode Save(string path)
		{
			Directory.CreateDirectory(path);
			foreach (MetaFile metaFile in MyMetaFiles)
			{
				if (metaFile.IsNotNull())
					SaveFile(path, metaFile);
			}
			foreach (BFile file in Files)
				SaveFile(path, file);
			return StatusCode.OK;
		}

		public override StatusCode Patch()
		{
			return StatusCode.OK;
		}

		public override StatusCode UnPatch()
		{
			return StatusCode.OK;
		}

		public override bool IsWideListingNeeded => false;

		public override void DiagDir(TextWriter stream)
		{
			int metaCount = 0;
			foreach (MetaFile metaFile in MyMetaFiles)
			{
				if (metaFile.IsNotNull())
					metaCount++;
			}
			int dirCount = Root.Directories.MyCount(x => !x.IsSpecialDirectory);
			stream.WriteLine($"Folder \"{HostPath}\" has {dirCount} directories, {Files.Count} files and {metaCount} meta files");
		}

		public override void Dir(TextWriter stream)
		{
			DiagDir(stream);
			stream.WriteLine();
			string dirName = null;
			long totalBytes = 0;
			foreach (BFile file in Files)
			{
				string fileDirName = file.Directories.Count > 0 ? file.Directories[0].DirectoryName : string.Empty;
				if (fileDirName != dirName)
				{
					dirName = fileDirName;
					if (dirName.IsNotNullOrEmpty())
					{
						stream.WriteLine();
						stream.WriteLine($"DIRECTORY {dirName}");
						stream.WriteLine();
					}
				}
				BFileStream data = file.GetStream(Stream.Data);
				long length = data.IsNotNull() && data.Data.IsNotNull() ? data.Data.Length : 0;
				totalBytes += length;
				string otherStreams = string.Empty;
				foreach (BFileStream other in file.Streams)
				{
					if (other.Type != Stream.Data)
						otherStreams += " +" + other.Name;
				}
				string name = file.DoubleCount > 0 ? file.FileName + BFile.DoubleCountSeparator + file.DoubleCount : file.FileName;
				stream.WriteLine($"{name,-20} {length,10}  {file.CreationDateTime.Date.DisplayDate,11}{otherStreams}");
			}
			stream.WriteLine();
			stream.WriteLine($"TOTL BYTES: {totalBytes,10}");
			stream.WriteLine($"TOTL FILES: {Files.Count,10}");
			stream.WriteLine();
		}

		/// <summary>
		/// The host name is the name the file was read under.
		/// </summary>
		public override string ToHostFileName(BFile file, string streamName)
		{
			return file.FileName + streamName;
		}

		public override string FromHostFileName(string hostFileName, out string fileName, out string fileExtension)
		{
			SplitName(hostFileName, out fileName, out fileExtension);
			return fileName + fileExtension;
		}

		public override string[] FileOrder() => new string[0];

		/// <summary>
		/// Splits at the last '.', which stays with the extension; a name that starts with its
		/// only '.' has no extension.
		/// </summary>
		private static void SplitName(string hostFileName, out string fileName, out string fileExtension)
		{
			int dot = hostFileName.LastIndexOf('.');
			fileName = dot > 0 ? hostFileName.Substring(0, dot) : hostFileName;
			fileExtension = dot > 0 ? hostFileName.Substring(dot) : string.Empty;
		}

		private static string[] SortedNames(string[] names)
		{
			Array.Sort(names, StringComparer.Ordinal);
			return names;
		}

		private BFile AddFile(BDirectory dir, string hostName, int doubleCount, DateTime date, bool isReadonly)
		{
			SplitName(hostName, out string name, out string extension);
			BFile file = new BFile(this)
			{
				Name = name,
				Extension = extension,
				DoubleCount = doubleCount,
				CreationDateTime = WDateTime.Convert(date),
				IsReadonly = isReadonly
			};
			dir.Files.Add(file);
			file.Directories.Add(dir);
			Files.Add(file);
			return file;
		}

		/// <summary>
		/// Each host file is a stream of a file of the directory: the suffix after the last '.'
		/// names the stream if it is the external name of a stream kind other than Data, and a
		/// '#' with a number before it gives the DoubleCount.
		/// </summary>
		private void ParseFolder(string folder, BDirectory dir)
		{
			foreach (string path in SortedNames(Directory.GetFiles(folder)))
			{
				string hostName = Path.GetFileName(path);
				Stream streamType = Stream.Data;
				foreach (Stream kind in Enum.GetValues<Stream>())
				{
					string suffix = "." + kind.GetExternalName();
					if (kind != Stream.Data && hostName.Length > suffix.Length && hostName.EndsWith(suffix, StringComparison.Ordinal))
					{
						streamType = kind;
						hostName = hostName.Substring(0, hostName.Length - suffix.Length);
						break;
					}
				}
				int doubleCount = 0;
				int hash = hostName.LastIndexOf(BFile.DoubleCountSeparator);
				if (hash > 0 && int.TryParse(hostName.Substring(hash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out doubleCount) && doubleCount > 0)
					hostName = hostName.Substring(0, hash);
				else
					doubleCount = 0;

				BFile file = null;
				foreach (BFile dirFile in dir.Files)
				{
					if (dirFile.FileName == hostName && dirFile.DoubleCount == doubleCount)
					{
						file = dirFile;
						break;
					}
				}
				if (file.IsNull())
					file = AddFile(dir, hostName, doubleCount, File.GetLastWriteTime(path), (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0);

				BFileStream stream = (streamType == Stream.Header || streamType == Stream.Text) ? new BTextStream { Type = streamType } : new BSimpleBlocksStream { Type = streamType };
				stream.Data.Load(path);
				stream.IsValid = true;
				file.AddStream(stream);
			}
		}

		private void ParseMetaFolder(string folder, BDirectory dir)
		{
			foreach (string path in SortedNames(Directory.GetFiles(folder)))
			{
				if (MetaFiles.CheckAndCreate(path, this, File.ReadAllBytes(path), out MetaFile metaFile) > 0)
				{
					metaFile.Directories.Add(dir);
					dir.Files.Add(metaFile);
					MyMetaFiles[(int)metaFile.Type] = metaFile;
				}
				else
					informator.Warning($"'{path}' is not a meta file, skipped");
			}
		}

		private static void SaveFile(string path, BFile file)
		{
			string folder = path;
			if (file.Directories.Count > 0)
			{
				foreach (string part in file.Directories[0].DirectoryParts)
					folder = Path.Combine(folder, part);
			}
			Directory.CreateDirectory(folder);
			string hostName = file.Parent.ToHostFileName(file, string.Empty);
			if (file.DoubleCount > 0)
				hostName += BFile.DoubleCountSeparator + file.DoubleCount.ToString(CultureInfo.InvariantCulture);
			foreach (BFileStream stream in file.Streams)
			{
				if (stream.Data.IsNull())
					continue;
				// A meta file has a single stream, saved under the meta file's own name.
				string hostPath = Path.Combine(folder, (file is MetaFile || stream.Type == Stream.Data) ? hostName : hostName + "." + stream.Name);
				if (File.Exists(hostPath))
					File.SetAttributes(hostPath, FileAttributes.Normal);
				File.WriteAllBytes(hostPath, stream.Data.ToArray());
				// A file without a date (year 1) keeps the time it was written.
				if (file.CreationDateTime.DateTime.Year > 1)
					File.SetLastWriteTime(hostPath, file.CreationDateTime.DateTime);
				if (file.IsReadonly)
					File.SetAttributes(hostPath, FileAttributes.ReadOnly);
			}
		}
	}
}
