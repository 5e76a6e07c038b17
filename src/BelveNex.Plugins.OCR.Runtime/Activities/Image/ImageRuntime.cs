/*
 * Gives image activity runtimes their shared file handling: resolving source and destination path
 * patterns, listing the matching files, naming each output file, and applying the overwrite
 * options. A source path may hold several entries separated by '|', and only the first entry is
 * used for folder checks and relative folder structure. Output names are built from the
 * destination pattern, where "*" and "?" are filled from the input file's name by ResolveFileName
 * and Resolve. MuffleFile and CheckFileOptions store errors on a FileConstruct so the caller can
 * report them per file instead of stopping the job.
 */
using BelveNex.Plugins.OCR.Actions;
using BelveNex.Plugins.OCR.Binders.Image;
using BelveNex.Plugins.Runtime;
using BelveNex.Resources.Plugins.OCR;
using BelveNex.Utilities.v11.Filter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BelveNex.Plugins.OCR.Runtime.Activities.Image
{
    public abstract class ImageRuntime : ActivityRuntime
    {
        /// <summary>
        /// Get inputsource path
        /// </summary>
        /// <param name="inputSourcePath"></param>
        /// <returns></returns>
        protected string GetInputSourcePath(string inputSourcePath)
        {
            // A plain existing folder becomes "folder\*" so that it matches all of its files; '|'
            // lists are left as they are.
            if (!inputSourcePath.Contains("|") && System.IO.Directory.Exists(inputSourcePath))
            {
                inputSourcePath = System.IO.Path.Combine(inputSourcePath, "*");
            }

            string[] words = inputSourcePath.Split(new char[] { '|' });
            // Only the first '|' entry's folder is checked, and a missing folder throws
            // ErrorFolderNotExist.
            string fileInputPath = Path.GetDirectoryName(words[0]);

            if (!String.IsNullOrEmpty(fileInputPath))
            {
                if (!System.IO.Directory.Exists(fileInputPath))
                {
                    throw new ActivityException(ImageErrors.ErrorFolderNotExist, R.ErrorFolderNotExist_f, fileInputPath);
                }
            }
            else
            {
                //If relative path
                if (!inputSourcePath.Contains("|"))
                {
                    // A bare name with no folder part, such as "a.png", is made absolute against
                    // the current directory, giving "<current>\a.png".
                    inputSourcePath = System.IO.Path.Combine(Environment.CurrentDirectory, inputSourcePath);
                }
                else
                {
                    // For a '|' list the current directory is only prefixed to the start of the
                    // string, so only the first entry is changed.
                    inputSourcePath = Environment.CurrentDirectory + System.IO.Path.DirectorySeparatorChar + inputSourcePath;
                }
            }

            return inputSourcePath;
        }

        /// <summary>
        /// Get output destination path
        /// </summary>
        /// <param name="outputDestinationPath"></param>
        /// <returns></returns>
        protected string GetOutputDestinationPath(string outputDestinationPath)
        {
            // An existing folder, or a path ending in a separator, becomes "folder\*", which tells
            // GenerateOutputFileName to keep each input file's own name.
            if (System.IO.Directory.Exists(outputDestinationPath) || outputDestinationPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                outputDestinationPath = System.IO.Path.Combine(outputDestinationPath, "*");
            }

            string directory = System.IO.Path.GetDirectoryName(outputDestinationPath);
            if (!String.IsNullOrEmpty(directory))
            {
                if (!System.IO.Directory.Exists(directory))
                {
                    // The destination folder is created here, so a path to a folder that does not
                    // exist yet is accepted.
                    System.IO.Directory.CreateDirectory(directory);
                }
            }
            else
            {
                outputDestinationPath = System.IO.Path.Combine(Environment.CurrentDirectory, outputDestinationPath);
            }

            return outputDestinationPath;
        }

        /// <summary>
        /// Toggle File Attribute
        /// </summary>
        /// <param name="outputFileName"></param>
        /// <param name="fileAttributes"></param>
        protected void ToggleFileAttribute(string outputFileName, System.IO.FileAttributes fileAttributes)
        {
            // XOR clears the flag only after the AND test shows it is set; a file without the flag
            // is left unchanged.
            if ((System.IO.File.GetAttributes(outputFileName) & fileAttributes) == fileAttributes)
                System.IO.File.SetAttributes(outputFileName, System.IO.File.GetAttributes(outputFileName) ^ fileAttributes);
        }

        /// <summary>
        /// Generate output file name
        /// </summary>
        /// <param name="inputSourcePath"></param>
        /// <param name="inputFile"></param>
        /// <param name="outputDestinationPath"></param>
        /// <param name="preserveFolderStructure"></param>
        /// <returns></returns>
        protected string GenerateOutputFileName(string inputSourcePath, string inputFile, string outputDestinationPath, bool preserveFolderStructure)
        {
            string outputFileName = string.Empty;
            // The destination pattern is split into folder, full name, base name and extension,
            // and each part is used by a different naming case below.
            string directory = System.IO.Path.GetDirectoryName(outputDestinationPath);
            string fileName = System.IO.Path.GetFileName(outputDestinationPath);
            string file = System.IO.Path.GetFileNameWithoutExtension(outputDestinationPath);
            string ext = System.IO.Path.GetExtension(outputDestinationPath);

            if (preserveFolderStructure)
            {
                string workSource = inputSourcePath;

                // Only the first '|' entry's folder is used as the root; the test is "> 0", so a
                // string that starts with '|' is not cut.
                if (workSource.IndexOf('|') > 0)
                    workSource = workSource.Substring(0, workSource.IndexOf('|'));

                string targetDirectory = System.IO.Path.GetDirectoryName(workSource);
                string sourceDirectory = System.IO.Path.GetDirectoryName(inputFile);

                //Remove source directory in sourceDirectory
                sourceDirectory = sourceDirectory.Replace(targetDirectory, string.Empty);

                directory = System.IO.Path.Combine(directory, sourceDirectory.TrimStart(System.IO.Path.DirectorySeparatorChar));
            }

            // The folder is created per file because preserved subfolders differ from file to
            // file.
            if (!System.IO.Directory.Exists(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }

            // An empty name, "*" or "*.*" keeps the input file's full name, so "a.jpg" is written
            // as "<directory>\a.jpg".
            if (String.IsNullOrEmpty(fileName) || fileName.Equals("*") || fileName.Equals("*.*"))
            {
                outputFileName = System.IO.Path.Combine(directory, System.IO.Path.GetFileName(inputFile));
            }
            else
            {
                // "*.png" becomes "a.png" for the input "a.jpg", and "new.*" becomes "new.jpg";
                // names left without wildcards are used as they are.
                if (file.Equals("*")) file = System.IO.Path.GetFileNameWithoutExtension(inputFile);
                if (ext.Equals(".*")) ext = System.IO.Path.GetExtension(inputFile);
                if (!file.Contains("*") && !file.Contains("?") && !ext.Contains("*") && !ext.Contains("?"))
                {
                    outputFileName = System.IO.Path.Combine(directory, file + ext);
                }
                else
                {
                    // Patterns with other wildcards, such as "*_f.png", go to ResolveFileName with
                    // the input file's name and the full destination name.
                    string newFileName = ResolveFileName(System.IO.Path.GetFileName(inputFile), fileName);
                    outputFileName = System.IO.Path.Combine(directory, newFileName);
                }
            }
            return outputFileName;
        }

        /// <summary>
        /// Builds an output file name from a source file name and a destination pattern in three
        /// cases. A leading "*" with no other wildcard appends the rest of the pattern. A trailing
        /// "*" with a prefix that has no wildcard or dot replaces the start of the name. Any other
        /// pattern is resolved on the base name and on the extension separately.
        /// </summary>
        protected string ResolveFileName(string source, string destination)
        {
            StringBuilder buff = new StringBuilder();

            //begin with *, *xx
            if (destination.StartsWith("*"))
            {
                string sfx = destination.Substring(1);
                if (!sfx.Contains("*") && !sfx.Contains("?"))
                {
                    // Example: source "a.jpg" and pattern "*_f.png" give "a.jpg_f.png", because
                    // the whole source name, extension included, comes before the suffix.
                    buff.Append(source);
                    buff.Append(sfx);
                    return buff.ToString();
                }
            }

            // End with *, xx*, 
            if (destination.EndsWith("*"))
            {
                string pfx = destination.Substring(0, destination.Length - 1);
                if (!pfx.Contains("*") && !pfx.Contains("?") && !pfx.Contains("."))
                {
                    string ssource = System.IO.Path.GetFileNameWithoutExtension(source);

                    // Example: pattern "new*" with "photo.jpg" gives "new" plus "to.jpg", which is
                    // "newto.jpg"; with "ab.jpg", whose base is not longer than "new", it gives
                    // "new.jpg".
                    if (ssource.Length > pfx.Length)
                    {
                        buff.Append(pfx);
                        buff.Append(source.Substring(pfx.Length));
                        return buff.ToString();
                    }
                    else
                    {
                        buff.Append(pfx);
                        buff.Append(Path.GetExtension(source));
                        return buff.ToString();
                    }
                }
            }

            // Base name and extension are resolved on their own, so wildcards in one part never
            // take characters from the other.
            buff.Append(Resolve(System.IO.Path.GetFileNameWithoutExtension(source), System.IO.Path.GetFileNameWithoutExtension(destination)));
            buff.Append(Resolve(System.IO.Path.GetExtension(source), System.IO.Path.GetExtension(destination)));
            return buff.ToString();
        }

        /// <summary>
        /// Fills a destination pattern from a source string. Literal characters are inserted at
        /// output position j, "?" copies the source character at the same index, and the first "*"
        /// appends the source from index j onward; after that, "?" and later "*" characters add
        /// nothing.
        /// </summary>
        protected string Resolve(string source, string destination)
        {
            StringBuilder buff = new StringBuilder();

            bool set = false;
            int j = 0;


            for (int i = 0; i < destination.Length; i++)
            {
                if (destination[i] == '?')
                {
                    if (!set)
                    {
                        // A "?" beyond the end of the source adds nothing, so "a???" against "ab"
                        // gives "ab" rather than a padded name.
                        if (i < source.Length)
                        {
                            buff.Insert(j, source[i]);
                            j++;
                        }
                    }
                }
                else if (destination[i] == '*')
                {
                    if (!set)
                    {
                        if (i < source.Length)
                        {
                            // The copy starts at j, the output position, and takes source.Length -
                            // i characters. Example: "*x" against "report" appends "report" (j=0,
                            // length 6), sets j to 6, and then inserts "x", giving "reportx".
                            buff.Append(source.Substring(j, source.Length - i));
                            j += source.Length - i;
                            set = true;
                        }
                    }
                }
                else
                {
                    buff.Insert(j, destination[i]);
                    j++;
                }
            }
            return buff.ToString();
        }

        /// <summary>
        /// Copies the binder's filter settings into a FilterConstruct and returns the files that
        /// FileFilter finds; errors, including unparsable date expressions, go to the caller.
        /// </summary>
        public List<string> GetFileList(string inputPath, FileOptionsFilterBinder fileOptionsClass)
        {
            List<string> fileList = new List<string>();
            try
            {
                FilterConstruct filterConstruct = new FilterConstruct();
                filterConstruct.Source = inputPath;
                filterConstruct.MatchCase = fileOptionsClass.MatchCase;
                filterConstruct.ExcludeMask = fileOptionsClass.ExcludeMask;
                filterConstruct.RegularExpression = fileOptionsClass.ExcludeRegularExpression;

                //Set If Older or if Newer
                filterConstruct.IsOlder = fileOptionsClass.HasIfOlderThan;
                if (filterConstruct.IsOlder)
                {
                    // The date limits are parsed only when enabled; Convert.ToDateTime throws on
                    // text it cannot read.
                    filterConstruct.OlderDateTime = Convert.ToDateTime(fileOptionsClass.IfOlderThan.DateTimeExpression);
                }

                filterConstruct.IsNewer = fileOptionsClass.HasIfNewerThan;
                if (filterConstruct.IsNewer)
                {
                    filterConstruct.NewerDateTime = Convert.ToDateTime(fileOptionsClass.IfNewerThan.DateTimeExpression);
                }

                filterConstruct.SubFolder = fileOptionsClass.IncludeSubFolders;

                //Attributes
                if (!string.IsNullOrEmpty(fileOptionsClass.AttributesBinder.AttributeFilter))
                {
                    // Attribute states are copied only when AttributeFilter is non-empty;
                    // otherwise the FilterConstruct keeps its defaults.
                    filterConstruct.Readonly = (int)fileOptionsClass.AttributesBinder.ReadOnly;
                    filterConstruct.Archive = (int)fileOptionsClass.AttributesBinder.Archive;
                    filterConstruct.System = (int)fileOptionsClass.AttributesBinder.System;
                    filterConstruct.Hidden = (int)fileOptionsClass.AttributesBinder.Hidden;
                    filterConstruct.Compressed = (int)fileOptionsClass.AttributesBinder.Compression;
                    filterConstruct.Encrypted = (int)fileOptionsClass.AttributesBinder.Encryption;
                }

                BelveNex.Utilities.v11.Filter.FileFilter fileFilter = new BelveNex.Utilities.v11.Filter.FileFilter();
                fileFilter.StopExecution = false;
                // StopExecution is set to false just before listing, so the filter is allowed to
                // run to completion.
                fileList = fileFilter.GetFileList(filterConstruct);
            }
            catch
            {
                throw;
            }
            return fileList;
        }

        /// <summary>
        /// Same filter setup as the FileOptionsFilterBinder overload, taken here from a
        /// FileOptionsImageRecoBinder.
        /// </summary>
        public List<string> GetFileList(string inputPath, FileOptionsImageRecoBinder fileOptionsClass)
        {
            List<string> fileList = new List<string>();
            try
            {
                FilterConstruct filterConstruct = new FilterConstruct();
                filterConstruct.Source = inputPath;
                filterConstruct.MatchCase = fileOptionsClass.MatchCase;
                filterConstruct.ExcludeMask = fileOptionsClass.ExcludeMask;
                filterConstruct.RegularExpression = fileOptionsClass.ExcludeRegularExpression;

                //Set If Older or if Newer
                filterConstruct.IsOlder = fileOptionsClass.HasIfOlderThan;
                // The date expression is parsed only when this limit is enabled, and bad text
                // throws.
                if (filterConstruct.IsOlder)
                {
                    filterConstruct.OlderDateTime = Convert.ToDateTime(fileOptionsClass.IfOlderThan.DateTimeExpression);
                }

                filterConstruct.IsNewer = fileOptionsClass.HasIfNewerThan;
                if (filterConstruct.IsNewer)
                {
                    filterConstruct.NewerDateTime = Convert.ToDateTime(fileOptionsClass.IfNewerThan.DateTimeExpression);
                }

                filterConstruct.SubFolder = fileOptionsClass.IncludeSubFolders;

                //Attributes
                if (!string.IsNullOrEmpty(fileOptionsClass.AttributesBinder.AttributeFilter))
                {
                    // Only copied when AttributeFilter is non-empty.
                    filterConstruct.Readonly = (int)fileOptionsClass.AttributesBinder.ReadOnly;
                    filterConstruct.Archive = (int)fileOptionsClass.AttributesBinder.Archive;

                    filterConstruct.System = (int)fileOptionsClass.AttributesBinder.System;
                    filterConstruct.Hidden = (int)fileOptionsClass.AttributesBinder.Hidden;
                    filterConstruct.Compressed = (int)fileOptionsClass.AttributesBinder.Compression;
                    filterConstruct.Encrypted = (int)fileOptionsClass.AttributesBinder.Encryption;
                }

                BelveNex.Utilities.v11.Filter.FileFilter fileFilter = new BelveNex.Utilities.v11.Filter.FileFilter();
                fileFilter.StopExecution = false;
                fileList = fileFilter.GetFileList(filterConstruct);
            }
            catch
            {
                throw;
            }
            return fileList;
        }

        /// <summary>
        /// Muffle the action's error, recorded first as the file's result and message unless the file has one
        /// </summary>
        /// <param name="fileConstruct"></param>
        /// <param name="action"></param>
        protected void MuffleFile(FileConstruct fileConstruct, Action action)
        {
            // The error is stored on the file first and then rethrown, so the outer Muffle still
            // receives it.
            Muffle(delegate()
            {
                try
                {
                    action();
                }
                catch (ActivityException e)
                {
                    // The first error is kept: a code already set, for example by
                    // CheckFileOptions, is not overwritten by a later failure.
                    if (fileConstruct.Result == (int)ResultCodes.Success)
                    {
                        fileConstruct.Result = Convert.ToInt32(e.Code);
                        fileConstruct.Error = e.Message;
                    }
                    throw;
                }
            });
        }

        /// <summary>
        /// Check File Options
        /// </summary>
        /// <param name="fileOptionsClass"></param>
        /// <param name="fileConstruct"></param>
        public void CheckFileOptions(FileOptionsFilterBinder fileOptionsClass, FileConstruct fileConstruct)
        {
            // Sets an error code on the FileConstruct when the overwrite options forbid writing to
            // the destination, and clears read-only or hidden flags on an existing destination
            // when allowed. Existence is checked once at the start, so every rule sees the same
            // value.
            bool isDestFileExist = System.IO.File.Exists(fileConstruct.Destination);

            //Overwrite If File Exist
            if (!fileOptionsClass.OverwriteIfExist)
            {
                // With overwriting off, an existing destination is an ErrorFileAlreadyExist
                // result, and the file is skipped by the caller.
                if (isDestFileExist)
                {
                    fileConstruct.Result = (int)ImageErrors.ErrorFileAlreadyExist;
                    fileConstruct.Error = string.Format(R.ErrorFileAlreadyExist_f, fileConstruct.Destination);
                    Muffle(delegate()
                    {
                        throw new ActivityException(ImageErrors.ErrorFileAlreadyExist, fileConstruct.Error);
                    });
                }
            }
            //OverwriteIfExist = true
            else
            {
                //Overwrite If Not At Destination
                if (fileOptionsClass.OverwriteIfAtDestination)
                {
                    // With OverwriteIfAtDestination, a destination that does not exist yet is
                    // rejected, so only files that already exist are replaced.
                    if (!isDestFileExist)
                    {
                        fileConstruct.Result = (int)ImageErrors.ErrorFileNotExistAtDestination;
                        fileConstruct.Error = string.Format(R.ErrorFileNotExistAtDestination_f, fileConstruct.Destination);
                        Muffle(delegate()
                        {
                            throw new ActivityException(ImageErrors.ErrorFileNotExistAtDestination, fileConstruct.Error);
                        });
                    }
                }

                // The read-only and hidden flags below are cleared even when the newer-than check
                // has already rejected the file.
                if (isDestFileExist)
                {
                    //Overwrite If Newer
                    if (fileOptionsClass.OverwriteNewer)
                    {
                        System.IO.FileInfo destFileInfo = new System.IO.FileInfo(fileConstruct.Destination);
                        System.IO.FileInfo sourceFileInfo = new System.IO.FileInfo(fileConstruct.Source);

                        // The source must be strictly newer: equal write times give a result of 0
                        // and are rejected like an older source.
                        int fileDatetimeCompResult = System.DateTime.Compare(sourceFileInfo.LastWriteTime, destFileInfo.LastWriteTime);
                        if (fileDatetimeCompResult <= 0)
                        {
                            fileConstruct.Result = (int)ImageErrors.ErrorFileIsNewerThanSource;
                            fileConstruct.Error = string.Format(R.ErrorFileIsNewerThanSource_f, fileConstruct.Destination);
                            Muffle(delegate()
                            {
                                throw new ActivityException(ImageErrors.ErrorFileIsNewerThanSource, fileConstruct.Error);
                            });
                        }

                    }

                    //Overwrite Read-Only
                    if (fileOptionsClass.OverwriteReadOnly)
                    {
                        //Toggle File Attribute from Read-Only to Normal
                        ToggleFileAttribute(fileConstruct.Destination, System.IO.FileAttributes.ReadOnly);
                    }

                    //Overwrite Hidden
                    if (fileOptionsClass.OverwriteHidden)
                    {
                        //Toggle File Attribute from Hidden to Normal
                        ToggleFileAttribute(fileConstruct.Destination, System.IO.FileAttributes.Hidden);
                    }
                }
            }
        }
    }
}
