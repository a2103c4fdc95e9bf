/*
 * Runs the built ZipUp tool as a separate dotnet process in a fresh temp folder for each test.
 * Each test then checks the exit code and opens the written archive with System.IO.Packaging to
 * check which parts it holds and what they contain.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using Xunit;

namespace ZipUp.Tests
{
    public class ZipUpTests
    {
        // Runs the built ZipUp.dll as its own process, as its users do, from the given folder.
        static (int ExitCode, string Output) Run(string workingDirectory, params string[] args)
        {
            // Only standard output is redirected, so Output holds just what the tool prints there.
            // ArgumentList passes each argument as is, with no quoting.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZipUp.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);

            using (Process process = Process.Start(start))
            {
                // The output is read to the end before WaitForExit, so the child can't block on a
                // full pipe while the test waits for it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        static string NewFolder()
        {
            // A random name under the temp path gives each test its own folder.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void PacksFilesAndSubfolderFilesToRelativeArchivePath()
        {
            string work = NewFolder();
            Directory.CreateDirectory(Path.Combine(work, "gadget", "sub"));
            File.WriteAllText(Path.Combine(work, "gadget", "a.txt"), "top file");
            File.WriteAllBytes(Path.Combine(work, "gadget", "sub", "b.txt"), new byte[] { 0, 1, 2, 255 });

            // The arguments are the archive, then the folder to pack, both relative to work. Parts
            // are named by path under that folder, so gadget/sub/b.txt becomes /sub/b.txt.
            var result = Run(work, "out.gadget", "gadget");

            Assert.Equal(0, result.ExitCode);
            using (Package package = Package.Open(Path.Combine(work, "out.gadget"), FileMode.Open, FileAccess.Read))
            {
                Assert.Equal("top file", new StreamReader(package.GetPart(new Uri("/a.txt", UriKind.Relative)).GetStream()).ReadToEnd());
                var bytes = new MemoryStream();
                package.GetPart(new Uri("/sub/b.txt", UriKind.Relative)).GetStream().CopyTo(bytes);
                Assert.Equal(new byte[] { 0, 1, 2, 255 }, bytes.ToArray());
            }
        }

        [Fact]
        public void ArchiveInsideTheFolderIsNotPackedIntoItself()
        {
            string work = NewFolder();
            File.WriteAllText(Path.Combine(work, "a.txt"), "top file");

            var result = Run(work, "out.gadget", ".");

            Assert.Equal(0, result.ExitCode);
            using (Package package = Package.Open(Path.Combine(work, "out.gadget"), FileMode.Open, FileAccess.Read))
            {
                Assert.True(package.PartExists(new Uri("/a.txt", UriKind.Relative)));
                // The archive is written inside the folder being packed, yet must not become a
                // part of itself.
                Assert.False(package.PartExists(new Uri("/out.gadget", UriKind.Relative)));
            }
        }

        [Fact]
        public void MissingFolderEndsWithExitCodeOne()
        {
            var result = Run(NewFolder(), "out.gadget", "no-such-folder");

            // A missing folder gives exit code 1, with the exception's type name on standard
            // output.
            Assert.Equal(1, result.ExitCode);
            Assert.Contains("DirectoryNotFoundException", result.Output);
        }
    }
}
