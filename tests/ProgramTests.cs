using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FileList3.Tests
{
    // Runs the built program as users do, `dotnet FileList3.dll <root> <out>`, beside its
    // FileList3.dll.config, with standard input closed so the closing "Press <Enter>" returns.
    public class ProgramTests : IDisposable
    {
        static readonly DateTime Stamp = new DateTime(2024, 1, 2, 3, 4, 6);
        readonly String _root = Directory.CreateTempSubdirectory("filelist3-").FullName;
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

            Assert.Equal(new[]
            {
                "path\tname\textension\tsize\tmodify_ts\tarchive_type",
                _root + "\ta.txt\t.txt\t5\t2024-01-02 03:04:06.000\t-",
                Path.Combine(_root, "sub") + "\tb.md\t.md\t1\t2024-01-02 03:04:06.000\t-",
            }, Scan());
        }

        [Fact]
        public void NoArgumentsEndsWithTheError()
        {
            String console = Run();
            Assert.Contains("*** ERROR ***", console);
            Assert.Contains("IndexOutOfRangeException", console);
        }
    }
}
