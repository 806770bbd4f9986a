using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

public class ZipUpdateInstaller : IUpdateInstaller
{
    private readonly string _installRoot;

    public ZipUpdateInstaller(string installRoot)
    {
        _installRoot = installRoot;
    }

    public Task InstallAsync(string zipPath, string version, CancellationToken ct = default)
    {
        // 1. Stage the new tree alongside the install root — never extract into the
        //    live bundle. Staging lives in the parent folder so a partially
        //    written update can't corrupt a folder AutoCAD is actively loading from.
        var parent = Path.GetDirectoryName(_installRoot)
            ?? throw new InvalidOperationException($"Cannot resolve parent of install root: {_installRoot}");
        // A fixed staging name means an earlier run's leftovers are removed first, so stale files
        // never mix with the new package.
        var staging = Path.Combine(parent, "acmcp_update_staging");

        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, recursive: true);
        }

        // Creates the install root before any move, since the final bundle path is built beneath
        // it.
        Directory.CreateDirectory(_installRoot);
        ZipFile.ExtractToDirectory(zipPath, staging, overwriteFiles: true);

        try
        {
            // 2. Locate the extracted bundle dir inside the staging tree.
            var stagedBundle = Directory.GetDirectories(staging).FirstOrDefault()
                ?? throw new InvalidOperationException("Update package contained no top-level bundle directory.");
            // Only the first top-level directory is used; any other top-level entries in the zip
            // are ignored.
            var bundleName = Path.GetFileName(stagedBundle); // e.g. AutoCAD_MCP_2026.bundle

            // 3. Resolve the paths: the payload goes under <bundle>/Contents/<version>,
            //    and the bundle PackageContents.xml goes to its own bundle root.
            var stagedBundleDir = Path.Combine(stagedBundle, "Contents", version);

            var finalBundleDir = Path.Combine(_installRoot, bundleName);
            var finalContents = Path.Combine(finalBundleDir, "Contents");
            var finalVersionDir = Path.Combine(finalContents, version);

            // 4. Move payload + bundle manifest into their final locations.
            Directory.CreateDirectory(finalContents);
            // Directory.Move fails when the target exists, so a folder already holding this
            // version is deleted first.
            if (Directory.Exists(finalVersionDir))
            {
                Directory.Delete(finalVersionDir, recursive: true);
            }

            Directory.Move(stagedBundleDir, finalVersionDir);

            var stagedPkg = Path.Combine(stagedBundle, "PackageContents.xml");
            var finalPkg = Path.Combine(finalBundleDir, "PackageContents.xml");
            // Overwrite replaces the bundle manifest from an earlier install; versions other than
            // this one are left under Contents.
            File.Move(stagedPkg, finalPkg, overwrite: true);
        }
        finally
        {
            // 5. Always discard the staging tree.
            try { Directory.Delete(staging, recursive: true); } catch { }
        }

        // All work is synchronous and the token is never checked; the returned task is already
        // complete.
        return Task.CompletedTask;
    }
}
