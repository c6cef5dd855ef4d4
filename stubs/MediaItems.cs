// Stand-ins for the application's media items and its metadata cache, outside code that would
// outgrow its callers: media kinds, the item interfaces, a generic item built from its file, the
// library item view model, and GlobalMetadataProvider, which answers from a cache that the host
// (the example, the tests) fills with SetMetadata.
namespace Ellemex.Framework.SmmContracts.MediaLibrary
{
    using System;

    /// <summary>
    /// Media kinds; Music and Audio are one kind, and so are Picture, Photo and Image.
    /// </summary>
    public enum MediaKind
    {
        Unknown,
        Music,
        Audio = Music,
        Picture,
        Photo = Picture,
        Image = Picture,
        Video
    }

    public interface IMediaItem
    {
        Uri Uri { get; }

        DateTime FileModificationTime { get; }
    }
}

namespace Ellemex.MediaLibrary
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using Ellemex.Framework.SmmContracts.MediaLibrary;

    public interface IUIMediaItem : IMediaItem
    {
        MediaKind MediaKind { get; }

        string MimeType { get; }

        string Title { get; }

        int Rating { get; }

        string Album { get; }

        string Artist { get; }

        string AlbumArtist { get; }

        string Genre { get; }

        int ProductionYear { get; }

        TimeSpan Duration { get; }

        int TrackNumber { get; }

        int Width { get; }

        int Height { get; }

        /// <summary>
        /// Gets the thumbnail image (a WPF BitmapSource where one has been made).
        /// </summary>
        object Thumbnail { get; }

        object DefaultThumbnail { get; }
    }

    /// <summary>
    /// A media item built from its file: kind and MIME type from the extension, title from the name.
    /// </summary>
    public class GenericMediaItem : IUIMediaItem
    {
        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".mp3", "audio/mpeg" }, { ".wma", "audio/x-ms-wma" }, { ".m4a", "audio/mp4" }, { ".wav", "audio/wav" },
            { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".png", "image/png" }, { ".gif", "image/gif" },
            { ".mp4", "video/mp4" }, { ".avi", "video/x-msvideo" }, { ".wmv", "video/x-ms-wmv" }, { ".mov", "video/quicktime" }
        };

        public GenericMediaItem(string path) : this(new Uri(path))
        {
        }

        public GenericMediaItem(Uri uri)
        {
            this.Uri = uri;
            string localPath = uri.IsFile ? uri.LocalPath : Uri.UnescapeDataString(uri.AbsolutePath);
            string mimeType;
            this.MimeType = MimeTypes.TryGetValue(Path.GetExtension(localPath), out mimeType) ? mimeType : "application/octet-stream";
            this.MediaKind = GetMediaKind(this.MimeType);
            this.Title = Path.GetFileNameWithoutExtension(localPath);
            if (uri.IsFile && File.Exists(localPath))
            {
                this.FileModificationTime = File.GetLastWriteTimeUtc(localPath);
                using (MD5 md5 = MD5.Create())
                using (FileStream stream = File.OpenRead(localPath))
                {
                    this.HashValue = string.Concat(md5.ComputeHash(stream).Select(value => value.ToString("x2")));
                }
            }
        }

        public Uri Uri { get; private set; }

        public DateTime FileModificationTime { get; private set; }

        public MediaKind MediaKind { get; private set; }

        public string MimeType { get; private set; }

        /// <summary>
        /// Gets the MD5 of the file's content, or null where the file is not on the PC.
        /// </summary>
        public string HashValue { get; private set; }

        public string Title { get; set; }

        public int Rating { get; set; }

        public string Album { get; set; }

        public string Artist { get; set; }

        public string AlbumArtist { get; set; }

        public string Genre { get; set; }

        public int ProductionYear { get; set; }

        public TimeSpan Duration { get; set; }

        public int TrackNumber { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public object Thumbnail { get; set; }

        public object DefaultThumbnail { get; set; }

        internal static MediaKind GetMediaKind(string mimeType)
        {
            switch (mimeType.Split('/')[0])
            {
                case "audio":
                    return MediaKind.Audio;
                case "image":
                    return MediaKind.Image;
                case "video":
                    return MediaKind.Video;
                default:
                    return MediaKind.Unknown;
            }
        }
    }
}

