// Stand-ins for the application's small framework helpers that the device layer calls: tracing,
// profiling, the task thread pool, the common settings, extension methods, the SDK's exception
// base and the stream adapter.
namespace Ellemex.Framework.MediaLibrary.Helper
{
    using System;

    /// <summary>
    /// Traces exceptions that the device layer catches.
    /// </summary>
    public sealed class MHStackTrace
    {
        private static readonly MHStackTrace instance = new MHStackTrace();

        public static MHStackTrace Instance
        {
            get { return instance; }
        }

        public void Trace(Exception exception)
        {
            System.Diagnostics.Trace.TraceWarning(exception.ToString());
        }
    }
}

namespace Ellemex.Library.Diagnostics
{
    public static class Trace
    {
        /// <summary>
        /// Marks a point of the start-up in the trace.
        /// </summary>
        public static void SetMark(string mark)
        {
            System.Diagnostics.Trace.TraceInformation("Mark: " + mark);
        }
    }
}

namespace Ellemex.Framework.SmmBasics
{
    using System;
    using System.Diagnostics;

    public static class Profiler
    {
        /// <summary>
        /// Starts a timed sample that is traced when disposed.
        /// </summary>
        public static IDisposable CreateSample(string name)
        {
            return new Sample(name);
        }

        private sealed class Sample : IDisposable
        {
            private readonly string name;

            private readonly Stopwatch watch = Stopwatch.StartNew();

            public Sample(string name)
            {
                this.name = name;
            }

            public void Dispose()
            {
                Trace.TraceInformation("Sample {0}: {1} ms", this.name, this.watch.ElapsedMilliseconds);
            }
        }
    }
}

namespace Ellemex.Library.Helper
{
    using System.Threading;

    public static class SimpleTaskThreadPool
    {
        /// <summary>
        /// Gets or sets whether the application is closing; the host sets it.
        /// </summary>
        public static bool IsApplicationClosing { get; set; }

        public static bool QueueUserWorkItem(WaitCallback callback, object state)
        {
            return ThreadPool.QueueUserWorkItem(callback, state);
        }
    }
}

namespace Olymp.Sdk.Properties
{
    /// <summary>
    /// The application's common settings that the device layer reads; the host may set them.
    /// </summary>
    public sealed class CommonSettings
    {
        private static readonly CommonSettings instance = new CommonSettings();

        private CommonSettings()
        {
            this.ExcludeDirectories = string.Empty;
            this.DeviceScannerWhitelist = "DCIM:Music:Pictures:Videos";
            this.DeviceChunkSize = 50;
        }

        public static CommonSettings Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Gets or sets the folders that the connectors skip: "schema[:x]|dir1;dir2||...".
        /// </summary>
        public string ExcludeDirectories { get; set; }

        public int SupportShowAppleDevice { get; set; }

        /// <summary>
        /// Gets or sets the ':'-separated folders scanned on a device without index folders.
        /// </summary>
        public string DeviceScannerWhitelist { get; set; }

        public int DeviceChunkSize { get; set; }
    }
}

namespace Ellemex.Library.Extensions
{
    using System;
    using System.Collections;

    public static class ObjectExtensions
    {
        /// <summary>
        /// True for null or for a sequence (a string, a list, an XML node or node list) without items.
        /// </summary>
        public static bool IsNullOrEmpty(this IEnumerable source)
        {
            return source == null || !source.GetEnumerator().MoveNext();
        }

        /// <summary>
        /// Reports an object that was finalized without being disposed.
        /// </summary>
        public static void ObjectNotDisposedError(this object source)
        {
            System.Diagnostics.Trace.TraceWarning(source.GetType().FullName + " was not disposed.");
        }
    }
}

namespace Ellemex.Framework.MediaLibrary.Extensions
{
    using System;
    using System.Collections.Generic;

    public static class EnumerableExtensions
    {
        /// <summary>
        /// The index of the first item that matches, or -1.
        /// </summary>
        public static int FindIndex<T>(this IEnumerable<T> source, Func<T, bool> match)
        {
            int index = 0;
            foreach (T item in source)
            {
                if (match(item))
                {
                    return index;
                }
                index++;
            }
            return -1;
        }
    }
}

namespace Ellemex.Library
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using DeviceConnectorLib;

    public static class StringExtensions
    {
        public static string AddTrailingAltDirectorySeparator(this string path)
        {
            return path.EndsWith("/", StringComparison.Ordinal) ? path : path + "/";
        }
    }

    /// <summary>
    /// An IStream over a managed stream; a COM object, as the connector's streams are.
    /// </summary>
    public sealed class StreamAdapter : ConnectorComObject, IStream
    {
        private readonly Stream stream;

        static StreamAdapter()
        {
            RegisterComClass();
        }

        public StreamAdapter(Stream stream)
        {
            this.stream = stream;
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int read = this.stream.Read(pv, 0, cb);
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbRead, read);
            }
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            // Flushed at once: the caller releases the stream without closing it.
            this.stream.Write(pv, 0, cb);
            this.stream.Flush();
            if (pcbWritten != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbWritten, cb);
            }
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            long position = this.stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
            if (plibNewPosition != IntPtr.Zero)
            {
                Marshal.WriteInt64(plibNewPosition, position);
            }
        }

        public void SetSize(long libNewSize)
        {
            this.stream.SetLength(libNewSize);
        }

        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            throw new NotSupportedException();
        }

        public void Commit(int grfCommitFlags)
        {
            this.stream.Flush();
        }

        public void Revert()
        {
            throw new NotSupportedException();
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG { cbSize = this.stream.Length, type = 2 };
        }

        public void Clone(out IStream ppstm)
        {
            throw new NotSupportedException();
        }
    }
}

namespace Ellemex.Framework.Toolkit
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;

    public static class ExceptionExtensions
    {
        public static bool IsComException(this Exception exception)
        {
            return exception is COMException;
        }

        /// <summary>
        /// True for a COM error raised by the framework's own components.
        /// </summary>
        public static bool IsSmmComException(this Exception exception)
        {
            return exception is COMException || exception.InnerException is COMException;
        }

        /// <summary>
        /// True for an I/O error, directly or as the inner exception.
        /// </summary>
        public static bool IsSmmIORelatedException(this Exception exception)
        {
            return exception is IOException || exception.InnerException is IOException;
        }
    }
}

namespace Olymp.Sdk
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Base of the application's own exceptions.
    /// </summary>
    [Serializable]
    public class InternalException : Exception
    {
        public InternalException()
        {
        }

        public InternalException(string message) : base(message)
        {
        }

        public InternalException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected InternalException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
