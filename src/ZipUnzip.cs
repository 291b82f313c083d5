/*
 * Wraps the bundled 7za.exe to create and extract zip archives. It runs as a hidden child process,
 * and its exit code decides success. The import path uses MakeTempFolder to get a fresh folder
 * beside the archive, Unzip to extract into it, and FindXmlPath to locate the layout XML. Zip goes
 * the other direction and removes its source folder once archiving succeeds. Zip and Unzip log
 * failures and return false instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace RevLink
{
    public static class ZipUnzip
    {
        /// <summary>
        /// Deletes the source directory only once 7-Zip has made the archive; a nonzero exit code
        /// leaves the source in place.
        /// </summary>
        public static bool Zip(string source, string target)
        {
            using var process = new System.Diagnostics.Process();
            try
            {
                // An existing archive is deleted first, so 7-Zip writes a new one instead of
                // adding to the old.
                if (File.Exists(target))
                    File.Delete(target);
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = findArchiveExePath(ArchiveMode.Zip);
                process.StartInfo.CreateNoWindow = true;
                // The 7-Zip arguments are: a adds files, -tzip selects the zip format, then the
                // archive path and the source. ArgumentList takes care of quoting paths that
                // contain spaces.
                process.StartInfo.ArgumentList.Add("a");
                process.StartInfo.ArgumentList.Add("-tzip");
                process.StartInfo.ArgumentList.Add(target);
                process.StartInfo.ArgumentList.Add(source);
                process.Start();
                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    RevitDebug.FileLogger.Log($"Zipping exited abnormally with exit code: {process.ExitCode}");
                }

                if (process.ExitCode == 0)
                    Directory.Delete(source, true);

                return (process.ExitCode == 0);
            }
            catch (Exception ex)
            {
                RevitDebug.FileLogger.Log("Unhandled error occured while zipping");
                RevitDebug.FileLogger.Log(ex.Message);
                return false;
            }
        }

        public static bool Unzip(string source, string tempFolder)
        {
            using var process = new System.Diagnostics.Process();
            try
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = findArchiveExePath(ArchiveMode.Unzip);
                process.StartInfo.CreateNoWindow = true;
                // e extracts every file straight into the output folder without recreating
                // subfolders. The -o switch must be joined to the folder path with no space.
                process.StartInfo.ArgumentList.Add("e");
                process.StartInfo.ArgumentList.Add(source);
                process.StartInfo.ArgumentList.Add("-o" + tempFolder);
                process.Start();
                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    RevitDebug.FileLogger.Log($"Unzipping exited abnormally with exit code: {process.ExitCode}");
                }

                return (process.ExitCode == 0);
            }
            catch (Exception ex)
            {
                RevitDebug.FileLogger.Log("Unhandled error occured while unzipping");
                RevitDebug.FileLogger.Log(ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Creates the first free folder named temp, temp1, temp2 and so on in the archive's own
        /// directory. Returns false when creation throws; tempFolder is still set in that case.
        /// </summary>
        public static bool MakeTempFolder(string zipPath, out string tempFolder)
        {
            var dirName = Path.GetDirectoryName(zipPath);
            var uniqDir = MakeUniqueDir(zipPath);

            tempFolder = Path.Combine(dirName, uniqDir);

            try
            {
                if (Directory.CreateDirectory(tempFolder).Exists == true)
                    return true;
            }
            catch (Exception ex)
            {
                RevitDebug.FileLogger.Log($"Failed to create temp folder");
                RevitDebug.FileLogger.Log(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// The parameter is a file path, and its directory is the one searched. If temp and temp1
        /// exist, the loop tries temp, then temp1 (id becomes 2), then temp2, which is free, and
        /// returns "temp2".
        /// </summary>
        private static string MakeUniqueDir(string parentDir)
        {
            string newDir = "temp";
            int id = 1;
            string tempDirPath = Path.GetDirectoryName(parentDir);

            var tp = Path.Combine(tempDirPath, newDir);
            while (Directory.Exists(tp))
            {
                newDir = "temp" + id.ToString();
                tp = Path.Combine(tempDirPath, newDir);
                id++;
            }
            return newDir;
        }

        /// <summary>
        /// Finds the assembly's folder from its location URI, with escapes undone. An x86 folder
        /// beside that folder is checked for 7za.exe before the assembly folder itself, and a
        /// FileNotFoundException is thrown when neither has the file.
        /// </summary>
        private static string findArchiveExePath(ArchiveMode mode)
        {
            var versionUrl = new UriBuilder(new Uri(Assembly.GetExecutingAssembly().Location));
            string revlinkPath = Path.GetDirectoryName(Uri.UnescapeDataString(versionUrl.Path));
            string archiveExeName = string.Empty;

            if (mode == ArchiveMode.Zip || mode == ArchiveMode.Unzip)
            {
                archiveExeName = "7za.exe";
            }

            //Search path for old versions compatible with x86
            string x86path = Path.Combine(revlinkPath, $"..\\x86\\{archiveExeName}");
            string path = Path.Combine(revlinkPath, archiveExeName);

            if (File.Exists(x86path))
                return x86path;

            if (File.Exists(path))
                return path;

            throw new FileNotFoundException($"{archiveExeName} cannot be found");
        }

        /// <summary>
        /// Uses layout.xml in the temp folder when present. Otherwise it returns the import file's
        /// name with an .xml extension in that folder, without checking that it exists; for
        /// example, plan.cmrfl gives plan.xml.
        /// </summary>
        public static void FindXmlPath(string tempFolder, string importZipFilePath, string newXmlName, out string importXmlFilePath)
        {
            var importFileName = Path.GetFileName(importZipFilePath);

            importXmlFilePath = Path.Combine(tempFolder, newXmlName);
            if (File.Exists(importXmlFilePath) == false)
            {
                //try backward compatibility
                importXmlFilePath = string.Empty;
                importXmlFilePath = Path.Combine(tempFolder, importFileName);
                importXmlFilePath = Path.ChangeExtension(importXmlFilePath, "xml");
            }
        }
    }
}
