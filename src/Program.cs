using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace prepackager
{
    class Program
    {
        /// <summary>
        /// A candidate is one entry of the semicolon list, such as "..\out\a.dll|res". Its
        /// timestamp is the source file's last write time as an OLE Automation date, or 0.0 if the
        /// file is absent.
        /// </summary>
        private class candidateFileInfo
        {
            public String fullName;		//relative path
            public String fileName;
            public String subdir;
            public Double timestamp;

            //
            // candidate is a filename.  it may have directories specified after a vertical bar
            // it may have a relative path specified as well
            //
            public candidateFileInfo(String aFile, String appName)
            {
                // files[0] is the path as given and files[1], when present, is the delivery
                // subdirectory. Text after a second bar is ignored.
                String[] files = aFile.Split('|');
                fullName = files[0];
                String[] names = fullName.Split(Path.DirectorySeparatorChar);
                fileName = names[names.Length - 1];
                subdir = "";

                // With a subdirectory, the subdir is placed between the path's directory and the
                // file name. For "bin\a.png|res", fullName becomes "bin\res\a.png", and that is
                // the path that gets timestamped and copied.
                if (files.Length > 1)
                {
                    subdir = files[1];
                    String[] pieces = fullName.Split('\\');
                    fullName = "";
                    for (int i = 0; i < pieces.Length - 1; i++)
                    {
                        fullName += pieces[i] + "\\";
                    }

                    fullName += subdir + "\\" + pieces[pieces.Length - 1];
                }

                // set the time stamp
                if (File.Exists(fullName))
                    timestamp = File.GetLastWriteTime(fullName).ToOADate();
                else
                    timestamp = 0.0;
            }

            /// <summary>
            /// Joins subDir and filename with backslashes and drops empty segments. For ("a.png",
            /// "res\\img\\") the result is "res\img\a.png". A null or empty subDir returns the bare
            /// filename.
            /// </summary>
            public static String BuildFileName(String filename, String subDir)
            {
                String subdir = "";
                if (subDir != null && subDir != "")
                {
                    String[] pieces = subDir.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int j = 0; j < pieces.Length; j++)
                    {
                        subdir += pieces[j] + "\\";
                    }
                }
                subdir += filename;
                return subdir;
            }

        }

        /// <summary>
        /// The stored copy of a candidate under package\variant\app. It reads the statics
        /// _packagePath, _variant and _app, so Main must set those before any instance is built.
        /// </summary>
        class oldFileInfo
        {
            public String fullName;	// package\Win32_Debug\App\file1.dll
            public String fileName;
            public String subdir;
            public Double timestamp;

            public oldFileInfo(String aFile, String subdir)
            {
                String[] files = aFile.Split('|');
                this.fullName = files[0];
                String[] names = fullName.Split(Path.DirectorySeparatorChar);
                fileName = names[names.Length - 1];
                // Only the file name from the candidate survives here. Any relative path in the
                // candidate is replaced by the package location.
                this.fullName = _packagePath + Path.DirectorySeparatorChar + _variant + Path.DirectorySeparatorChar + _app + Path.DirectorySeparatorChar;

                // subdir stays null when none is given, never "". UpdateNoOldFiles depends on that
                // null to choose the single-file branch.
                if ((subdir != null) && (!subdir.Equals("")))
                {
                    fullName += subdir + Path.DirectorySeparatorChar + fileName;
                    this.subdir = subdir;
                }
                else
                {
                    fullName += fileName;
                }

                // set the time stamp
                if (File.Exists(fullName))
                    timestamp = File.GetLastWriteTime(fullName).ToOADate();
                else
                    timestamp = 0.0;
            }
        }

        /// <summary>
        /// Pairs a candidate with its stored copy. Both timestamps are taken when the pair is
        /// built, so the copies made later do not affect the comparison.
        /// </summary>
        class filePair
        {
            public candidateFileInfo candidateFile;
            public oldFileInfo oldFile;

            /// <summary>
            /// variantDir and app are not read here. The directories come from the statics _variant
            /// and _app.
            /// </summary>
            public filePair(String candidate, String variantDir, String app, bool oldDirMissing)
            {
                String[] cf = candidate.Split('|');
                String file = cf[0];
                candidateFile = new candidateFileInfo(file, app);
                String subdir = "";

                if (cf.Length > 1)
                {
                    subdir = cf[1];
                }

                // if the old package doesn't exist then create the subdirs in advance.
                if (oldDirMissing)
                {
                    if (cf.Length > 1)
                        Directory.CreateDirectory(_packagePath + Path.DirectorySeparatorChar + _variant + Path.DirectorySeparatorChar + _app + Path.DirectorySeparatorChar + subdir);	// package\variant\app\subdir
                    else
                        Directory.CreateDirectory(_packagePath + Path.DirectorySeparatorChar + _variant + Path.DirectorySeparatorChar + _app);	// package\variant\app
                }
                // The whole candidate, including any "|subdir", is passed on. oldFileInfo splits
                // it again for the file name, and the subdir comes separately.
                oldFile = new oldFileInfo(candidate, subdir);
            }
        }

        static String _packagePath = "package";
        static String _outputPath = "run";
        static String _tempPath = "temp";
        static String _iniFile = "ModUserDataSettings.ini";
        static String _variant = "";
        static String _app = "";
        static int _changedFileCount = 0;
        static int _totalFileCount = 0;
        static List<filePair> _filePairs = null;
        static String[] _files = null;
        /// <summary>
        /// This is set once in Main from PackageDirMissing. It decides between the full copy path
        /// and the changed-only path.
        /// </summary>
        static bool _noOldDir = false;
        static List<String> _allFilesToDelete;

        //
        // check to see if the variant directory exists
        // create it if it doesn't
        //
        static bool PackageDirMissing(String variant)
        {
            String dir = _packagePath + Path.DirectorySeparatorChar + variant;
            if (Directory.Exists(dir))
                return false;

            Directory.CreateDirectory(dir);
            return true;
        }


        //
        // create the INI File for inclusion in the .brewmp package
        //
        static void CreateIniFile(String[] filesToUpdate, String variant, String appName, List<String> filesToDelete)
        {
            // Deleted paths look like package\variant\app\res\x.png. Splitting on appName + separator
            // leaves element [1] as the path inside the app, here "res\x.png". The "" separator
            // has no effect.
            string[] limiter = new string[] { "", appName + Path.DirectorySeparatorChar };
            String fileName = _tempPath + Path.DirectorySeparatorChar + _iniFile;
            StreamWriter sw = new StreamWriter(fileName);
            sw.WriteLine("[UserData]");
            sw.Write(Environment.NewLine);
            // Each list entry ends with " \" so the INI value continues onto the next line.
            sw.WriteLine("ReplaceIfPresentList=\\");

            // if they do not pass in an MIF file, generate one
            bool containsMIF = false;
            foreach (String tmpFile in filesToUpdate)
            {
                if (tmpFile.EndsWith(".mif"))
                {
                    containsMIF = true;
                    break;
                }
            }
            // The app's .mif is always listed for replacement, even when the caller did not
            // include it in the changed set.
            if (!containsMIF)
            {
                sw.WriteLine(appName + ".mif \\");
            }

            foreach (String tempFile in filesToUpdate)
            {
                // Backslashes become forward slashes in the INI entries.
                String file = tempFile.Replace('\\', '/');
                file += " \\";
                sw.WriteLine(file);
            }
            sw.Write(Environment.NewLine);

            if (filesToDelete != null)
            {
                sw.WriteLine("DeleteList= \\");
                for (int i = 0; i < filesToDelete.Count(); i++)
                {
                    String file = filesToDelete[i];
                    // Only files under this variant and app are written.
                    if (file.StartsWith(_packagePath + Path.DirectorySeparatorChar + _variant + Path.DirectorySeparatorChar + _app + Path.DirectorySeparatorChar))
                    {
                        String[] justFilePath = file.Split(limiter, StringSplitOptions.RemoveEmptyEntries);
                        file = justFilePath[1].Replace('\\', '/');

                        // The last entry gets no continuation backslash, which ends the DeleteList
                        // value. This is checked against the full list index, so it depends on the
                        // last file passing the prefix test.
                        if (i == filesToDelete.Count() - 1) // it's the last one
                        {
                            sw.WriteLine("{0}", file);
                        }

                        else
                        {
                            sw.WriteLine("{0} \\", file);
                        }
                    }
                }
            }

            sw.Write(Environment.NewLine);
            sw.Close();
        }

        /// <summary>
        /// Returns every file under package\variant\app, at any depth, that matches no pair's stored
        /// path. These are files that were dropped from the list since the last run. The
        /// oldFilePath argument is the app, and buildType is the variant.
        /// </summary>
        static List<String> FilesToDelete(String oldFilePath, String buildType, List<filePair> theFilePairs)
        {
            oldFilePath = _packagePath + Path.DirectorySeparatorChar + buildType + Path.DirectorySeparatorChar + oldFilePath + Path.DirectorySeparatorChar;

            // path to the old files
            List<String> filesToDelete = new List<string>(); // list of files to delete

            if (Directory.Exists(oldFilePath))
            {
                // store the file names of all files in the old package directory
                String[] filesInOldFilePath = Directory.GetFiles(oldFilePath, "*", SearchOption.AllDirectories);

                foreach (String singleFile in filesInOldFilePath)
                {
                    bool keepIt = true;
                    foreach (filePair pair in _filePairs)
                    {
                        String compareFile = pair.oldFile.fullName;

                        // The comparison ignores case because Windows paths are case-insensitive.
                        // Without this, a change in case alone would mark a live file for
                        // deletion.
                        if (singleFile.ToLower().Equals(compareFile.ToLower()))
                        {
                            keepIt = false;
                            break;
                        }
                    }
                    if (keepIt)
                        filesToDelete.Add(singleFile);
                }
            }
            return filesToDelete;
        }

        //
        // create the package directory and its files
        //
        static int UpdateNoOldFiles()
        {
            foreach (filePair pair in _filePairs)
            {
                if (pair.oldFile.subdir == null)	// just the one file
                {
                    try
                    {
                        File.Copy(pair.candidateFile.fullName, _tempPath + Path.DirectorySeparatorChar + pair.oldFile.fileName, true);
                        // The attributes are reset to Normal so that a read-only source does not
                        // block later overwrites or the temp cleanup.
                        File.SetAttributes(_tempPath + Path.DirectorySeparatorChar + pair.oldFile.fileName, FileAttributes.Normal);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e.Message);
                        return -1;
                    }

                    try
                    {
                        File.Copy(pair.candidateFile.fullName, pair.oldFile.fullName, true);
                        File.SetAttributes(pair.oldFile.fullName, FileAttributes.Normal);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e.Message);
                        return -1;
                    }

                }
                else
                {
                    String dir = _tempPath + Path.DirectorySeparatorChar + pair.oldFile.subdir;
                    if (!Directory.Exists(dir))
                        Directory.CreateDirectory(dir);

                    if (!Directory.Exists(_packagePath + Path.DirectorySeparatorChar + _variant + Path.DirectorySeparatorChar + _app + Path.DirectorySeparatorChar + pair.oldFile.subdir))
                        Directory.CreateDirectory(_packagePath + Path.DirectorySeparatorChar + _variant + Path.DirectorySeparatorChar + _app + Path.DirectorySeparatorChar + pair.oldFile.subdir);

                    try
                    {
                        File.Copy(pair.candidateFile.fullName, _tempPath + Path.DirectorySeparatorChar + pair.oldFile.subdir + Path.DirectorySeparatorChar + pair.oldFile.fileName, true);
                        File.SetAttributes(_tempPath + Path.DirectorySeparatorChar + pair.oldFile.subdir + Path.DirectorySeparatorChar + pair.oldFile.fileName, FileAttributes.Normal);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e.Message);
                        return -1;
                    }

                    try
                    {
                        File.Copy(pair.candidateFile.fullName, _packagePath + Path.DirectorySeparatorChar + _variant + Path.DirectorySeparatorChar + _app + Path.DirectorySeparatorChar + pair.oldFile.subdir + Path.DirectorySeparatorChar + pair.oldFile.fileName, true);
                        File.SetAttributes(_packagePath + Path.DirectorySeparatorChar + _variant + Path.DirectorySeparatorChar + _app + Path.DirectorySeparatorChar + pair.oldFile.subdir + Path.DirectorySeparatorChar + pair.oldFile.fileName, FileAttributes.Normal);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e.Message);
                        return -1;
                    }
                }
            }

            // Every listed file counts as changed, so Main always runs the packager on a first
            // run.
            _changedFileCount = _files.Length;

            return 0;
        }

        //
        // update the results of a build
        //
        static int UpdateChangedFiles()
        {
            //- this is the set of files that get written into the .ini
            List<String> filesToBePackaged = new List<string>();

            // iterate the file pairs and check for newer files
            // update the subdirectories as necessary
            foreach (filePair pair in _filePairs)
            {
                bool isNewFile = false;
                int isChanged = 0;
                if (File.Exists(pair.oldFile.fullName))
                    isChanged = (pair.candidateFile.timestamp > pair.oldFile.timestamp) ? 1 : 0;
                else
                {
                    isNewFile = true;
                    isChanged = 1;
                }

                if (isChanged > 0)
                {
                    _changedFileCount++;
                    if ((pair.oldFile.subdir == null) || (pair.oldFile.subdir.Equals(""))) // just the one file
                    {
                        try
                        {
                            File.Copy(pair.candidateFile.fullName, _tempPath + Path.DirectorySeparatorChar + pair.oldFile.fileName, true);
                            File.SetAttributes(_tempPath + Path.DirectorySeparatorChar + pair.oldFile.fileName, FileAttributes.Normal);

                            File.Copy(pair.candidateFile.fullName, pair.oldFile.fullName, true);
                            File.SetAttributes(pair.oldFile.fullName, FileAttributes.Normal);
                            // A file with no stored copy is still copied into temp and into the
                            // package, but it is not named in ReplaceIfPresentList.
                            if (!isNewFile)
                            {
                                String filename = candidateFileInfo.BuildFileName(pair.oldFile.fileName, pair.oldFile.subdir);
                                filesToBePackaged.Add(filename); // only packaging changed files
                            }
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine(e.Message);
                            return -1;
                        }
                    }
                    else // candidate has '|' subdirectory in variant dir
                    {
                        String dir = _tempPath + Path.DirectorySeparatorChar + pair.oldFile.subdir;
                        if (!Directory.Exists(dir))
                            Directory.CreateDirectory(dir);

                        if (!Directory.Exists(_packagePath + Path.DirectorySeparatorChar + _variant + Path.DirectorySeparatorChar + _app + Path.DirectorySeparatorChar + pair.oldFile.subdir))
                            Directory.CreateDirectory(_packagePath + Path.DirectorySeparatorChar + _variant + Path.DirectorySeparatorChar + _app + Path.DirectorySeparatorChar + pair.oldFile.subdir);

                        try
                        {
                            File.Copy(pair.candidateFile.fullName, _tempPath + Path.DirectorySeparatorChar + pair.oldFile.subdir + Path.DirectorySeparatorChar + pair.oldFile.fileName, true);
                            File.SetAttributes(_tempPath + Path.DirectorySeparatorChar + pair.oldFile.subdir + Path.DirectorySeparatorChar + pair.oldFile.fileName, FileAttributes.Normal);

                            File.Copy(pair.candidateFile.fullName, pair.oldFile.fullName, true);
                            File.SetAttributes(pair.oldFile.fullName, FileAttributes.Normal);

                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine(e.Message);
                            return -1;
                        }
                        if (!isNewFile)
                        {
                            String fileTag = candidateFileInfo.BuildFileName(pair.oldFile.fileName, pair.oldFile.subdir);
                            filesToBePackaged.Add(fileTag); // only packaging changed files
                        }
                    }
                }
            }

            // This must run after the copies above, so the freshly stored files exist and match
            // their pairs instead of showing up for deletion.
            _allFilesToDelete = FilesToDelete(_app, _variant, _filePairs);

            //- change 1 : if no files are changed and files to be deleted then no .brewmp should be created
            //- change 2 : only output ini file if the files are added/deleted/ changed
            if ((_changedFileCount > 0 && (_changedFileCount != _totalFileCount)) || _allFilesToDelete.Count > 0)
            {
                CreateIniFile(filesToBePackaged.ToArray(), _variant, _app, _allFilesToDelete);
            }
            return 0;
        }

        //
        // call out to bmppackager and build the .brewmp file in the current directory
        //
        static void BuildBrewmpPackage()
        {
            if (!Directory.Exists(_outputPath))
            {
                Directory.CreateDirectory(_outputPath);
            }

            Process bmpPacker = new Process();
            bmpPacker.StartInfo.FileName = "bmppackager.exe";
            bmpPacker.StartInfo.Arguments = _tempPath + " -f \"" + _outputPath + Path.DirectorySeparatorChar + _app + "_" + _variant + ".brewmp\"";
            bmpPacker.StartInfo.RedirectStandardInput = true;
            bmpPacker.StartInfo.RedirectStandardOutput = true;
            bmpPacker.StartInfo.RedirectStandardError = true;
            bmpPacker.StartInfo.UseShellExecute = false;
            bmpPacker.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            String str = "";
            bmpPacker.ErrorDataReceived += (sender, line) => { if (line.Data != null) Console.Error.WriteLine(line.Data); };

            try
            {
                bmpPacker.Start();
                bmpPacker.StandardInput.Close();
                bmpPacker.BeginErrorReadLine();

                StreamReader sOut = bmpPacker.StandardOutput;
                // All of the packager's output is read before continuing, and it is echoed to
                // stderr, as its error lines are while they come.
                str = sOut.ReadToEnd();
                Console.Error.Write(str);
                bmpPacker.WaitForExit();
            }
            catch (Exception e)
            {
                str += e.Message;
                Console.Write(str);
            }
        }

        //
        // clean up the temp directory and its files
        //
        static void DeleteTempDir(String tempDir)
        {
            String[] dirs = Directory.GetDirectories(tempDir);
            foreach (String path in dirs)
            {
                DeleteTempDir(path);
                Directory.Delete(path);
            }
            String[] files = Directory.GetFiles(tempDir);
            foreach (String s in files)
            {
                // Read-only files would make File.Delete throw, so their attributes are reset
                // first.
                File.SetAttributes(s, FileAttributes.Normal);
                File.Delete(s);
            }
        }

        //
        // initialize the file pairs
        //
        static void Initialize(String[] args)
        {
            //- file pairs window into the candidate files and the current package files
            _filePairs = new List<filePair>();

            //- parse build args
            _files = args[0].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            filePair pair;

            foreach (String entry in _files)
            {
                pair = new filePair(entry, _variant, _app, _noOldDir);
                _filePairs.Add(pair);
            }

            if (!Directory.Exists(_tempPath))
                Directory.CreateDirectory(_tempPath);

            //- create target variant directory if it doesn't exist
            if (!Directory.Exists(_packagePath + Path.DirectorySeparatorChar + _variant + Path.DirectorySeparatorChar + _app))
                Directory.CreateDirectory(_packagePath + Path.DirectorySeparatorChar + _variant + Path.DirectorySeparatorChar + _app);

            // The count of pairs, not raw entries, is what UpdateChangedFiles compares against to
            // tell a partial change from a full one.
            _totalFileCount = _filePairs.Count;
        }

        //
        // copy the mif file into the temp directory and hang on to it
        //
        static int WriteMif()
        {
            int result = 0;
            if (Directory.Exists(_tempPath))
            {
                String[] files = Directory.GetFiles(_tempPath);
                if (files.Length > 0)
                {
                    String[] mifFile = Directory.GetFiles(_tempPath, "*.mif");

                    if (mifFile.Length == 0)
                    {

                        //- Historian - copy the mif file to the temp directory to wind it into the .ini file.
                        //- the mif file is always first in the list
                        foreach (filePair pair in _filePairs)
                        {
                            String file = pair.candidateFile.fileName;
                            if (file.EndsWith(".mif"))
                            {
                                try
                                {
                                    File.Copy(pair.candidateFile.fullName, _tempPath + Path.DirectorySeparatorChar + pair.candidateFile.fileName, true);
                                }
                                catch (Exception)
                                {
                                    Console.WriteLine("Aborting: unable to copy mif file \"" + pair.candidateFile.fullName + "\"");
                                    return -1;
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        //
        // clean up temp directory and files
        //
        static void CleanUp()
        {
            DeleteTempDir(_tempPath);

            try
            {
                Directory.Delete(_tempPath);
            }
            catch (Exception e)
            {
                Console.Error.Write(e.Message);
            }
            try
            {
                if (_allFilesToDelete != null)
                {
                    foreach (String file in _allFilesToDelete)
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                // not going to kill build simply because we could not delete a file
            }

        }

        //
        // check that a mif file is in the file list
        //
        static bool VerifyMifPresent(String fileList)
        {
            String[] files = fileList.Split(';');
            bool result = false;
            foreach (String item in files)
            {
                String[] parse = item.Split('|');
                if (parse[0].EndsWith(".mif"))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        static void Usage()
        {
            Console.WriteLine();
            Console.WriteLine("Usage");
            Console.WriteLine();
            Console.WriteLine("prepackager.exe is intended to be called by the Visual Studio build system");
            Console.WriteLine("as part of the click to run action.  Given a list of candidate files it");
            Console.WriteLine("works in cooperation with bmppackager.exe to build a .brewmp file for");
            Console.WriteLine("download to the device.  Files that reside in subdirectories have their");
            Console.WriteLine("subdirectories specified by being added after a vertical bar (|) which");
            Console.WriteLine("follows the file name.  All files of interest are specified individually.");
            Console.WriteLine("There are no wild cards.");
            Console.WriteLine("");
            Console.WriteLine("Only files that have changed will be packaged for download.  If any file has");
            Console.WriteLine("changed then the .mif will be packaged with it.");
            Console.WriteLine("If no files have changed then no action is taken");
            Console.WriteLine("If the package or its specified variant subfolder don't yet exist then all");
            Console.WriteLine("named files will be added to the .brewmp file and copied into the variant's");
            Console.WriteLine("subdirectory, e.g., package\\Win32_Debug\\myApp.");
            Console.WriteLine("");
            Console.WriteLine("The .brewmp file will be written to the run folder.");
            Console.WriteLine("");
            Console.WriteLine("prepackager.exe takes three arguments:");
            Console.WriteLine("o A semicolon delimited list of files that may need to be replaced");
            Console.WriteLine("  on the target.");
            Console.WriteLine("  The mif file may be specified but it does not have to be.  If any changes");
            Console.WriteLine("  are to be made then the mif will be updated.");
            Console.WriteLine("o The type of build, or variant");
            Console.WriteLine("o The name of the application to be processed.");
            Console.WriteLine("");
            Console.WriteLine("\tsource files list\te.g., \"myApp.mif;myApp.mif|res;myApp.ico|res\"");
            Console.WriteLine("\tvariant\t\t\te.g., RVCT22arm9_Debug");
            Console.WriteLine("\tmodule name\t\te.g., myApp");
            Console.WriteLine("");
            Console.WriteLine("Example:");
            Console.WriteLine("prepackager.exe \"file1[;filen]\" <variant> <app>");
            Console.WriteLine("prepackager.exe \"myApp.mif;myApp.ico|res;myApp.ico|res\" RVCT22arm9_Debug myApp");
            Console.WriteLine("");
            Console.WriteLine("output: run\\MyApp_RVCT22arm9_Debug.brewmp");
        }

        static int Main(string[] args)
        {
            // Exactly three arguments are required: file list, variant, and app. A usage request
            // or a wrong count returns -2. Validation failures return 1 and copy failures return
            // -1.
            if ((args.Length == 0) || (args[0].ToLower().Equals("help")) || (args[0].ToLower().Equals("-h")) || (args.Length != 3))
            {
                Usage();
                return -2;
            }

            int result = 0;
            String errorMessage = "";
            if (!VerifyArgsAreValid(args, out errorMessage))
            {
                result = 1;
                Console.Error.WriteLine("Aborting: " + errorMessage);
                return result;
            }

            if (!VerifyMifPresent(args[0]))
            {
                result = 1;
                Console.Error.WriteLine("Aborting: mif file missing from input string.");
                Console.Error.WriteLine(args[0]);
                return result;
            }

            //verify that app is in input
            _variant = args[1];
            // The statics must be set before PackageDirMissing and Initialize, because oldFileInfo
            // and the directory paths read them.
            _app = args[2];

            if (!VerifyMifNameMatchesApp(args[0], _app))
            {
                result = 1;
                Console.Error.WriteLine("Aborting: module name does not match the mif filename.");
                Console.Error.WriteLine(_app);
                return result;
            }

            _noOldDir = PackageDirMissing(_variant);	// if the package dir doesn't exist it adds it
            Initialize(args);							// set up the class members
            if (_noOldDir)
            {
                result = UpdateNoOldFiles();			// just copy all the files into the package/variant directory
            }
            else
            {
                result = UpdateChangedFiles();			// checked the file pairs for time stamps and updates any changed
            }

            // if everything went OK with the updates then write the mif into the temp directory.
            // if there were problems then clean up and return the error code.
            if (result == 0)
            {
                result = WriteMif();
            }
            else
            {
                // On a copy failure the temp folder is cleared and the stale files are deleted
                // before returning.
                CleanUp();
                return result;
            }

            // with everything processed clean up the work, call out to make the brewmp file 
            // and indicate whether a .brewmp was generated
            if (result == 0)
            {
                // On a first run _allFilesToDelete is still null here. The branch relies on
                // _changedFileCount being positive to skip reading it.
                if (_changedFileCount > 0 || _allFilesToDelete.Count > 0)
                {
                    BuildBrewmpPackage();
                }
                else
                {
                    Console.WriteLine("No brewmp file generated: package is up-to-date");
                }
                CleanUp();
            }
            return result;
        }

        // candidate file name can be a file name with directory, like /tools/prepackager.cs
        // or a file name with relative path and an appended directory followed by '|',
        //    like res\\splash.png|res, since the files are delivered as a list, if a file is 
        //    not in the root directory, a | follows the file name, e.g. 
        //    "..\win32_debug\guico.dll", "mapService.xml|res"
        //    the delivery directory is appended after the vertical bar.
        //
        // In this case, the candidate file will be split into two. The directory will be 
        // appended to the right place, the re append the file. 
        // 
        static bool VerifyArgsAreValid(String[] args, out String errorMessage)
        {
            bool result = true;
            String candidate = args[0];
            String variant = args[1];
            String appName = args[2];

            Char[] invalidFilePathChars = Path.GetInvalidFileNameChars();
            errorMessage = "";

            String[] candidates = candidate.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (String f in candidates)
            {
                String file;
                file = f;
                if (file.Contains("|"))
                {
                    int i = file.IndexOf("|");
                    file = file.Substring(0, i);
                }
                if (!File.Exists(file))
                {
                    result = false;
                    errorMessage = "file not found - \"" + file + "\"";
                    return result;
                }
            }

            // verify that there are no wrong file path characters in the variant or the app
            foreach (char c in invalidFilePathChars)
            {
                // The first invalid character found ends the scan.
                if (variant.Contains(c) || appName.Contains(c))
                {
                    result = false;
                    errorMessage = "invalid filepath characters in input string.";
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Passes when a listed .mif has the app's name, ignoring case and any directory. For
        /// example, "res\MyApp.mif" matches app "myapp".
        /// </summary>
        static bool VerifyMifNameMatchesApp(String fileList, String appName)
        {
            String[] files = fileList.Split(';');
            bool result = false;
            foreach (String item in files)
            {
                String[] parse = item.Split('|');
                if (parse[0].EndsWith(".mif") && appName.ToLower() == Path.GetFileNameWithoutExtension(parse[0]).ToLower())
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

    }
}
