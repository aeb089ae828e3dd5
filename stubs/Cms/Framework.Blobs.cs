// Stand-in for the CMS host program: the EPiServer.Framework.Blobs types that the module calls.
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

namespace EPiServer.Framework.Blobs;

/// <summary>A binary stored by id (epi.fx.blob://container/name); the stand-in keeps the bytes in memory.</summary>
public class Blob
{
    /// <summary>
    /// Static, so every Blob with the same ID shares one entry, kept only for the life of the
    /// process. The CMS file blob provider writes the bytes to disk instead.
    /// </summary>
    private static readonly Dictionary<Uri, (byte[] Data, DateTime Saved)> Store = new();

    public Blob(Uri id) { ID = id; }

    public Uri ID { get; }

    public virtual Stream OpenRead()
    {
        lock (Store)
        {
            return Store.TryGetValue(ID, out var entry) ? new MemoryStream(entry.Data, false) : throw new FileNotFoundException(ID.ToString());
        }
    }

    public virtual Stream OpenWrite() => new WriteStream(this);

    public virtual void Write(Stream data)
    {
        using var buffer = new MemoryStream();
        data.CopyTo(buffer);
        lock (Store) Store[ID] = (buffer.ToArray(), DateTime.UtcNow);
    }

    internal bool TryGet(out byte[] data, out DateTime saved)
    {
        lock (Store)
        {
            var found = Store.TryGetValue(ID, out var entry);
            (data, saved) = entry;
            return found;
        }
    }

    private sealed class WriteStream : MemoryStream
    {
        private readonly Blob _blob;
        public WriteStream(Blob blob) { _blob = blob; }
        protected override void Dispose(bool disposing)
        {
            if (disposing) { Position = 0; _blob.Write(this); }
            base.Dispose(disposing);
        }
    }
}

public interface IBlobFactory
{
    Blob GetBlob(Uri id);
    Blob CreateBlob(Uri container, string extension);
}

internal sealed class BlobFactory : IBlobFactory
{
    public Blob GetBlob(Uri id) => new(id);
    public Blob CreateBlob(Uri container, string extension) => new(new Uri($"{container.ToString().TrimEnd('/')}/{Guid.NewGuid():N}{extension}"));
}

public static class BlobExtensions
{
    /// <summary>The blob as a file; one that was never written does not exist.</summary>
    public static Task<IFileInfo> AsFileInfoAsync(this Blob blob, DateTime? lastModified = null)
    {
        IFileInfo info = blob.TryGet(out var data, out var saved)
            ? new BlobFileInfo(blob.ID, data, lastModified ?? saved)
            : new NotFoundFileInfo(blob.ID.ToString());
        return Task.FromResult(info);
    }

    private sealed class BlobFileInfo : IFileInfo
    {
        private readonly byte[] _data;
        public BlobFileInfo(Uri id, byte[] data, DateTime lastModified) { Name = id.Segments.Last(); PhysicalPath = null; _data = data; LastModified = lastModified; }
        public bool Exists => true;
        public long Length => _data.Length;
        public string PhysicalPath { get; }
        public string Name { get; }
        public DateTimeOffset LastModified { get; }
        public bool IsDirectory => false;
        public Stream CreateReadStream() => new MemoryStream(_data, false);
    }
}
