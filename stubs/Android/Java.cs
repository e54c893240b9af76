// Stand-in for the Java types of Mono.Android that Bririfen calls (Java.Lang, Java.IO).
using System;
using System.IO;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        /// <summary>
        /// Handle is always IntPtr.Zero here, where a real Java.Lang.Object holds a JNI reference,
        /// and Dispose releases nothing.
        /// </summary>
        public IntPtr Handle { get; } = IntPtr.Zero;

        public virtual void Dispose()
        {
        }
    }

    public sealed class Class : Object
    {
        private Class(Type type)
        {
            Type = type;
        }

        internal Type Type { get; }

        public static Class FromType(Type type)
        {
            return new Class(type);
        }
    }

    public class IndexOutOfBoundsException : System.Exception
    {
        public IndexOutOfBoundsException(string message) : base(message)
        {
        }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }
    }

    public sealed class FileDescriptor : Java.Lang.Object
    {
        internal FileDescriptor(Stream stream)
        {
            Stream = stream;
        }

        internal Stream Stream { get; }
    }

    public class FileOutputStream : Java.Lang.Object
    {
        private readonly Stream stream;

        public FileOutputStream(FileDescriptor fd)
        {
            stream = fd.Stream;
        }

        public void Write(byte[] buffer)
        {
            stream.Write(buffer, 0, buffer.Length);
            stream.Flush();
        }
    }
}
