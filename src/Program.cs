/*
 * Walks a folder tree depth-first and writes a tab-separated inventory of every non-empty file to
 * the output file named on the command line. Files with a .7z or .zip extension are also listed by
 * running the external utility named in app settings, and its fixed-column output is parsed into
 * extra rows. Main opens the single writer, writes the header and starts the recursive
 * EnumerateDirectory, which shares that writer and a static counter across all levels.
 * Path-too-long and directory-not-found errors become placeholder rows, while any other exception
 * ends the run in Main's handler.
 */
using System;
using System.IO;

namespace FileList3
{
    class Program
    {
        /// <summary>
        /// Counts rows for both files and archive entries across every recursion level, and is used
        /// only for console numbering, so 1234 prints as "1,234".
        /// </summary>
        static private Int32 _counter = 0;
        /// <summary>
        /// Set once in Main before the walk starts, then used as the executable for every archive
        /// listing.
        /// </summary>
        static private String _compressionUtility = string.Empty;
        static void Main(string[] args)
        {
            try
            {
                _compressionUtility = System.Configuration.ConfigurationManager.AppSettings["compressionUtility"];

                // Both arguments are required, and a missing one throws inside the try, so it is
                // reported by the handler below.
                String rootFolderName = args[0];
                String outputFileName = args[1];
                Console.WriteLine("rootFolderName: " + rootFolderName);
                Console.WriteLine("outputFileName: " + outputFileName);
                Console.WriteLine();

                // Passing false overwrites any existing output file rather than appending to it.
                using (StreamWriter sw = new StreamWriter(outputFileName, false))
                {
                    // The six header columns match the order of every row written by
                    // EnumerateDirectory, where archive_type is "-" for plain files and the
                    // archive extension for entries.
                    sw.WriteLine("path\tname\textension\tsize\tmodify_ts\tarchive_type");
                    EnumerateDirectory(new DirectoryInfo(rootFolderName), sw);
                    sw.Flush();
                    sw.Close();
                }
                Console.WriteLine();
                Console.WriteLine("*** DONE ***");
                Console.WriteLine();
                Console.WriteLine("Press <Enter> to continue ...");
                Console.ReadLine();
            }
            catch (Exception ex)
            {
                Console.WriteLine();
                Console.WriteLine("*** ERROR ***");
                Console.WriteLine(ex.ToString());
                Console.WriteLine();
                Console.WriteLine("Press <Enter> to continue ...");
                Console.ReadLine();
            }
        }
        /// <summary>
        /// Writes all files of a directory before recursing into its subdirectories, and each
        /// archive's row comes just before the rows of its entries.
        /// </summary>
        private static void EnumerateDirectory(DirectoryInfo di, StreamWriter sw)
        {
            // Sits outside the per-file try, so a failure to list this directory propagates to the
            // caller.
            foreach (FileInfo fi in di.GetFiles())
            {
                try
                {
                    // Zero-length files get no row, no count and no archive scan, even when they
                    // have an archive extension.
                    if (fi.Length == 0)
                        continue;
                    
                    _counter++;
                    Console.WriteLine(_counter.ToString("#,##0") + ": " + fi.FullName);
                    sw.Write(fi.DirectoryName);
                    sw.Write('\t');
                    sw.Write(fi.Name);
                    sw.Write('\t');
                    sw.Write(fi.Extension);
                    sw.Write('\t');
                    sw.Write(fi.Length);
                    sw.Write('\t');
                    // LastWriteTime is local time, written to the millisecond.
                    sw.Write(fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    sw.Write('\t');
                    sw.Write('-');
                    sw.WriteLine();

                    // The comparison is case-insensitive, so "Data.ZIP" is scanned too.
                    if (fi.Extension.ToLower() == ".7z" || fi.Extension.ToLower() == ".zip")
                    {
                        Console.WriteLine("Scanning Compressed File: " + fi.FullName);

                        using var p = new System.Diagnostics.Process();
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.RedirectStandardOutput = true;
                        p.StartInfo.FileName = _compressionUtility;
                        // The quotes keep paths with spaces as a single argument, and "l" asks the
                        // utility for a listing.
                        p.StartInfo.Arguments = "l \"" + fi.FullName + "\"";
                        p.Start();
                        // Standard output is read to the end before waiting, and the exit code is
                        // not checked, so a failed listing simply yields no matching rows.
                        string output = p.StandardOutput.ReadToEnd();
                        p.WaitForExit();

                        using (StringReader reader = new StringReader(output))
                        {
                            // Only listing rows begin with a "yyyy-MM-dd HH:mm:ss" timestamp
                            // followed by a filled attribute column; headers, separators and the
                            // summary line, whose attribute column is blank, fail this match and
                            // are skipped.
                            var regex = new System.Text.RegularExpressions.Regex(@"^\d{4}\-\d{2}\-\d{2}\s\d{2}\:\d{2}\:\d{2}\s\S");
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                if (regex.Match(line).Success)
                                {
                                    // These are fixed columns: characters 0 to 18 hold the
                                    // timestamp, 26 to 37 hold the right-aligned size, and the
                                    // entry name runs from 53 to the end of the line.
                                    String timestamp = line.Substring(0, 19);
                                    String size = line.Substring(26, 12).Trim();
                                    String name = line.Substring(53);

                                    // Entries with a zero size are skipped, matching the rule for
                                    // plain files.
                                    if (size != "0")
                                    {
                                        _counter++;
                                        Console.WriteLine(_counter.ToString("#,##0") + ": " + fi.FullName + "||" + name);

                                        // For example, the entry "docs\a.txt" inside C:\x\b.zip
                                        // gives the path "C:\x\b.zip||docs" and the file name
                                        // "a.txt".
                                        int x = name.LastIndexOf(Path.DirectorySeparatorChar);
                                        String path = string.Empty;
                                        String filename = string.Empty;
                                        String extension = string.Empty;
                                        if (x < 0)
                                        {
                                            path = fi.FullName;
                                            filename = name;
                                        }
                                        else
                                        {
                                            path = fi.FullName + "||" + name.Substring(0, x);
                                            filename = name.Substring(x + 1);
                                        }

                                        // Requiring x > 0 means ".gitignore" keeps its whole name
                                        // and gets no extension, while "a.tar.gz" becomes "a.tar"
                                        // with ".gz".
                                        x = filename.LastIndexOf('.');
                                        if (x > 0)
                                        {
                                            extension = filename.Substring(x);
                                            filename = filename.Substring(0, x);
                                        }

                                        sw.Write(path);
                                        sw.Write('\t');
                                        sw.Write(filename);
                                        sw.Write('\t');
                                        sw.Write(extension);
                                        sw.Write('\t');
                                        // The size is written as printed, and the timestamp has
                                        // only seconds, unlike the millisecond times of plain
                                        // files.
                                        sw.Write(size);
                                        sw.Write('\t');
                                        sw.Write(timestamp);
                                        sw.Write('\t');
                                        // The leading dot is dropped with its case kept, so ".ZIP"
                                        // becomes "ZIP".
                                        sw.Write(fi.Extension.Substring(1));
                                        sw.WriteLine();
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only these two exception types become placeholder rows, with the marker in
                    // the path column, and anything else is rethrown to Main.
                    if (ex is PathTooLongException)
                    {
                        Console.WriteLine("{FILE PATH TOO LONG}" + fi.Name);
                        sw.Write("{FILE PATH TOO LONG}");
                    }
                    else if (ex is DirectoryNotFoundException)
                    {
                        Console.WriteLine("{DIRECTORY NOT FOUND}" + di.FullName);
                        sw.Write("{DIRECTORY NOT FOUND}");
                    }
                    else
                        throw;

                    sw.Write('\t');
                    sw.Write(fi.Name);
                    sw.Write('\t');
                    sw.Write(fi.Extension);
                    sw.Write('\t');
                    // Size and time stay blank: reading them again would throw the same
                    // exception out of this handler.
                    sw.Write('\t');
                    sw.Write('\t');
                    sw.Write('-');
                    sw.WriteLine();
                }
            }
            // Subdirectories are handled only after every file at this level.
            foreach (var directory in di.GetDirectories())
            {
                // Names starting with "." are skipped together with their whole subtree.
                if(!directory.Name.StartsWith("."))
                {
                    try
                    {
                        // A DirectoryNotFoundException escaping the subtree, such as from its
                        // GetFiles, becomes a single marker row for that directory.
                        EnumerateDirectory(directory, sw);
                    }
                    catch (DirectoryNotFoundException)
                    {
                        Console.WriteLine("{DIRECTORY NOT FOUND}" + directory.FullName);
                        // The marker carries the character count of the full path, and the path
                        // itself goes in the name column.
                        sw.Write("{DIRECTORY NOT FOUND} length=" + directory.FullName.Length);
                        sw.Write('\t');
                        sw.Write(directory.FullName);
                        sw.Write('\t');
                        sw.Write('\t');
                        sw.Write('\t');
                        sw.Write('\t');
                        sw.Write('-');
                        sw.WriteLine();
                    }
                }
            }
            // Flushing after each directory puts finished rows on disk as the walk proceeds.
            sw.Flush();
        }
    }
}
