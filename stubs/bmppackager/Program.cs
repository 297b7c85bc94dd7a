// Stand-in for bmppackager.exe, the packager of the device's SDK, which can't be had here.
// It takes the one form that prepackager calls, "<folder> -f <file>", and packs every file
// under <folder>, with its path inside that folder, into the zip archive <file>.
using System;
using System.IO;
using System.IO.Compression;

namespace bmppackager
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 3 || args[1] != "-f" || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("Usage: bmppackager.exe <folder> -f <file>");
                return 1;
            }

            String folder = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
            if (File.Exists(args[2]))
                File.Delete(args[2]);

            using (ZipArchive archive = ZipFile.Open(args[2], ZipArchiveMode.Create))
            {
                foreach (String file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    String entry = file.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                    archive.CreateEntryFromFile(file, entry);
                    Console.WriteLine("packed " + entry);
                }
            }
            return 0;
        }
    }
}
