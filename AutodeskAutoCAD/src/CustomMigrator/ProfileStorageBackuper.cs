/*
 * Backs up a profile's storage file under a backup profile name, copying it only when the source
 * exists and no backup file exists yet, then records the backup path in the registry; any
 * exception gives false.
 */
using System;

namespace Autodesk.AutoCAD.CustomMigrator
{
    public class ProfileStorageBackuper
    {
        public virtual bool Backup(string regRootKey, string sourceProfileName, string backupProfileName)
        {
            try
            {
                string profileStorageFile = ProfileUtil.GetProfileStorageFile(regRootKey, sourceProfileName);
                string backupStorageFile = ProfileUtil.GetDefaultProfileStorageFile(regRootKey, backupProfileName);
                if (System.IO.File.Exists(profileStorageFile) &&
                    !System.IO.File.Exists(backupStorageFile))
                    CachedFileCopier.Copy(profileStorageFile, backupStorageFile, false);
                // The path is written even when no copy took place.
                ProfileUtil.SetProfileStorageFileToRegistry(regRootKey, backupProfileName, backupStorageFile);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
