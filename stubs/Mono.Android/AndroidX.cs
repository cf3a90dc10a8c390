// Stand-in for the FileProvider of the AndroidX Core library (Xamarin.AndroidX.Core), not the real one:
// a content URI for a file under a root that the manifest's provider names in its paths resource
// (files-path roots only, the one kind the app declares).
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;

namespace AndroidX.Core.Content {
    public class FileProvider : Java.Lang.Object {
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file) {
            var provider = Context.Manifest?.Descendants("provider").FirstOrDefault(p => (string)p.Attribute(Context.AndroidNamespace + "authorities") == authority)
                ?? throw new ArgumentException("Couldn't find meta-data for provider with authority " + authority);
            var resource = (string)provider.Elements("meta-data").Single(m => (string)m.Attribute(Context.AndroidNamespace + "name") == "android.support.FILE_PROVIDER_PATHS").Attribute(Context.AndroidNamespace + "resource");
            var paths = XDocument.Load(Path.Combine(Context.AppDirectory, "Resources", resource.Substring(1) + ".xml"));
            foreach (var root in paths.Root.Elements("files-path")) {
                var dir = Path.GetFullPath(Path.Combine(Context.FilesDir, (string)root.Attribute("path"))).TrimEnd('/') + "/";
                if (file.AbsolutePath.StartsWith(dir)) {
                    return Android.Net.Uri.Parse("content://" + authority + "/" + (string)root.Attribute("name") + "/" + file.AbsolutePath.Substring(dir.Length));
                }
            }
            throw new ArgumentException("Failed to find configured root that contains " + file.AbsolutePath);
        }
    }
}
