// Stand-in for the Android platform (Mono.Android), not the real one: the OS, network and runtime
// types and the Java classes the app calls, each doing the plain desktop thing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;

namespace Java.Lang {
    public class Object : IDisposable {
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }
    }

    public class SecurityException : Exception {
        public SecurityException(string message) : base(message) { }
    }
}

namespace Java.IO {
    public class File : Java.Lang.Object {
        public File(string parent, string child) : this(System.IO.Path.Combine(parent, child)) { }
        public File(string path) { Path = path; }
        internal string Path { get; }
        /// <summary>
        /// GetFullPath resolves ".." and "." segments, which Java's getAbsolutePath leaves in
        /// place; FileProvider's prefix check relies on this normalized form.
        /// </summary>
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);

        public bool Mkdir() {
            // CreateDirectory makes every missing parent folder, where Java's mkdir creates no
            // parents and returns false when one is missing.
            if (Directory.Exists(Path)) return false;
            Directory.CreateDirectory(Path);
            return true;
        }
    }

    public class FileDescriptor : Java.Lang.Object {
        internal FileDescriptor(Stream stream) { Stream = stream; }
        internal Stream Stream { get; }
    }

    public abstract class OutputStream : Java.Lang.Object {
        internal abstract void Write(byte[] buffer, int offset, int count);
    }

    public class FileOutputStream : OutputStream {
        readonly FileDescriptor fd;
        public FileOutputStream(FileDescriptor fd) { this.fd = fd; }
        internal override void Write(byte[] buffer, int offset, int count) => fd.Stream.Write(buffer, offset, count);
    }
}

namespace Java.Interop {
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute : Attribute { }
}

namespace Android.Runtime {
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute {
        public ResourceDesignerAttribute(string fullName) { FullName = fullName; }
        public string FullName { get; }
        public bool IsApplication { get; set; }
    }

    public static class ResourceIdManager {
        static bool done;

        /// <summary>Once per process: the app's resource class copies its ids into the libraries' ones.</summary>
        public static void UpdateIdValues() {
            if (done) return;
            done = true;
            DesignerType()?.GetMethod("UpdateIdValues")?.Invoke(null, null);
        }

        /// <summary>The app's resource class, named by its assembly's ResourceDesigner(IsApplication = true).</summary>
        internal static Type DesignerType() {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies().Where(x => !x.IsDynamic)) {
                var d = a.GetCustomAttributes(typeof(ResourceDesignerAttribute), false).Cast<ResourceDesignerAttribute>().FirstOrDefault(x => x.IsApplication);
                if (d != null) return a.GetType(d.FullName);
            }
            return null;
        }
    }

    /// <summary>A write-only System.IO.Stream over a Java output stream.</summary>
    public class OutputStreamInvoker : Stream {
        readonly Java.IO.OutputStream stream;
        public OutputStreamInvoker(Java.IO.OutputStream stream) { this.stream = stream; }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => stream.Write(buffer, offset, count);
    }
}

namespace Android.OS {
    public enum BuildVersionCodes { Tiramisu = 33 }

    public static class Build {
        public static string Manufacturer => "Generic";
        public static string Model => "Android stand-in";
        public static string Device => "generic";
        public static string Id => "STANDIN";

        public static class VERSION {
            public static string Release => "13";
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }

    public class Bundle : Java.Lang.Object {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();
    }

    [Flags]
    public enum ParcelFileMode { ReadOnly = 0x10000000 }

    public class ParcelFileDescriptor : Java.Lang.Object {
        internal ParcelFileDescriptor(Stream stream) { FileDescriptor = new Java.IO.FileDescriptor(stream); }
        public Java.IO.FileDescriptor FileDescriptor { get; }

        public static ParcelFileDescriptor Open(Java.IO.File file, ParcelFileMode mode) {
            // The mode is ignored, and the file is always opened for reading only, where Android
            // honours write, create and truncate flags.
            return new ParcelFileDescriptor(new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        }

        protected override void Dispose(bool disposing) {
            FileDescriptor.Stream.Dispose();
        }
    }

    public class FileUriExposedException : Exception {
        public FileUriExposedException(string message) : base(message) { }
    }

    public class CancellationSignal : Java.Lang.Object {
        /// <summary>
        /// IsCanceled is always false, and there is no Cancel method, so a signal can never be
        /// cancelled here.
        /// </summary>
        public bool IsCanceled { get; }
    }
}

namespace Android.Net {
    public enum TransportType { Cellular = 0, Wifi = 1, Ethernet = 3 }

    /// <summary>Online on Ethernet, unless the host takes the network away (SetNetwork).</summary>
    public class ConnectivityManager : Java.Lang.Object {
        public const string ConnectivityAction = "android.net.conn.CONNECTIVITY_CHANGE";
        internal static readonly ConnectivityManager Instance = new ConnectivityManager();
        static Network active = new Network();

        public Network ActiveNetwork => active;
        public NetworkCapabilities GetNetworkCapabilities(Network network) => network == null ? null : new NetworkCapabilities();

        /// <summary>The device's network comes or goes; CONNECTIVITY_CHANGE is broadcast.</summary>
        public static void SetNetwork(bool online) {
            active = online ? new Network() : null;
            Context.Broadcast(new Intent(ConnectivityAction));
        }
    }

    public class Network : Java.Lang.Object { }

    public class NetworkCapabilities : Java.Lang.Object {
        /// <summary>
        /// Only Ethernet reports true, for every network, unlike Android, which reports the
        /// transports the network really uses.
        /// </summary>
        public bool HasTransport(TransportType transportType) => transportType == TransportType.Ethernet;
    }

    public class Uri : Java.Lang.Object {
        readonly string uri;
        Uri(string uri) { this.uri = uri; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        public string Scheme => uri.Contains(":") ? uri.Substring(0, uri.IndexOf(':')) : null;
        public override string ToString() => uri;
    }
}
