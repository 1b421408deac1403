/*
 * Runs the built GenChecksum executable under Mono against throwaway package folders and checks
 * its exit codes and output lists. Package lays out IMAGES files plus a list file, Run starts the
 * process and captures stdout, and RunPackage combines a successful run with reading the result
 * and removing the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GenChecksum.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Climbs four directories from the test output folder to reach the program's Debug build.
        /// </summary>
        static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "..", "..", "..", "..", "src", "bin", "Debug", "net48", "GenChecksum.exe"));

        // Makes a package folder holding IMAGES/<name> for each file and a list naming them all.
        static string Package(bool v6, params (string Name, byte[] Data)[] files)
        {
            // A fresh GUID-named folder per call keeps parallel tests from sharing files.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "IMAGES"));
            // This folder is the only difference between the V5 and V6 packages built here, and
            // the tests expect it to switch the output to word sums.
            if (v6)
                Directory.CreateDirectory(Path.Combine(dir, "IMAGES", "download_agent"));
            var list = new StringWriter();
            foreach (var (name, data) in files)
            {
                // Null data lists a file without creating it, which the error test uses to get a
                // missing file.
                if (data != null)
                    File.WriteAllBytes(Path.Combine(dir, "IMAGES", name), data);
                // The list uses forward slashes, while the expected output lines use backslashes.
                list.WriteLine("0000  IMAGES/" + name);
            }
            File.WriteAllText(Path.Combine(dir, "all_files_checksum.txt"), list.ToString());
            return dir;
        }

        static (int Exit, string Output) Run(params string[] args)
        {
            var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Exe);
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            // Asks Mono to map Windows-style paths to the local file system.
            start.Environment["MONO_IOMAP"] = "all";
            using var process = Process.Start(start);
            // Reading stdout before waiting stops the child from blocking on a full pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        static string[] RunPackage(string dir)
        {
            string outFile = Path.Combine(dir, "out.txt");
            var (exit, output) = Run(dir, outFile);
            // On failure the assert throws before the delete, so the folder is left for
            // inspection.
            Assert.True(exit == 0, output);
            string[] lines = File.ReadAllLines(outFile);
            Directory.Delete(dir, true);
            return lines;
        }

        [Fact]
        public void TooFewArgumentsPrintsUsage()
        {
            var (exit, output) = Run("only-one");
            Assert.Equal(1, exit);
            Assert.Contains("Usage: GenChecksum <SW_directory> <Out_List_File_Path>.", output);
        }

        [Fact]
        public void V5PackageGetsByteSums()
        {
            string dir = Package(false, ("a.bin", new byte[] { 1, 2, 3 }), ("Efuse.ini", new byte[] { 1, 2, 3 }),
                ("even.bin", new byte[] { 1, 2 }), ("big.bin", new byte[16777217]));
            // Efuse.ini and even.bin expect the plain byte sums 1+2+3=6 and 1+2=3, and the
            // all-zero big.bin (2^24+1 bytes) expects 0000.
            Assert.Equal(new[] { "0105  IMAGES\\a.bin", "0006  IMAGES\\Efuse.ini", "0003  IMAGES\\even.bin",
                "0000  IMAGES\\big.bin" }, RunPackage(dir));
        }

        [Fact]
        public void V6PackageGetsWordSums()
        {
            string dir = Package(true, ("b.bin", new byte[] { 1, 2, 3, 4, 5, 6 }));
            Assert.Equal(new[] { "0403020c  IMAGES\\b.bin" }, RunPackage(dir));
        }

        [Fact]
        public void ErrorsExitWithoutWriting()
        {
            string dir = Package(false, ("a.bin", new byte[] { 1 }));
            string outFile = Path.Combine(dir, "out.txt");
            // A list line without a space is malformed, and the run must exit with 2.
            File.AppendAllText(Path.Combine(dir, "all_files_checksum.txt"), "nospace\n");
            Assert.Equal(2, Run(dir, outFile).Exit);
            Assert.False(File.Exists(outFile));

            dir = Package(false, ("missing.bin", null));
            outFile = Path.Combine(dir, "out.txt");
            var (exit, output) = Run(dir, outFile);
            Assert.Equal(3, exit);
            Assert.Contains("Calc checksum error: IMAGES\\missing.bin", output);
            Assert.False(File.Exists(outFile));

            dir = Package(false, ("a.bin", new byte[] { 1 }));
            // An output path inside a folder that doesn't exist makes the run exit with 4.
            Assert.Equal(4, Run(dir, Path.Combine(dir, "no-such-folder", "out.txt")).Exit);
        }
    }
}
