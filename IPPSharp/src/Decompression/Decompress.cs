/*
 * Extracts the entries of an archive, whose format SharpCompress detects, into a target folder.
 * Only entries whose resolved path stays inside that folder are written. Success is reported as a
 * bool, and errors are logged instead of thrown.
 */
namespace Decompression
{
    using SharpCompress.Archives;
    using SharpCompress.Readers;
    using System;
    using System.IO;

    public class Decompress
    {
        public static bool decompress(string archivepath, string extractpath)
        {
            IArchive archive = null;
            try
            {
                archive = ArchiveFactory.Open(archivepath);
                // An empty target resolves to the current directory. The trailing separator makes
                // the prefix test match whole folder names, so with base C:\out\ a path in C:\out2
                // is rejected.
                string basePath = System.IO.Path.GetFullPath(string.IsNullOrEmpty(extractpath) ? "." : extractpath);
                if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += System.IO.Path.DirectorySeparatorChar;
                }
                IReader reader = archive.ExtractAllEntries();
                while(reader.MoveToNextEntry())
                {
                    // Entry keys may contain relative segments. GetFullPath resolves them, so a
                    // key such as ../x lands outside the base and is skipped by the next check.
                    string folder = System.IO.Path.GetFullPath(System.IO.Path.Combine(extractpath, reader.Entry.Key));
                    //Only entries that resolve inside the extract folder are written.
                    if (!folder.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if(!reader.Entry.IsDirectory)
                    {
                        FileStream fileStream;
                        //Create any needed folders in advanced.
                        if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(folder)))
                        {
                            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(folder));
                        }
                        // File.Create overwrites any existing file with the same name.
                        using (fileStream = File.Create(folder))
                        {
                            reader.WriteEntryTo(fileStream);
                        }
                    }
                    else
                    {
                        //Make sure folder containing files have been created. We havent created empty folders.
                        if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(folder)))
                        {
                            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(folder));
                        }
                    }
                }
                archive.Dispose();
            }
            catch (System.Exception ex)
            {
                // Any failure, including one midway through extraction, is logged and returns
                // false, and files already written stay on disk.
                SimpleLog.Log.Error("Decompress: Exception: ", ex);
                if (archive != null)
                    archive.Dispose();
                return false;
            }
            return true;
        
        }
    }
}