namespace Olymp.Sdk.ViewModels
{
    using System;
    using Ellemex.MediaLibrary;

    public class FileEntity
    {
        public string HashValueAtImport { get; set; }
    }

    /// <summary>
    /// A media item of the library, with the file entity recorded at import.
    /// </summary>
    public class LibraryItemViewModel : GenericMediaItem
    {
        public LibraryItemViewModel(Uri uri, FileEntity fileEntity) : base(uri)
        {
            this.FileEntity = fileEntity;
        }

        public FileEntity FileEntity { get; private set; }
    }
}

namespace Ellemex.Framework.SmmContracts
{
    using System.Collections.Generic;

    public enum PredefinedPropertyKey
    {
        StreamType,
        AverageBitrate,
        AudioSampleRate,
        AudioChannelCount,
        AspectRatio,
        VideoStreamNumber,
        FrameRate
    }

    public interface IPropertyKey
    {
        PredefinedPropertyKey Key { get; }
    }

    public interface IPropertyContainer
    {
        /// <summary>
        /// The value of the key, or null where it is missing.
        /// </summary>
        object TryGetObject(IPropertyKey key);
    }

    public interface IObjectMetadata
    {
        int StreamCount { get; }

        IPropertyContainer GeneralMetadata { get; }

        IPropertyContainer GetStreamMetadata(int streamIndex);
    }

    public static class PropertyKeyFactory
    {
        public static IPropertyKey Create(PredefinedPropertyKey key)
        {
            return new PropertyKey(key);
        }

        private sealed class PropertyKey : IPropertyKey
        {
            public PropertyKey(PredefinedPropertyKey key)
            {
                this.Key = key;
            }

            public PredefinedPropertyKey Key { get; private set; }
        }
    }

    /// <summary>
    /// Property values by key, as the host fills them into the metadata cache.
    /// </summary>
    public class PropertyContainer : IPropertyContainer
    {
        private readonly Dictionary<PredefinedPropertyKey, object> values = new Dictionary<PredefinedPropertyKey, object>();

        public PropertyContainer Set(PredefinedPropertyKey key, object value)
        {
            this.values[key] = value;
            return this;
        }

        public object TryGetObject(IPropertyKey key)
        {
            object value;
            return this.values.TryGetValue(key.Key, out value) ? value : null;
        }
    }

    public class ObjectMetadata : IObjectMetadata
    {
        private readonly IList<IPropertyContainer> streams;

        public ObjectMetadata(IPropertyContainer generalMetadata, params IPropertyContainer[] streams)
        {
            this.GeneralMetadata = generalMetadata;
            this.streams = streams;
        }

        public int StreamCount
        {
            get { return this.streams.Count; }
        }

        public IPropertyContainer GeneralMetadata { get; private set; }

        public IPropertyContainer GetStreamMetadata(int streamIndex)
        {
            return this.streams[streamIndex];
        }
    }
}

namespace Ellemex.Framework.SmmBasics
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using Ellemex.Framework.SmmContracts;

    public enum GmdsUpdate
    {
        NoUpdate
    }

    /// <summary>
    /// Names a media file for the metadata cache.
    /// </summary>
    public sealed class MediaPath
    {
        public MediaPath(Uri uri, bool isFolder)
        {
            this.Uri = uri;
        }

        public Uri Uri { get; private set; }
    }

    /// <summary>
    /// The metadata cache. Entries are kept with the file's modification time and are only given
    /// out for that time; nothing is read from the files here.
    /// </summary>
    public static class GlobalMetadataProvider
    {
        private static readonly ConcurrentDictionary<Uri, Tuple<DateTime, IObjectMetadata>> Cache = new ConcurrentDictionary<Uri, Tuple<DateTime, IObjectMetadata>>();

        public static void SetMetadata(Uri uri, DateTime modificationTime, IObjectMetadata metadata)
        {
            Cache[uri] = Tuple.Create(modificationTime, metadata);
        }

        public static IObjectMetadata GetMetadata(MediaPath path, IEnumerable<IPropertyKey> keys, DateTime modificationTime, GmdsUpdate update)
        {
            Tuple<DateTime, IObjectMetadata> entry;
            return Cache.TryGetValue(path.Uri, out entry) && entry.Item1 == modificationTime ? entry.Item2 : null;
        }
    }
}
