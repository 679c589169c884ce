/*
 * Defines an asynchronous, path-addressed content store with folders and byte-array content. Each
 * store declares the single ContentType it handles.
 */
namespace Lanrilin.Magma.Playout.Core.ContentManagement
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public enum ContentType
    {
        Blob = 0,
        UntypedXml = 1,
        Bucket = 2,
        ImageJpeg = 3,
        ImagePng = 4
    }

    public interface IContentStorage
    {
        /// <summary>
        /// One ContentType per storage instance.
        /// </summary>
        ContentType SupportedContentType { get; }

        Task<IEnumerable<ContentMetadata>> ListFolders(string path);

        Task<ContentMetadata> CreateFolder(string path);

        Task<bool> RemoveFolder(string path);

        Task<IEnumerable<ContentMetadata>> ListContent(string path);

        /// <summary>
        /// The result describes the item that was written at the path.
        /// </summary>
        Task<ContentMetadata> WriteContent(string path, byte[] data);

        Task<byte[]> ReadContent(string path);

        Task<bool> RemoveContent(string path);
    }
}
