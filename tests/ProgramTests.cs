/*
 * Each test gets its own temporary root folder and output file, made when the test class is
 * constructed and removed in Dispose. WriteFile builds the input tree with one fixed timestamp so
 * the modify_ts column can be written as literal text. Scan runs the program on that root, checks
 * the console for its completion marker, and returns the output lines for exact comparison.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace FileList3.Tests
{
    // Runs the built program as users do, `dotnet FileList3.dll <root> <out>`, beside its
    // FileList3.dll.config, with standard input closed so the closing "Press <Enter>" returns.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The even seconds value matters because zip entry times are stored at two-second
        /// precision, so 06 comes back unchanged while an odd value would not.
        /// </summary>
        static readonly DateTime Stamp = new DateTime(2024, 1, 2, 3, 4, 6);
        readonly String _root = Directory.CreateTempSubdirectory("filelist3-").FullName;
        /// <summary>
        /// GetTempFileName creates an empty file at this path, which the program then writes its
        /// listing into.
        /// </summary>
        readonly String _out = Path.GetTempFileName();

        public void Dispose()
        {
            Directory.Delete(_root, true);
            File.Delete(_out);
        }

        static String Run(params String[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FileList3.dll"));
            foreach (String arg in args)
                psi.ArgumentList.Add(arg);
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            using var p = Process.Start(psi)!;
            // Stdout is read to the end before WaitForExit so that a full output pipe cannot block
            // the child while the test waits for it to exit.
            p.StandardInput.Close();
            String console = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return console;
        }

        String WriteFile(String relativePath, String content)
        {
            String path = Path.Combine(_root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
            File.SetLastWriteTime(path, Stamp);
            return path;
        }

        String[] Scan()
        {
            // The output file is only read after the console shows the completion marker, so a
            // failed run fails the test here.
            Assert.Contains("*** DONE ***", Run(_root, _out));
            return File.ReadAllLines(_out);
        }

        [Fact]
        public void FolderScanListsNonEmptyFilesAndSkipsDotFolders()
        {
            WriteFile("a.txt", "hello");
            WriteFile(Path.Combine("sub", "b.md"), "x");
            WriteFile("empty.txt", "");
            WriteFile(Path.Combine(".hidden", "c.txt"), "hidden");

            // The zero-byte file and everything under the dot-prefixed folder are missing, and the
            // header line comes first.
            Assert.Equal(new[]
            {
                "path\tname\textension\tsize\tmodify_ts\tarchive_type",
                _root + "\ta.txt\t.txt\t5\t2024-01-02 03:04:06.000\t-",
                Path.Combine(_root, "sub") + "\tb.md\t.md\t1\t2024-01-02 03:04:06.000\t-",
            }, Scan());
        }

        [Fact]
        public void ZipEntriesAreListedThroughTheCompressionUtility()
        {
            String zip = Path.Combine(_root, "t.zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (var (name, content) in new[] { ("a.txt", "hello"), ("docs/x.txt", "x"), ("empty.txt", ""), (".gitignore", "g") })
                {
                    ZipArchiveEntry entry = archive.CreateEntry(name);
                    entry.LastWriteTime = Stamp;
                    using (StreamWriter writer = new StreamWriter(entry.Open()))
                        writer.Write(content);
                }
            }
            File.SetLastWriteTime(zip, Stamp);

            // For an entry such as docs/x.txt, the folder is joined to the zip path with "||", the
            // name loses its extension ("x" plus ".txt"), and the time has no milliseconds. The
            // empty entry is omitted, and ".gitignore" keeps its full name with an empty
            // extension.
            Assert.Equal(new[]
            {
                "path\tname\textension\tsize\tmodify_ts\tarchive_type",
                _root + "\tt.zip\t.zip\t" + new FileInfo(zip).Length + "\t2024-01-02 03:04:06.000\t-",
                zip + "\ta\t.txt\t5\t2024-01-02 03:04:06\tzip",
                zip + "||docs\tx\t.txt\t1\t2024-01-02 03:04:06\tzip",
                zip + "\t.gitignore\t\t1\t2024-01-02 03:04:06\tzip",
            }, Scan());
        }

        [Fact]
        public void NoArgumentsEndsWithTheError()
        {
            String console = Run();
            Assert.Contains("*** ERROR ***", console);
            // Without arguments the console carries both the error marker and the exception type
            // name.
            Assert.Contains("IndexOutOfRangeException", console);
        }
    }
}
