// Plain stand-in for the resources packed into an Android app: the app's Resource ids (its
// generated Resource class) and its XML resources (layout, menu, xml, values), read from the
// Resources folder that the app's build puts beside it, and its AndroidManifest.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace StandIn
{
    public class AppResources
    {
        public static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        public static readonly XNamespace AutoNs = "http://schemas.android.com/apk/res-auto";

        readonly Dictionary<(string Kind, string Name), int> _ids = new Dictionary<(string, string), int>();
        readonly Dictionary<int, (string Kind, string Name)> _names = new Dictionary<int, (string, string)>();
        readonly Dictionary<string, string> _strings = new Dictionary<string, string>();
        readonly string _folder;

        public AppResources(Assembly appAssembly)
        {
            _folder = Path.Combine(Path.GetDirectoryName(appAssembly.Location), "Resources");
            var designer = appAssembly.GetCustomAttribute<Android.Runtime.ResourceDesignerAttribute>()
                ?? throw new InvalidOperationException("The app names no Resource class.");
            foreach (var kind in appAssembly.GetType(designer.FullName, true).GetNestedTypes())
                foreach (var field in kind.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                {
                    var key = (kind.Name.ToLowerInvariant(), field.Name);
                    var value = (int)field.GetValue(null);
                    _ids[key] = value;
                    _names[value] = key;
                }

            foreach (var file in Directory.GetFiles(Path.Combine(_folder, "values"), "*.xml"))
                foreach (var element in XDocument.Load(file).Root.Elements("string"))
                    _strings[element.Attribute("name").Value] = element.Value;
            _strings["android:Ok"] = "OK";
            _strings["android:Cancel"] = "Cancel";
        }

        /// <summary>
        /// The id of a reference such as "@+id/name", "@id/name", "@layout/name" or "@string/name".
        /// </summary>
        public int IdOf(string reference)
        {
            var parts = reference.TrimStart('@', '+').Split('/');
            return _ids.TryGetValue((parts[0], parts[1]), out var id)
                ? id
                : throw new InvalidOperationException("No resource " + reference);
        }

        public string NameOf(int id) => _names.TryGetValue(id, out var name) ? name.Name : null;

        public string GetString(int id)
        {
            if (id == Android.Resource.String.Ok) return _strings["android:Ok"];
            if (id == Android.Resource.String.Cancel) return _strings["android:Cancel"];
            return _names.TryGetValue(id, out var name) && name.Kind == "string" && _strings.TryGetValue(name.Name, out var text)
                ? text
                : throw new InvalidOperationException("No string resource " + id);
        }

        /// <summary>
        /// Literal text as it is; "@string/name" resolved.
        /// </summary>
        public string Text(string value) =>
            value != null && value.StartsWith("@string/") ? _strings[value.Substring(8)] : value;

        /// <summary>
        /// The XML of a layout, menu or xml resource, found by its id: a missing one fails as on
        /// a device.
        /// </summary>
        public XElement Load(string kind, int id)
        {
            if (!_names.TryGetValue(id, out var name) || name.Kind != kind)
                throw new InvalidOperationException($"Resource {id} is no {kind}.");
            return XDocument.Load(Path.Combine(_folder, kind, name.Name + ".xml")).Root;
        }

        /// <summary>
        /// The entries of a string-array resource.
        /// </summary>
        public string[] Array(string reference)
        {
            var name = reference.Substring(reference.IndexOf('/') + 1);
            foreach (var file in Directory.GetFiles(Path.Combine(_folder, "values"), "*.xml"))
                foreach (var element in XDocument.Load(file).Root.Elements("string-array").Where(e => e.Attribute("name").Value == name))
                    return element.Elements("item").Select(i => Text(i.Value)).ToArray();
            throw new InvalidOperationException("No array " + reference);
        }
    }

    /// <summary>
    /// What the device reads from the app's AndroidManifest.xml.
    /// </summary>
    public class Manifest
    {
        public Manifest(Assembly appAssembly)
        {
            var root = XDocument.Load(Path.Combine(Path.GetDirectoryName(appAssembly.Location), "AndroidManifest.xml")).Root;
            Package = root.Attribute("package").Value;
            VersionName = root.Attribute(AppResources.AndroidNs + "versionName")?.Value;
        }

        public string Package { get; }
        public string VersionName { get; }
    }
}
