using System;
using System.IO;
using System.IO.Packaging;

namespace ZipUp
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // args[0] is the archive to write and args[1] the folder; fewer than two arguments
                // throws IndexOutOfRangeException, which the catch below reports with exit code 1.
                string destinationPath = args[0];
                string folderPath = args[1];

                if (!Path.IsPathRooted(destinationPath))
                    destinationPath = Path.Combine(Environment.CurrentDirectory, destinationPath);

                if (!Path.IsPathRooted(folderPath))
                    folderPath = Path.Combine(Environment.CurrentDirectory, folderPath);

                if (Directory.Exists(folderPath))
                    ZipWithFolder(destinationPath, folderPath);
                else
                    throw new DirectoryNotFoundException(folderPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Environment.Exit(1);
            }
        }

        static void ZipWithFolder(string destination, string folderPath)
        {
            var sourceFolder = new DirectoryInfo(folderPath);
            // FileMode.Create replaces any existing archive at the destination instead of adding
            // to it.
            using (Package package = Package.Open(destination, FileMode.Create))
            {
                AddFolderToPack(sourceFolder, string.Empty, package, Path.GetFullPath(destination));
            }
        }

        static void AddFolderToPack(DirectoryInfo sourceFolder, string relativePackPath, Package pack, string destination)
        {
            foreach (var item in sourceFolder.GetFiles())
            {
                // The archive being written may lie inside the folder; it is not packed into itself.
                if (item.FullName == destination)
                    continue;

                // Part names are built from relative folder names joined with "/", so "sub/a.txt"
                // becomes part "/sub/a.txt"; names not valid in a part URI throw here.
                Uri partUriDocument = PackUriHelper.CreatePartUri(new Uri(string.Format("{0}{1}", relativePackPath, item.Name), UriKind.Relative));
                PackagePart packagePartDocument = pack.CreatePart(partUriDocument, "application/octet-stream");
                // FileShare.Read still lets other readers open the file while it is copied, but
                // fails if another process holds it for writing.
                using (FileStream fileStream = new FileStream(item.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (Stream partStream = packagePartDocument.GetStream())
                {
                    CopyStream(fileStream, partStream);
                }
            }

            // Files go in before subfolders, recursing with the prefix extended by one folder
            // name.
            foreach (var item in sourceFolder.GetDirectories())
            {
                AddFolderToPack(item, string.Format("{0}{1}/", relativePackPath, item.Name), pack, destination);
            }
        }

        static void CopyStream(Stream sourceStream, Stream targetStream)
        {
            const int bufferSize = 4096;

            byte[] buffer = new byte[bufferSize];
            int bytesRead = 0;

            // Read may return fewer bytes than asked, so only bytesRead is written each pass.
            while ((bytesRead = sourceStream.Read(buffer, 0, bufferSize)) > 0)
                targetStream.Write(buffer, 0, bytesRead);
        }
    }
}
