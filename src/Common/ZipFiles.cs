/*
 * Zip helpers built on SharpZipLib. extract unpacks every file entry of an archive into a folder
 * and throws on any entry whose resolved path lands outside it, using getOutputRoot for the folder
 * prefix that check compares against. create packs a folder tree into a new archive through
 * compress, which recurses into subfolders and names each entry by its path relative to the root
 * via a shared character offset.
 */
using System;
using System.IO;

using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

using ConnectIntegrationHub.WebService.Common;

namespace ConnectIntegrationHub.WebService.Common
{
    public class ZipFiles
    {
        /// <summary>
        /// Files are written as entries are read, so an entry failing the containment check throws
        /// InvalidDataException after earlier entries are already on disk. The finally block closes
        /// the archive either way.
        /// </summary>
        public static void extract(String fileName, String outputFolderName)
        {
            ZipFile zipFile = null;
            try
            {
                // Not wrapped in using; it is released through zipFile in the finally block once
                // IsStreamOwner is set.
                FileStream fileStreamIn = File.OpenRead(fileName);
                zipFile = new ZipFile(fileStreamIn);

                string outputRoot = getOutputRoot(outputFolderName);

                foreach (ZipEntry zipEntry in zipFile)
                {
                    // Directory entries are skipped, because folders are created on demand from
                    // each file's path below.
                    if (zipEntry.IsFile)
                    {
                        String entryFileName = zipEntry.Name;
                        byte[] buffer = new byte[4096];
                        Stream zipStream = zipFile.GetInputStream(zipEntry);

                        String fullZipToPath = System.IO.Path.Combine(outputFolderName, entryFileName);

                        // Comparing full paths against a root that ends in a separator rejects
                        // names like '../x' and also sibling folders sharing a prefix, such as
                        // 'out2\x' when the output folder is 'out'.
                        if (!Path.GetFullPath(fullZipToPath).StartsWith(outputRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("Zip entry '" + entryFileName + "' is outside the output folder.");
                        } // if

                        string directoryName = Path.GetDirectoryName(fullZipToPath);

                        // For a bare entry name with an empty output folder, Path.Combine gives
                        // just the name, GetDirectoryName returns empty, and nothing is created.
                        if (directoryName.Length > 0)
                        {
                            Directory.CreateDirectory(directoryName);
                        } // if

                        // An existing file with the same name is overwritten.
                        using (FileStream fileStreamOut = File.Create(fullZipToPath))
                        {
                            StreamUtils.Copy(zipStream, fileStreamOut, buffer);
                        } // using
                    } // if
                } // foreach
            }
            finally
            {
                if (zipFile != null)
                {
                    zipFile.IsStreamOwner = true; // Makes close also shut the underlying stream
                    zipFile.Close(); // Ensure we release resources
                } // if
            } // finally
        } // extract

        private static string getOutputRoot(string outputFolderName)
        {
            // A null or empty output folder means the current directory, in line with how
            // Path.Combine treats it in extract.
            string root = Path.GetFullPath(String.IsNullOrEmpty(outputFolderName) ? "." : outputFolderName);

            // A root that already ends in either separator, such as a drive root, is left as it
            // is.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            } // if

            return root;
        } // getOutputRoot

        /// <summary>
        /// Overwrites outputPath if it already exists. Level 3 is on SharpZipLib's 0 to 9
        /// compression scale.
        /// </summary>
        public static void create(string outputPath, string folderName)
        {
            FileStream fileStreamOut = File.Create(outputPath);
            ZipOutputStream zipStream = new ZipOutputStream(fileStreamOut);
            zipStream.SetLevel(3);

            // Counts the root path plus one separator so that Substring in compress strips both.
            // For a 5-character folder 'abcde' the offset is 6, so 'abcde\f.txt' becomes the entry
            // 'f.txt'.
            int folderOffset = folderName.Length + (folderName.EndsWith(Path.DirectorySeparatorChar.ToString()) ? 0 : 1);
            compress(folderName, zipStream, folderOffset);

            zipStream.IsStreamOwner = true;
            // Close writes the archive's central directory; until it runs, the file on disk is not
            // a complete zip.
            zipStream.Close();
        } // create

        private static void compress(string path, ZipOutputStream zipStream, int folderOffset)
        {
            // A folder's files are added before its subfolders, and empty folders produce no entry
            // at all.
            string[] fileList = Directory.GetFiles(path);

            foreach (String fileName in fileList)
            {
                FileInfo fileInfo = new FileInfo(fileName);
                string entryName = fileName.Substring(folderOffset);
                // CleanName turns backslashes into forward slashes and drops any drive or leading
                // slash, giving zip-style relative names.
                entryName = ZipEntry.CleanName(entryName);
                ZipEntry newEntry = new ZipEntry(entryName);
                newEntry.DateTime = fileInfo.LastWriteTime;
                // Setting Size before PutNextEntry lets the entry header carry the known length.
                newEntry.Size = fileInfo.Length;

                zipStream.PutNextEntry(newEntry);

                byte[] buffer = new byte[4096];
                using (FileStream streamReader = File.OpenRead(fileName))
                {
                    StreamUtils.Copy(streamReader, zipStream, buffer);
                } // using
                zipStream.CloseEntry();
            } // foreach

            string[] folderList = Directory.GetDirectories(path);
            
            foreach (string innerPath in folderList)
            {
                compress(innerPath, zipStream, folderOffset);
            } // foreach
        } // compress
    } // Class ZipFiles
} // Namespace
