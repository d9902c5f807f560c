#!/usr/bin/env python3
"""Makes src/Resource.Ids.cs, the app's Resource ids, from its resources through Debian's aapt, as
Xamarin.Android's build does: file names are lowercased for aapt and keep their case in C#.
Run it after a resource changes (needs the Debian packages aapt and android-framework-res)."""
import os, re, shutil, subprocess, tempfile

here = os.path.dirname(os.path.abspath(__file__))
kinds = {"id": "Id", "layout": "Layout", "menu": "Menu", "string": "String", "xml": "Xml", "mipmap": "Mipmap"}

with tempfile.TemporaryDirectory() as work:
    res, case = os.path.join(work, "res"), {}
    for folder, _, files in os.walk(os.path.join(here, "Resources")):
        target = os.path.join(res, os.path.relpath(folder, os.path.join(here, "Resources")))
        os.makedirs(target, exist_ok=True)
        for name in files:
            stem = os.path.splitext(name)[0]
            case[stem.lower()] = stem
            shutil.copy(os.path.join(folder, name), os.path.join(target, name.lower()))
    subprocess.run(["aapt", "package", "-f", "-m", "-J", work, "-M", os.path.join(here, "Properties", "AndroidManifest.xml"),
                    "-S", res, "-S", os.path.join(here, "..", "stubs", "AndroidRes"), "--auto-add-overlay",
                    "-I", "/usr/share/android-framework-res/framework-res.apk"], check=True)
    java = open(next(os.path.join(d, f) for d, _, fs in os.walk(work) for f in fs if f == "R.java")).read()

lines = ["// Made by generate-resource-ids.py from the resources through aapt; do not edit.",
         '[assembly: global::Android.Runtime.ResourceDesignerAttribute("TorvoVik.Droid.Resource", IsApplication = true)]',
         "", "namespace TorvoVik.Droid", "{", "\tpublic partial class Resource", "\t{"]
for kind, body in re.findall(r"public static final class (\w+) \{(.*?)\n    \}", java, re.S):
    if kind not in kinds:
        continue
    lines += ["\t\tpublic partial class " + kinds[kind], "\t\t{"]
    for name, value in re.findall(r"public static final int (\w+)=(0x[0-9a-f]+);", body):
        name = name if kind in ("id", "string") else case.get(name, name)
        lines.append("\t\t\tpublic const int %s = %d;" % (name, int(value, 16)))
    lines += ["\t\t}"]
lines += ["\t}", "}", ""]
open(os.path.join(here, "src", "Resource.Ids.cs"), "w").write("\n".join(lines))
