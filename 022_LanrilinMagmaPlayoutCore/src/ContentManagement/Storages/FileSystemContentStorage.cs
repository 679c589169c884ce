/*
 * Content storage that keeps resources as plain files and folders under one base directory on
 * disk. Each operation first maps its slash-separated relative path onto that directory through
 * CombinePath, then performs the file or directory call and, where it returns data, builds
 * metadata from file system timestamps. The storage reports the single content type given at
 * construction.
 */
using Lanrilin.Magma.Playout.Core.ComponentModel;
using Lanrilin.Magma.Playout.Core.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Lanrilin.Magma.Playout.Core.ContentManagement.Storages
{
	[Component]
    public class FileSystemContentStorage : IContentStorage
    {
		private string m_BasePath;

		public FileSystemContentStorage(string basePath, ContentType contentType)
		{
			m_BasePath = basePath;
            SupportedContentType = contentType;
            // The base directory is created up front, so later calls with an empty path work on an
            // existing directory; CreateDirectory does nothing if it already exists.
            Directory.CreateDirectory(m_BasePath);
		}

		private string CombinePath(string path)
		{
			string diskPath = m_BasePath;
			// A blank path resolves to the base directory itself.
			if (!string.IsNullOrWhiteSpace(path))
			{
				// Forward slashes become backslashes before the name check and the combine, so
				// "a/b" lands in the subfolder a.
				path = path.Replace('/', '\\');
				path = SecurityHelper.AssertPathNameSafe(path);
				diskPath = Path.Combine(diskPath, path);
			}
			return diskPath;
		}

		private ContentMetadata MetaFromFile(string filename)
		{
			// The user fields stay null because only file timestamps are read; both times are in
			// UTC.
			return new ContentMetadata()
			{
				ResourceName = Path.GetFileName(filename),
				CreationUser = null,
				LastChangeUser = null,
				LastModifiedTime = File.GetLastWriteTimeUtc(filename),
				CreationTime = File.GetCreationTimeUtc(filename)
			};
		}

		public async Task<IEnumerable<ContentMetadata>> ListFolders(string path)
		{
			path = CombinePath(path);

			// Select over EnumerateDirectories is lazy, so each entry's metadata is read only as
			// the caller iterates.
			return Directory.EnumerateDirectories(path).Select(dir => MetaFromFile(dir));
		}

		public async Task<ContentMetadata> CreateFolder(string path)
		{
			path = CombinePath(path);

			Directory.CreateDirectory(path);

			return MetaFromFile(path);
		}

		public async Task<bool> RemoveFolder(string path)
		{
			path = CombinePath(path);

			// The recursive delete also removes everything inside the folder; true is returned
			// whenever no exception is thrown.
			Directory.Delete(path, true);
			return true;
		}

		public async Task<IEnumerable<ContentMetadata>> ListContent(string path)
		{
			path = CombinePath(path);

			return Directory.EnumerateFiles(path).Select(dir => MetaFromFile(dir));
		}

		public async Task<ContentMetadata> WriteContent(string path, byte[] data)
		{
			path = CombinePath(path);

			// WriteAllBytes creates the file or overwrites an existing one completely.
			File.WriteAllBytes(path, data);

			return MetaFromFile(path);
		}

		public async Task<byte[]> ReadContent(string path)
		{
			path = CombinePath(path);

			return File.ReadAllBytes(path);
		}

		public async Task<bool> RemoveContent(string path)
		{
			path = CombinePath(path);

			// File.Delete does not throw for a missing file in an existing folder, so true is
			// returned then as well.
			File.Delete(path);
			return true;
		}

        public ContentType SupportedContentType
        {
            get;
            private set;
        }
    }
}
