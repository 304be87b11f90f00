/*
 * Manages a video library of media files, each with JSON play sidecars (.tempo, .tmarks, .xchange)
 * kept next to it, on local disk and in Azure Blob Storage. LoadLibrary and LoadCloudLibrary build
 * flat lists of DisplayItem records that link to each other through parent ids. GetPlaysFromFile
 * picks one of two streaming parsers for a sidecar and resolves each stored media path with
 * GetCrossPlatFormFilePath. It writes the result back through SavePlaylist, or falls back to a
 * single whole-file play. Import, move, delete and download carry the .tempo sidecar along with
 * its media. The column helpers read and write tempocolumns.json in the folder that holds the
 * settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net;
using System.Security.Cryptography;
using System.Data;
using NLog;
using System.Globalization;
using CsvHelper;
using System.IO.Compression;
using Azure.Storage.Blobs;
using ZalvaVex.Core.Models;
using ZalvaVex.Core.MediaInfo;
using ZalvaVex.Core.Api;
using System.Threading;
using ZalvaVex.Core.Events;
using ZalvaVex.Core.Enumerators;

namespace ZalvaVex.Core
{
    public static class TempoFunctions
    {
        /// <summary>
        /// Read from the environment on every access, so each blob client below is built with
        /// whatever the variable holds at that moment; when the variable is unset the fixed string
        /// after ?? is used.
        /// </summary>
        private static string StorageConnectionString => Environment.GetEnvironmentVariable("ZALVAVEX_STORAGE_CONNECTION") ?? "DefaultEndpointsProtocol=https;AccountName=<storage-account-name>;AccountKey=<storage-account-key>;EndpointSuffix=core.windows.net";

        /// <summary>
        /// Shared logger; in this class only GetPlaysFromFile writes to it, when a sidecar fails to
        /// load.
        /// </summary>
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Copies every .tempo file found at any depth under LibraryPath into a TempoBackup folder
        /// on the user's desktop, keeping each file's folder layout relative to the library; e.g.
        /// Lib\Game1\a.tempo lands at Desktop\TempoBackup\Game1\a.tempo.
        /// </summary>
        public static void BackupTempoFiles(string LibraryPath)
        {
            try
            {
                var backupPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "TempoBackup");
                if (!Directory.Exists(backupPath))
                {
                    Directory.CreateDirectory(backupPath);
                }

                var tempoFiles = Directory.GetFiles(LibraryPath, "*.tempo", SearchOption.AllDirectories);
                foreach (var file in tempoFiles)
                {
                    var backupFile = Path.Combine(backupPath, Path.GetRelativePath(LibraryPath, file));
                    // Creates the mirrored subfolder before copying, since File.Copy does not
                    // create missing folders; the call does nothing when the folder already
                    // exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(backupFile));
                    // Overwrite is true, so running the backup again replaces earlier copies
                    // instead of failing on them.
                    File.Copy(file, backupFile, true);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Writes one CSV row per play, with a header row of column field names, using the
        /// invariant culture so numbers are written the same way on every locale.
        /// </summary>
        public static void CreateCsvFile(List<Play> Plays, List<TempoColumn> Columns, string fileName)
        {
            try
            {
                // Deferred query, enumerated once for the header and again for each play, so the
                // header and every row follow the same column order.
                var columnName = Columns.Select(c => c.FieldName);
                using (var writer = new StreamWriter(fileName))
                using (var csv = new CsvWriter(writer, System.Globalization.CultureInfo.InvariantCulture, false))
                {
                    foreach (string col in columnName)
                    {
                        // The column named exactly Name (case-sensitive) is left out of the header
                        // and, by the matching check below, out of every row, so fields stay
                        // aligned with their headers.
                        if (col != "Name")
                        {
                            csv.WriteField(col);
                        }

                    }
                    csv.NextRecord();

                    foreach (Play p in Plays)
                    {
                        foreach (string col in columnName)
                        {
                            if (col != "Name")
                            {
                                if (p.PlayData.ContainsKey(col))
                                {
                                    csv.WriteField(p.PlayData[col]);
                                }
                                else
                                {
                                    // A play with no value for a column still gets an empty field,
                                    // keeping each row as wide as the header.
                                    csv.WriteField("");
                                }
                            }
                        }
                        csv.NextRecord();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the MD5 of the file's bytes as 32 lowercase hex characters without separators;
        /// e.g. hash bytes AB 01 … come out of BitConverter as AB-01-… and end as ab01….
        /// </summary>
        public static string CalculateMd5(string filePath)
        {
            try
            {
                // Checked up front so a missing file raises a FileNotFoundException that names the
                // path.
                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException($"{filePath} was not found");
                }
                using (var md5 = MD5.Create())
                {
                    using (var stream = File.OpenRead(filePath))
                    {
                        var hash = md5.ComputeHash(stream);
                        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Asks the file-share service for the share record matching a user, file name and MD5
        /// value, and returns it deserialized as a SharedFile.
        /// </summary>
        public static async Task<SharedFile> GetFileShare(string fileName, string emailAddress, string md5)
        {
            try
            {
                // Email and file name are URL-escaped, with null sent as empty; the md5 value goes
                // in as given, which fits the plain hex string CalculateMd5 returns.
                var request = WebRequest.Create($"{SharedFile.FileShareUrl}/api/GetFileShare?userEmail={Uri.EscapeDataString(emailAddress ?? "")}&md5Value={md5}&fileName={Uri.EscapeDataString(fileName ?? "")}");
                using (var response = await request.GetResponseAsync())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader sr = new StreamReader(stream))
                {
                    // The whole body is read and deserialized as one SharedFile; an HTTP error
                    // status surfaces as a WebException from GetResponseAsync, not as a null
                    // result.
                    var responseValue = sr.ReadToEnd();
                    if (responseValue != null)
                    {
                        return (JsonConvert.DeserializeObject<SharedFile>(responseValue));
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Copies a media file into the library (or ImportFolderPath) and optionally its .tempo and
        /// .xchange sidecars, then returns a new file item under ParentId.
        /// </summary>
        public static async Task<DisplayItem> ImportFile(string SourceFileName, bool CopyTempoData, Guid ParentId, CancellationToken cancellationToken, string ImportFolderPath = null)
        {
            try
            {

                string ImportPath = "";
                // A null ImportFolderPath means the library root from TempoSettings.
                if (ImportFolderPath == null)
                {
                    ImportPath = TempoSettings.LibraryPath;
                }
                else
                {
                    ImportPath = ImportFolderPath;
                }
                string Destination = System.IO.Path.Combine(ImportPath, System.IO.Path.GetFileName(SourceFileName));
                // Import never overwrites media: a file with the same name already in the target
                // folder stops the import before anything is copied.
                if (System.IO.File.Exists(Destination))
                {
                    throw new System.Exception("File already exists");
                }
                else
                {
                    using (System.IO.FileStream source = System.IO.File.Open(SourceFileName, System.IO.FileMode.Open))
                    {
                        using (System.IO.FileStream dest = System.IO.File.Create(Destination))
                        {
                            try
                            {
                                // Only this media copy observes the cancellation token; the
                                // sidecar copies below run without it.
                                await source.CopyToAsync(dest, cancellationToken);
                            }
                            catch (Exception)
                            {
                                // The destination stream is closed first because the file is still
                                // open here and could not be deleted otherwise; the partial copy
                                // is then removed and the cancellation or I/O error rethrown.
                                dest.Close();
                                System.IO.File.Delete(Destination);
                                throw;
                            }
                            // Sidecars are copied only when CopyTempoData is true; each one found
                            // beside the source (.tempo, then .xchange) replaces any file of that
                            // name at the destination, unlike the media file itself.
                            if (CopyTempoData == true)
                            {
                                //Get the path of the tempo file, if it exists we copy it too
                                string tempoFilePath = System.IO.Path.ChangeExtension(SourceFileName, ".tempo");
                                if (System.IO.File.Exists(tempoFilePath))
                                {
                                    //If the destination tempo file already exists, delete it

                                    var newTempoPath = System.IO.Path.ChangeExtension(Destination, ".tempo");
                                    if (System.IO.File.Exists(newTempoPath))
                                    {
                                        System.IO.File.Delete(newTempoPath);
                                    }
                                    using (System.IO.FileStream tempoSource = System.IO.File.Open(tempoFilePath, System.IO.FileMode.Open))
                                    {
                                        using (System.IO.FileStream tempoDest = System.IO.File.Create(newTempoPath))
                                        {
                                            await tempoSource.CopyToAsync(tempoDest);
                                        }
                                    }
                                }
                                string xChangeFilePath = System.IO.Path.ChangeExtension(SourceFileName, ".xchange");
                                if (System.IO.File.Exists(xChangeFilePath))
                                {
                                    //If the destination xchange file already exists, delete it

                                    var newXChangePath = System.IO.Path.ChangeExtension(Destination, ".xchange");
                                    if (System.IO.File.Exists(newXChangePath))
                                    {
                                        System.IO.File.Delete(newXChangePath);
                                    }
                                    using (System.IO.FileStream tempoSource = System.IO.File.Open(xChangeFilePath, System.IO.FileMode.Open))
                                    {
                                        using (System.IO.FileStream tempoDest = System.IO.File.Create(newXChangePath))
                                        {
                                            await tempoSource.CopyToAsync(tempoDest);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The new item gets a fresh id and is flagged as downloaded, since the file now
                // sits on local disk.
                return new DisplayItem(Guid.NewGuid(), ParentId, Destination, ObjectType.File)
                { IsDownloaded = true };
            }
            catch (Exception)
            {
                throw;
            }
        }



        /// <summary>
        /// Sorts plays by the InPoint of their first view, numbers them from 1 and names each after
        /// its first view's source file; e.g. three plays from week1.mp4 become week1.001,
        /// week1.002, week1.003. The Play objects are changed in place and returned in a new list.
        /// </summary>
        public static List<Play> RenameAndRenumberPlays(IEnumerable<Play> Plays)
        {
            try
            {
                var results = Plays.OrderBy(x => x.Views[0].InPoint).ToList();

                for (int i = 0; i < results.Count; i++)
                {
                    Play p = results[i];
                    p.PlayNumber = i + 1;
                    // ToString("000") pads to three digits, so play 7 gets .007; numbers above 999
                    // simply get wider.
                    p.PlayName = System.IO.Path.GetFileNameWithoutExtension(p.Views[0].Source) + "." + p.PlayNumber.ToString("000");
                }
                return results;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Copies each play's sourceColumn value into targetColumn, with overwriteMode deciding
        /// what happens when the target already exists.
        /// </summary>
        public static IEnumerable<Play> MergeColumns(IEnumerable<Play> Plays, string sourceColumn, string targetColumn, bool? overwriteMode)
        {
            try
            {
                foreach (var play in Plays)
                {
                    // Existing target: left alone unless overwriteMode is true (null and false act
                    // alike); then it takes the source value, or is removed when the source is
                    // missing or its string form is empty.
                    if (play.PlayData.ContainsKey(targetColumn))
                    {
                        if (overwriteMode == true)
                        {
                            if (play.PlayData.ContainsKey(sourceColumn) && !string.IsNullOrEmpty(play.PlayData[sourceColumn]?.ToString()))
                            {
                                play.PlayData[targetColumn] = play.PlayData[sourceColumn];
                            }
                            else
                            {
                                play.PlayData.Remove(targetColumn);
                            }
                        }
                    }
                    else
                    {
                        // Missing target: created only when the source has a non-empty value, so
                        // an empty source never adds the column.
                        if (play.PlayData.ContainsKey(sourceColumn) && !string.IsNullOrEmpty(play.PlayData[sourceColumn]?.ToString()))
                        {
                            play.PlayData.Add(targetColumn, play.PlayData[sourceColumn]);
                        }
                    }
                }
                // Returns the same sequence it was given; the changes were made to the Play
                // objects themselves.
                return Plays;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Groups plays by the sidecar file they belong in, then writes each group through
        /// TempoDataFile.SavePlaylist.
        /// </summary>
        public static void SavePlaylist(IEnumerable<Play> Plays, bool saveMarksOnly = false)
        {
            try
            {
                //Build a dictionary of all the video clips in this play.
                Dictionary<string, List<Play>> allPlays = new Dictionary<string, List<Play>>();
                // saveMarksOnly switches every written file, master files included, to .tmarks
                // instead of .tempo.
                var extension = saveMarksOnly ? ".tmarks" : ".tempo";

                // True when the views of all plays together name more than one distinct source
                // file; this picks between the one-sidecar-per-source layout and the
                // single-sidecar layout below.
                var isMultiFile = (Plays.SelectMany(p => p.Views).Select(v => v.Source).Distinct().Count() > 1);
                foreach (var play in Plays)
                {
                    foreach (var clip in play.Views)
                    {
                        // Every source gets a key even in single-file mode, so the add further
                        // down can index it directly.
                        if (!allPlays.ContainsKey(clip.Source))
                        {
                            allPlays.Add(clip.Source, new List<Play>());
                        }
                        if (isMultiFile == true)
                        {
                            //Save multi files seperately
                            allPlays[clip.Source].Add(play);
                        }
                        // A play flagged for the compilation playlist also goes into a master file
                        // in its source's folder, named ~ plus the folder name; e.g. a view of
                        // D:\Lib\Game1\cam1.mp4 adds it to D:\Lib\Game1\~Game1.tempo. The Contains
                        // check keeps a play with several views in that folder from being listed
                        // twice.
                        if (play.UpdateCompilationPlaylist == true)
                        {
                            //Save to master
                            DirectoryInfo di = new DirectoryInfo(Path.GetDirectoryName(clip.Source));
                            var masterFile = Path.Combine(Path.GetDirectoryName(clip.Source), "~" + di.Name + extension);
                            if (!allPlays.ContainsKey(masterFile))
                            {
                                allPlays.Add(masterFile, new List<Play> { play });
                            }
                            else
                            {
                                if (!allPlays[masterFile].Contains(play))
                                {
                                    allPlays[masterFile].Add(play);
                                }
                            }
                        }
                    }

                    // In single-file mode every play shares one source, so each play goes once
                    // into the list for its first view's source.
                    if (isMultiFile == false)
                    {
                        //Save all plays with a one to one match to the source file
                        allPlays[play.Views[0].Source].Add(play);
                    }
                }
                foreach (KeyValuePair<string, List<Play>> file in allPlays)
                {
                    // For a source key this swaps the media extension for .tempo or .tmarks; a
                    // master key already ends in that extension and stays the same.
                    var outputPath = Path.ChangeExtension(file.Key, extension);
                    // In multi-file mode each non-master file (name without ~) holds one play.
                    // Only while that file is saved, the play's views are cut down to the one for
                    // that file. The full view list is then put back, so each per-file sidecar
                    // lists just its own view and the play again holds all of them.
                    if (isMultiFile == true && !Path.GetFileNameWithoutExtension(file.Key).Contains("~"))
                    {
                        // A source used by two plays, or twice by one play (it is added once per
                        // view), gives a list of two and aborts the save with an exception; files
                        // written for earlier keys stay written.
                        if (file.Value.Count > 1)
                        {
                            throw new Exception("There should not be more than one play in a multi file .tempo");
                        }
                        var mp = file.Value.First();
                        var initialView = mp.Views.First(v => v.Source == file.Key);
                        var originalViews = new List<TempoMediaObject>();
                        foreach (var v in mp.Views)
                        {
                            originalViews.Add(v);
                        }
                        mp.Views.Clear();
                        mp.Views.Add(initialView);
                        TempoDataFile.SavePlaylist(new TempoDataFile(file.Value, outputPath));
                        mp.Views = originalViews;
                    }
                    else
                    {
                        TempoDataFile.SavePlaylist(new TempoDataFile(file.Value, outputPath));
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Builds the local library tree as a flat list: the root item, then every folder found
        /// below it, then the supported media in those folders, then media in the root folder
        /// itself.
        /// </summary>
        public static List<DisplayItem> LoadLibrary(string LibraryPath)
        {
            try
            {
                List<DisplayItem> results = new List<DisplayItem>();
                // The root item always comes first, has Guid.Empty as parent and shows as My
                // Library; every other item links to it through the parent ids.
                DisplayItem library = new DisplayItem(Guid.NewGuid(), Guid.Empty, LibraryPath, ObjectType.Folder) { Name = "My Library" };
                results.Add(library);
                // A missing library folder is created and only the root is returned, since there
                // is nothing to scan yet.
                if (!Directory.Exists(LibraryPath))
                {
                    Directory.CreateDirectory(LibraryPath);
                    return results;
                }
                // All folders below the library at any depth, each carrying its parent's id;
                // folders holding their own ~<name>.tempo come back marked IsZip.
                List<DisplayItem> FileHeirarchy = GetChildrenFromFileSystem(LibraryPath, library.Id);

                FileHeirarchy.ForEach(x => results.Add(x));
                foreach (DisplayItem fileFolder in FileHeirarchy)
                {
                    // Media inside IsZip folders is not listed; the folder itself stands for them
                    // as one file item.
                    if (!fileFolder.IsZip)
                    {
                        DirectoryInfo folder = new DirectoryInfo(fileFolder.FullPath);
                        var supportedFiles = folder.GetFiles();
                        foreach (var item in supportedFiles)
                        {
                            // Only known video extensions count, and names starting with ._ are
                            // skipped.
                            if (IsSupportedFile(item.Extension) && !item.Name.StartsWith("._"))
                            {
                                results.Add(new DisplayItem(Guid.NewGuid(), fileFolder.Id, item.FullName, ObjectType.File) { IsDownloaded = true });
                            }
                        }
                    }
                }

                // Files directly in the library folder are added last with the root as parent, so
                // they follow all folder contents in the list.
                var rootFiles = new DirectoryInfo(LibraryPath);
                //Add root files
                foreach (var item in rootFiles.GetFiles())
                {
                    if (IsSupportedFile(item.Extension) && !item.Name.StartsWith("._"))
                    {
                        results.Add(new DisplayItem(Guid.NewGuid(), library.Id, item.FullName, ObjectType.File) { IsDownloaded = true });
                    }
                }

                return results;
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Lists the media blobs of a cloud library under one cloud root item, mapping each blob to
        /// a path in a local mirror folder and marking whether that local copy exists.
        /// </summary>
        public static async Task<List<DisplayItem>> LoadCloudLibrary(Guid libraryId, Guid parentId)
        {
            try
            {
                List<DisplayItem> results = new List<DisplayItem>();
                // The library record supplies the root's display name and the id used for the
                // container and the local paths.
                var library = await ApiFunctions.GetLibraryRecord(libraryId);
                BlobContainerClient container = new BlobContainerClient(StorageConnectionString, libraryId.ToString());

                var libraryFiles = container.GetBlobs();
                // With no blobs the result is empty, without even a root item.
                if (libraryFiles.Any())
                {
                    DisplayItem cloudRoot = new DisplayItem(Guid.NewGuid(), parentId, library.Name, ObjectType.CloudFolder);
                    results.Add(cloudRoot);
                    // Local mirror folder for this library under local application data; every
                    // target path is checked against it below.
                    var libraryFolder = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvaVex", library.Id.ToString()));
                    foreach (var cloudFile in libraryFiles)
                    {
                        var destFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvaVex", library.Id.ToString(), cloudFile.Name);
                        // Blob names that resolve outside the mirror folder, e.g. names containing
                        // ..\, are skipped so no item points elsewhere on disk.
                        if (!IsPathInsideFolder(destFile, libraryFolder))
                        {
                            continue;
                        }
                        if (IsSupportedFile(Path.GetExtension(cloudFile.Name)))
                        {
                            var cloudItem = new DisplayItem(Guid.NewGuid(), cloudRoot.Id, destFile, ObjectType.CloudFile);
                            // CloudPath holds the container name (the library id), which a later
                            // DownloadCloudFile call needs together with the blob name.
                            cloudItem.CloudPath = library.Id.ToString();

                            // IsDownloaded only reflects whether a local copy already exists at
                            // the mirror path.
                            if (File.Exists(cloudItem.FullPath))
                            {
                                cloudItem.IsDownloaded = true;
                            }
                            else
                            {
                                cloudItem.IsDownloaded = false;
                            }
                            results.Add(cloudItem);
                        }

                    }
                }
                return results;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Starts a play with one view of sourceMediaPath beginning at currentTime and OutPoint set
        /// to -1; no number or name is given here.
        /// </summary>
        public static Play CreateNewEvent(double currentTime, string sourceMediaPath)
        {
            try
            {
                var play = new Play();
                var tmo = new TempoMediaObject(sourceMediaPath)
                {
                    InPoint = currentTime,
                    OutPoint = -1
                };
                play.Views.Add(tmo);
                return play;

            }
            catch (Exception)
            {
                throw;
            }
        }

        public static Play LoadFileAsSinglePlay(string sourceFile)
        {
            try
            {
                var tmo = new TempoMediaObject(sourceFile) { Camera = "SL", InPoint = 0 };
                tmo.OutPoint = Core.MediaInfo.MediaInfo.GetDuration(sourceFile);
                var play = new Play();

                play.PlayNumber = 1;
                play.PlayName = System.IO.Path.GetFileNameWithoutExtension(sourceFile) + "." + play.PlayNumber.ToString("000");

                play.Views.Add(tmo);
                return play;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Moves a media file and, when present, its .tempo sidecar; returns true or throws.
        /// </summary>
        public static bool MoveFile(string sourceFile, string destinationFile)
        {
            try
            {
                // All checks run before anything moves, so a failed check leaves both locations
                // untouched.
                if (File.Exists(destinationFile))
                    throw new Exception("FileExistsException: A file at that destination already exists");

                if (!File.Exists(sourceFile))
                    throw new Exception("SourceFileNotFoundException: The source file no longer exists");

                // The destination's folder must already exist; it is not created here.
                if (!Directory.Exists(Path.GetDirectoryName(destinationFile)))
                    throw new Exception("SourceDirectoryNotyFoundException: The source directory no longer exists");

                File.Move(sourceFile, destinationFile);

                //RIGHT NOW WE'RE MOVING ALL THE TEMPO FILES TOO
                var sourceTempoFile = System.IO.Path.ChangeExtension(sourceFile, "tempo");
                var destinationTempoFile = System.IO.Path.ChangeExtension(destinationFile, "tempo");

                // Runs after the media move: the sidecar follows its media file and replaces any
                // sidecar already at the destination.
                if (File.Exists(sourceTempoFile))
                {
                    if (File.Exists(destinationTempoFile))
                    {
                        File.Delete(destinationTempoFile);
                    }
                    File.Move(sourceTempoFile, destinationTempoFile);
                }
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Moves a folder with all its contents; an existing destination is refused, so folders are
        /// never merged.
        /// </summary>
        public static bool MoveDirectory(string sourceFolder, string destinationFolder)
        {
            try
            {
                if (Directory.Exists(destinationFolder))
                {
                    throw new Exception("FolderExistsException: This folder already exists.");
                }
                Directory.Move(sourceFolder, destinationFolder);
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Creates a folder named New Folder under parentPath, or under the library root when
        /// parentPath is null; parentId defaults to Guid.Empty. Since the name is fixed, a second
        /// call for the same parent throws.
        /// </summary>
        public static DisplayItem NewFolder(string parentPath = null, Guid parentId = new Guid())
        {
            try
            {
                string newFolder = "";
                if (parentPath != null)
                {
                    newFolder = Path.Combine(parentPath, "New Folder");
                }
                else
                {
                    newFolder = Path.Combine(TempoSettings.LibraryPath, "New Folder");
                }
                if (!Directory.Exists(newFolder))
                {
                    Directory.CreateDirectory(newFolder);
                    return new DisplayItem(Guid.NewGuid(), parentId, newFolder, ObjectType.Folder);
                }
                throw new Exception("FolderExistsException: That folder already exists");
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static void DeleteObject(DisplayItem selectedItem)
        {
            try
            {
                // Plain files and cloud files take the file branch; folders and IsZip items, which
                // are folders on disk, are deleted recursively with all their contents.
                if ((selectedItem.DocumentType == ObjectType.File && !selectedItem.IsZip) || selectedItem.DocumentType == ObjectType.CloudFile)
                {
                    if (File.Exists(selectedItem.FullPath))
                    {
                        // The .tempo sidecar is removed only after its media file, and only when
                        // that media file existed.
                        File.Delete(selectedItem.FullPath);
                        var tempoFile = Path.ChangeExtension(selectedItem.FullPath, ".tempo");
                        if (File.Exists(tempoFile))
                        {
                            File.Delete(tempoFile);
                        }
                        // The cloud item stays in the tree and is only marked as not held locally;
                        // nothing here touches the blob.
                        if (selectedItem.DocumentType == ObjectType.CloudFile)
                        {
                            selectedItem.IsDownloaded = false;
                        }
                    }
                }
                else
                {
                    if (Directory.Exists(selectedItem.FullPath))
                    {
                        Directory.Delete(selectedItem.FullPath, true);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Loads the plays for a media file from its sidecar, converting older formats, or falls
        /// back to one whole-file play; every returned view points at fileName.
        /// </summary>
        public static async Task<List<Play>> GetPlaysFromFile(string fileName)
        {
            try
            {
                
                if (fileName == null)
                {
                    throw new FileNotFoundException($"No filename was passed to the method");
                }
                // ChangeExtension adds the dot, so video.mp4 maps to video.tempo.
                var tvdPath = Path.ChangeExtension(fileName, "tempo");
                bool hasTempoData = false;
                if (!File.Exists(fileName))
                {
                    throw new FileNotFoundException($"{fileName} could not be found by the system");
                }
                // Without a .tempo sidecar, a .tmarks file of the same name is moved onto the
                // .tempo path, so it is read as .tempo data now and found directly next time.
                if (!File.Exists(tvdPath))
                {
                    //Check if we have a USAIDataFile instance
                    var usaiPath = Path.ChangeExtension(fileName, "tmarks");
                    if (File.Exists(usaiPath))
                    {
                        Directory.Move(usaiPath, tvdPath);
                        hasTempoData = true;
                    }
                    else
                    {
                        hasTempoData = false;
                    }

                }
                else
                {
                    hasTempoData = true;
                }
                List<Play> results = new List<Play>();
                bool tempoDataFailed = false;
                if (hasTempoData == true)
                {
                    try
                    {
                        var json = File.ReadAllText(tvdPath);
                        using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
                        {
                            bool isUsaiFile = false;
                            // Scans every token for a property named FileVersion; finding one
                            // selects the timecode reader, otherwise the file is taken as the
                            // older frame-number format.
                            while (reader.Read())
                            {
                                

                                //We should make sure we're looking at the tokentype we want to see
                                if (reader.TokenType == JsonToken.PropertyName && reader.Value.ToString() == "FileVersion")
                                {

                                    isUsaiFile = true;
                                    // Stops at the first match; the chosen loader then parses the
                                    // same text again from the start with its own reader.
                                    break;
                                }
                            }
                            reader.Close();

                            if (isUsaiFile)
                            {
                                //Load up the file using the USAIDataFile format
                                results = await Task.Run(() => LoadTempoTimecodeFile(json, tvdPath));
                            }
                            else
                            {
                                //Original format.
                                results = await Task.Run(() => LoadTempoFrameNumberFile(json, tvdPath));

                                //Saves a backup of the original file in the TempoBackups folder beside the settings file

                                var backupFile = Path.Combine(Path.GetDirectoryName(TempoSettings.SettingsPath), @"TempoBackups", Path.GetFileName(tvdPath));
                                if (!(Directory.Exists(Path.GetDirectoryName(backupFile))))
                                {
                                    Directory.CreateDirectory(Path.GetDirectoryName(backupFile));
                                }

                                if (File.Exists(backupFile))
                                {
                                    //Create a unique file name for this file so we don't overwrite something
                                    backupFile += "." + Path.GetRandomFileName();

                                }
                                // Copy without overwrite; the suffix added above keeps an earlier
                                // backup of the same name, e.g. game.tempo is stored as
                                // game.tempo.<random name>.
                                File.Copy(tvdPath, backupFile);

                                // Plays read from the old format are written straight back through
                                // SavePlaylist in the current layout, after the backup exists; an
                                // old file that yields no plays is treated as having no data.
                                if (results.Count > 0)
                                {
                                    SavePlaylist(results);
                                }
                                else
                                {
                                    hasTempoData = false;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while reading the sidecar, such as bad JSON or media that
                        // cannot be found, is logged and the file falls back to a single
                        // whole-file play.
                        Logger.Error(ex);
                        hasTempoData = false;
                        tempoDataFailed = true;
                    }
                }

                if (hasTempoData == false)
                {
                    // Also reached when no sidecar exists or an old-format file gave no plays.
                    var newPlay = await Task.Run(() => LoadFileAsSinglePlay(fileName));
                    results.Add(newPlay);

                    // The fallback play is saved only when no load failed; after a failure
                    // SavePlaylist is skipped, so the sidecar that could not be read is not
                    // written over.
                    if (newPlay != null && !tempoDataFailed)
                    {
                        SavePlaylist(results);
                    }
                }

                //For multi-file and renamed files, we need to double check the name and correct the paths where applicable.
                bool shouldRenumber = false;
                // Every view of every play is pointed at fileName, whatever source the sidecar
                // stored. Any play without a name triggers a full renumber, which also renames
                // plays that had names.
                foreach (var play in results)
                {
                    if (play.PlayName == null)
                    {
                        shouldRenumber = true;
                    }
                    foreach (var clip in play.Views)
                    {
                        //Update and normalize all of the file paths from their lax format to the coorect file path
                        clip.Source = fileName;
                    }
                }
                if (shouldRenumber)
                {
                    results = RenameAndRenumberPlays(results);
                }

                return results;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Streaming reader for the older frame-number sidecar. A PlayNumber property starts a new
        /// play, so it must come before that play's PlayName, Views and PlayData. A play is added
        /// only when its PlayData object closes, so one without PlayData is not returned. Each view
        /// is converted using its source's frame rate.
        /// </summary>
        public static List<Play> LoadTempoFrameNumberFile(string json, string tempoPath)
        {
            List<Play> results = new List<Play>();
            try
            {

                using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
                {
                    Play p = null;
                    // One StreamInfo per distinct source path, so each media file is probed once
                    // however many views use it.
                    Dictionary<string, Core.MediaInfo.StreamInfo> streamDictionary = new Dictionary<string, Core.MediaInfo.StreamInfo>();
                    while (reader.Read())
                    {

                        //We should make sure we're looking at the tokentype we want to see
                        if (reader.TokenType == JsonToken.PropertyName && reader.Value.ToString() == "PlayNumber")
                        {
                            p = new Play();

                            // ReadAsString moves to the value token and gives it as text, which
                            // Convert.ToInt32 then parses.
                            p.PlayNumber = Convert.ToInt32(reader.ReadAsString());
                        }
                        if (reader.TokenType == JsonToken.PropertyName && reader.Value.ToString() == "PlayName")
                        {
                            p.PlayName = reader.ReadAsString();
                        }
                        if (reader.TokenType == JsonToken.PropertyName && reader.Value.ToString() == "Views")
                        {

                            MediaObjectLegacy mtTemp = null;

                            //Go through all the clips and build a dictionary of all the files in the .tempo file
                            while (reader.Read())
                            {
                                if (reader.TokenType == JsonToken.StartObject)
                                {
                                    // A StartObject inside the Views array begins a new view,
                                    // whose fields fill in as their properties arrive.
                                    mtTemp = new MediaObjectLegacy();

                                }

                                if (reader.TokenType == JsonToken.PropertyName && reader.Value.ToString() == "Source")
                                {
                                    // The stored path is resolved against the sidecar's folder; if
                                    // the media cannot be found that call throws and the whole
                                    // load fails.
                                    mtTemp.Source = GetCrossPlatFormFilePath(reader.ReadAsString(), tempoPath);
                                }

                                if (reader.TokenType == JsonToken.PropertyName && reader.Value.ToString() == "StartPosition")
                                {
                                    mtTemp.StartPosition = Convert.ToInt32(reader.ReadAsString());
                                }

                                if (reader.TokenType == JsonToken.PropertyName && reader.Value.ToString() == "Camera")
                                {
                                    mtTemp.Camera = reader.ReadAsString();
                                }

                                if (reader.TokenType == JsonToken.PropertyName && reader.Value.ToString() == "Duration")
                                {
                                    int dur = Convert.ToInt32(reader.ReadAsString());
                                    // A stored Duration of 0 is replaced by the frame count read
                                    // from the media file; Source must therefore come before
                                    // Duration within the view.
                                    if (dur == 0)
                                    {
                                        //Try to look the file up on disk
                                        if (File.Exists(mtTemp.Source))
                                        {
                                            dur = Core.MediaInfo.MediaInfo.GetFrameCount(mtTemp.Source);
                                        }
                                        else
                                        {
                                            throw new Exception($"Unable to find the file {mtTemp.Source} to get duration.");
                                        }
                                    }
                                    mtTemp.Duration = dur;
                                }

                                if (reader.TokenType == JsonToken.EndObject)
                                {
                                    if(!streamDictionary.ContainsKey(mtTemp.Source))
                                    {
                                        streamDictionary.Add(mtTemp.Source, new Core.MediaInfo.StreamInfo(mtTemp.Source));
                                    }
                                    // The legacy view becomes a TempoMediaObject built with the
                                    // source's frame-rate numerator and denominator.
                                    p.Views.Add(mtTemp.ConvertToTempoMediaObject(mtTemp.Source, streamDictionary[mtTemp.Source].VideoStream.FrameRate_Num, streamDictionary[mtTemp.Source].VideoStream.FrameRate_Den));

                                }

                                // The end of the Views array hands control back to the play-level
                                // scan.
                                if (reader.TokenType == JsonToken.EndArray)
                                {

                                    break;
                                }




                            }
                        }

                        if (reader.TokenType == JsonToken.PropertyName && reader.Value.ToString() == "PlayData")
                        {
                            while (reader.Read())
                            {
                                // Each property inside PlayData becomes one entry: the key, then
                                // the raw value of the token that follows it.
                                if (reader.TokenType == JsonToken.PropertyName)
                                {
                                    string key = reader.Value.ToString();
                                    reader.Read();
                                    p.PlayData.Add(key, reader.Value);
                                }

                                // The first EndObject after PlayData completes the play, which
                                // only now enters results.
                                if (reader.TokenType == JsonToken.EndObject)
                                {
                                    results.Add(p);
                                    break;
                                }

                            }
                        }

                    }
                    return results;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same streaming walk and rules as LoadTempoFrameNumberFile (PlayNumber first, play added
        /// when PlayData closes), but views hold InPoint and OutPoint as numbers and are added
        /// without probing any media file.
        /// </summary>
        public static List<Play> LoadTempoTimecodeFile(string json, string tempoPath)
        {
            List<Play> results = new List<Play>();
            try
            {
                
                using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
                {
                    Play p = null;
                    while (reader.Read())
                    {

                        //We should make sure we're looking at the tokentype we want to see
                        if (reader.TokenType == JsonToken.PropertyName && reader.Value.ToString() == "PlayNumber")
                        {
                            p = new Play();

                            p.PlayNumber = Convert.ToInt32(reader.ReadAsString());
                        }
                        if (reader.TokenType == JsonToken.PropertyName && reader.Value.ToString() == "PlayName")
                        {
                            p.PlayName = reader.ReadAsString();
                        }
                        if (reader.TokenType == JsonToken.PropertyName && reader.Value.ToString() == "Views")
                        {

                            TempoMediaObject mtTemp = null;

                            //Go through all the clips and build a dictionary of all the files in the .tempo file
                            while (reader.Read())
                            {
                                if (reader.TokenType == JsonToken.StartObject)
                                {
                                    mtTemp = new TempoMediaObject(null);

                                }

                                if (reader.TokenType == JsonToken.PropertyName && reader.Value.ToString() == "Source")
                                {
                                    mtTemp.Source = GetCrossPlatFormFilePath(reader.ReadAsString(), tempoPath);
                                }

                                if (reader.TokenType == JsonToken.PropertyName && reader.Value.ToString() == "InPoint")
                                {
                                    // Parsed with the invariant culture, so a stored 12.5 reads as
                                    // 12.5 on any machine locale; OutPoint below is read the same
                                    // way.
                                    mtTemp.InPoint = Convert.ToDouble(reader.ReadAsString(), CultureInfo.InvariantCulture);
                                }

                                if (reader.TokenType == JsonToken.PropertyName && reader.Value.ToString() == "Camera")
                                {
                                    mtTemp.Camera = reader.ReadAsString();
                                }

                                if (reader.TokenType == JsonToken.PropertyName && reader.Value.ToString() == "OutPoint")
                                {
                                    mtTemp.OutPoint = Convert.ToDouble(reader.ReadAsString(), CultureInfo.InvariantCulture);
                                }

                                // A view is added as its object closes; no stream info or frame
                                // rate is needed in this format.
                                if (reader.TokenType == JsonToken.EndObject)
                                {
                                    p.Views.Add(mtTemp);
                                }

                                if (reader.TokenType == JsonToken.EndArray)
                                {

                                    break;
                                }




                            }
                        }

                        if (reader.TokenType == JsonToken.PropertyName && reader.Value.ToString() == "PlayData")
                        {
                            while (reader.Read())
                            {
                                if (reader.TokenType == JsonToken.PropertyName)
                                {
                                    string key = reader.Value.ToString();
                                    reader.Read();
                                    p.PlayData.Add(key, reader.Value);
                                }

                                if (reader.TokenType == JsonToken.EndObject)
                                {
                                    results.Add(p);
                                    break;
                                }

                            }
                        }

                    }
                    return results;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Finds where the media named in a sidecar lives now, looking only next to the sidecar at
        /// fallBackPath.
        /// </summary>
        public static string GetCrossPlatFormFilePath(string inputPath, string fallBackPath)
        {
            try
            {
                Uri currentUri;
                try
                {
                    currentUri = new Uri(inputPath);
                }
                catch (Exception)
                {
                    currentUri = new Uri("file://" + inputPath);
                }
                
                string fileName = Uri.UnescapeDataString(currentUri.Segments.Last());

                //Determine if the current instance has the file in the same folder
                var pathToTest = Path.Combine(Path.GetDirectoryName(fallBackPath), fileName);

                // First choice: that file name inside the sidecar's folder.
                if (File.Exists(pathToTest))
                {
                    return pathToTest;
                }
                else
                {
                    // Second choice: the sidecar's own path with the media's extension; e.g.
                    // sidecar D:\Lib\clip.tempo and stored name old.mp4 give D:\Lib\clip.mp4,
                    // which covers media renamed together with its sidecar.
                    var pathToTest2 = Path.ChangeExtension(fallBackPath, Path.GetExtension(fileName));
                    //Try a different extension just in case?
                    if (File.Exists(pathToTest2))
                    {
                        return pathToTest2;
                    }
                    else
                    {
                        
                        throw new FileNotFoundException($"Unable to find file {pathToTest}. Move the video file into this folder to correct this error and try again");
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Collects the PlayData keys that have a non-null value in some play but match no
        /// FieldName in currentColumns, each once, in the order first met.
        /// </summary>
        public static List<string> UpdateFields(List<TempoColumn> currentColumns, List<Play> Plays)
        {
            try
            {
                List<string> updatedColumns = new List<string>();
                for (int j = 0; j < Plays.Count; j++)
                {
                    Play p = Plays[j];
                    foreach (var field in p.PlayData)
                    {
                        // The match is case-sensitive, so a key Down counts as new when only a
                        // column down exists.
                        if (!currentColumns.Select(x => x.FieldName).Contains(field.Key) && field.Value != null)
                        {
                            if (!updatedColumns.Contains(field.Key))
                            {
                                updatedColumns.Add(field.Key);
                            }
                        }
                    }
                }
                return updatedColumns;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Uploads the local file as blob cloudPath in the named container and returns the HTTP
        /// reason phrase; a missing local file returns a message string instead of throwing.
        /// </summary>
        public static async Task<string> UploadFile(string containerName, string localFilePath, string cloudPath)
        {
            try
            {
                // Get a reference to the container
                BlobContainerClient container = new BlobContainerClient(StorageConnectionString, containerName);

                //Actually upload the file
                if (File.Exists(localFilePath))
                {
                    using (StreamReader fileStream = new StreamReader(localFilePath))
                    {

                        // BaseStream is the underlying file stream, so the bytes are uploaded as
                        // stored, not decoded as text.
                        return (await container.UploadBlobAsync(cloudPath, fileStream.BaseStream)).GetRawResponse().ReasonPhrase;
                    }
                }
                else
                {
                    return $"The file {localFilePath} no longer exists.";
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Downloads a blob to destination in chunks with progress, first fetching a .tempo sidecar
        /// blob of the same name if one exists; returns false when cancelled.
        /// </summary>
        public static async Task<bool> DownloadCloudFile(string containerName, string cloudPath, string destination, IProgress<ProgressReportEventArgs> progress = null, CancellationToken cancellationToken = new CancellationToken())
        {
            try
            {
                BlobContainerClient container = new BlobContainerClient(StorageConnectionString, containerName);

                BlobClient blobClient = container.GetBlobClient(cloudPath);
                // The sidecar is looked up under the same blob name with the extension swapped.
                BlobClient tempoClient = container.GetBlobClient(System.IO.Path.ChangeExtension(cloudPath, ".tempo"));
                var parentFolder = System.IO.Path.GetDirectoryName(destination);
                if (!System.IO.Directory.Exists(parentFolder))
                {
                    // The parent folder is created so both downloads can write their files.
                    System.IO.Directory.CreateDirectory(parentFolder);
                }
                // Fetched before the media and not tied to the cancellation token or progress.
                if (tempoClient.Exists())
                {
                    await tempoClient.DownloadToAsync(System.IO.Path.ChangeExtension(destination, ".tempo"));
                }

                var downloadVideo = await blobClient.DownloadAsync();
                using (var downloadStream = downloadVideo.Value.Content)
                {
                    using (FileStream file = File.Create(destination))
                    {
                        // 16,384-byte chunks; e.g. a 1,000,000-byte blob takes at least 62 reads,
                        // 61 full ones plus 576 bytes, since a read may return fewer bytes than
                        // asked.
                        byte[] chunk = new byte[16384];
                        int numBytesRead;
                        ProgressReportEventArgs progressreport = new ProgressReportEventArgs() { MaxValue = downloadVideo.Value.ContentLength, Status = "Downloading file from the cloud" };
                        // Runs until the stream's Position reaches ContentLength; cancellation is
                        // checked before each chunk, so a cancel takes effect at the next chunk
                        // boundary.
                        while (downloadStream.Position < downloadVideo.Value.ContentLength)
                        {
                            if (cancellationToken.IsCancellationRequested)
                                break;

                            numBytesRead = await downloadStream.ReadAsync(chunk, 0, chunk.Length);
                            await file.WriteAsync(chunk, 0, numBytesRead);
                            // One event-args object is reused, with CurrentValue set to bytes read
                            // so far against MaxValue, the total length.
                            progressreport.CurrentValue = downloadStream.Position;
                            if (progress != null)
                            {
                                progress.Report(progressreport);
                            }
                        }
                    }
                }
                // On cancellation the partial media file and any downloaded sidecar are deleted
                // and false is returned.
                if (cancellationToken.IsCancellationRequested)
                {
                    if (File.Exists(destination))
                    {
                        File.Delete(destination);
                    }
                    if (File.Exists(System.IO.Path.ChangeExtension(destination, ".tempo")))
                    {
                        File.Delete(System.IO.Path.ChangeExtension(destination, ".tempo"));
                    }
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Reads the saved column list from tempocolumns.json in the settings folder, dropping any
        /// column whose FieldName is name in any letter case; a missing file throws
        /// FileNotFoundException instead of falling back to the defaults.
        /// </summary>
        public static List<TempoColumn> LoadColumns()
        {
            try
            {
                List<TempoColumn> columns = new List<TempoColumn>();
                var columnConfigFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(TempoSettings.SettingsPath), "tempocolumns.json");
                if (System.IO.File.Exists(columnConfigFile))
                {
                    string json = System.IO.File.ReadAllText(columnConfigFile);
                    var allColumns = Newtonsoft.Json.JsonConvert.DeserializeObject<List<TempoColumn>>(json);
                    foreach (var col in allColumns)
                    {
                        if (col.FieldName.ToLower() != "name")
                        {
                            columns.Add(col);
                        }
                    }
                    return new List<TempoColumn>(columns);
                }
                else
                {
                    throw new FileNotFoundException("The columns file could not be found.");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Built-in set of 18 columns in fixed order, with the fourth argument running from 1 to
        /// 18.
        /// </summary>
        public static List<TempoColumn> LoadDefaultColumns()
        {
            try
            {
                List<TempoColumn> columns = new List<TempoColumn>()
                {
                    new TempoColumn("Down", UnboundColumnType.Integer,true,1),
                    new TempoColumn("Distance", UnboundColumnType.Integer,true,2),
                    new TempoColumn("FPOS", UnboundColumnType.Integer,true,3),
                    new TempoColumn("Hash", UnboundColumnType.String,true,4),
                    new TempoColumn("R/P", UnboundColumnType.String,true,5),
                    new TempoColumn("Gain", UnboundColumnType.Integer,true,6),
                    new TempoColumn("PResult", UnboundColumnType.String,true,7),
                    new TempoColumn("DefCall", UnboundColumnType.String,true,8),
                    new TempoColumn("Front", UnboundColumnType.String,true,9),
                    new TempoColumn("Blitz", UnboundColumnType.String,true,10),
                    new TempoColumn("Coverage", UnboundColumnType.String,true,11),
                    new TempoColumn("OffPlay", UnboundColumnType.String,true,12),
                    new TempoColumn("Formation", UnboundColumnType.String,true,13),
                    new TempoColumn("Motion", UnboundColumnType.String,true,14),
                    new TempoColumn("PlayConcept", UnboundColumnType.String,true,15),
                    new TempoColumn("Op Time", UnboundColumnType.Decimal,true,16),
                    new TempoColumn("Hang Time", UnboundColumnType.Decimal,true,17),
                    new TempoColumn("Comments", UnboundColumnType.String,true,18)
                };
                return columns;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes the columns as JSON to tempocolumns.json beside the settings file, the path
        /// LoadColumns reads; a null or empty list writes nothing, so the saved file is never
        /// replaced by an empty one.
        /// </summary>
        public static void SaveFields(List<TempoColumn> PlaylistColumns)
        {
            try
            {
                if (PlaylistColumns != null && PlaylistColumns.Any())
                {
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(PlaylistColumns);
                    var columnConfigFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(TempoSettings.SettingsPath), "tempocolumns.json");
                    // The settings folder is created when missing, so the first save succeeds.
                    if (!Directory.Exists(System.IO.Path.GetDirectoryName(columnConfigFile)))
                    {
                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(TempoSettings.SettingsPath));
                    }

                    System.IO.File.WriteAllText(columnConfigFile, json);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Three fixed columns, each hidden from the column chooser and made read-only by the loop
        /// below.
        /// </summary>
        public static List<TempoColumn> LoadCreateEventsColumns()
        {
            try
            {
                List<TempoColumn> columns = new List<TempoColumn>();
                columns.Add(new TempoColumn("StartPosition", UnboundColumnType.String, true,1));
                columns.Add(new TempoColumn("MarkOut", UnboundColumnType.String, true,2));
                columns.Add(new TempoColumn("Duration", UnboundColumnType.String, true,3));
                foreach (TempoColumn tc in columns)
                {
                    tc.ShowInColumnChooser = false;
                    tc.AllowEditing = false;
                }
                return columns;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Makes a String column for each play field missing from existingColumnNames, ignoring
        /// case; e.g. fields Down, down, Notes against existing DOWN yield one column, Notes.
        /// </summary>
        public static List<TempoColumn> GetUndefinedColumns(IEnumerable<string> playFields, IEnumerable<string> existingColumnNames)
        {
            try
            {
                List<TempoColumn> results = new List<TempoColumn>();
                // Except compares the lowercased names and also drops duplicates, so each missing
                // field yields one column.
                foreach (var item in playFields.Select(x => x.ToLower()).Except(existingColumnNames.Select(x => x.ToLower())))
                {
                    // The column takes the casing of the first play field that matches, with the
                    // same fixed arguments every time.
                    results.Add(new TempoColumn(playFields.FirstOrDefault(x => x.ToLower() == item), UnboundColumnType.String, true, -1, true, true));
                }
                return results;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Groups shared files by the first two characters of the id; e.g. id ab12cd34-… with
        /// extension .mp4 gives ab\ab12cd34-….mp4, using the platform's separator.
        /// </summary>
        public static string GetSharedFilePath(Guid id, string extension)
        {
            try
            {
                return Path.Combine(id.ToString().Substring(0, 2), id.ToString() + extension);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static Tuple<string, string> GetCloudContainer(string cloudPath)
        {
            try
            {
                //Convert Cloudpath
                //<container>//<subfolder 1> // (sub folder n) // filename
                //to
                // containername = container
                // path = subfolder1 / subfolder n / filename

                string container = cloudPath.Substring(0, cloudPath.IndexOf("\\", 0));

                // The container is the text before the first backslash and the path is everything
                // after it; e.g. lib\sub\clip.mp4 gives (lib, sub\clip.mp4). Input with no
                // backslash makes IndexOf return -1 and Substring throw.
                string path = cloudPath.Substring(container.Length + 1);
                return new Tuple<string, string>(container, path);
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        /// <summary>
        /// Lists every folder below path, depth first, each followed directly by its own
        /// descendants and linked to its parent by id; files are not listed here.
        /// </summary>
        private static List<DisplayItem> GetChildrenFromFileSystem(string path, Guid parentId)
        {
            List<DisplayItem> resultsList = new List<DisplayItem>();
            try
            {
                //Get all files and folders of the given path searchpattern can be changed to filter out type
                string[] directories;

                // A path that is not on disk yields an empty list.
                if (!System.IO.Directory.Exists(path))
                {
                    //Loaded from cloud.
                    return resultsList;
                }
                else
                {
                    directories = Directory.GetDirectories(path, "*", SearchOption.TopDirectoryOnly);

                }


                foreach (string folder in directories)
                {
                    ObjectType FileType;
                    string zipName = null;


                    //Check if it is a zip file
                    if (File.Exists(Path.Combine(folder, "~" + Path.GetFileName(folder) + ".tempo".ToLower())))
                    {
                        // A folder holding ~<foldername>.tempo, the master file name SavePlaylist
                        // writes for compilation plays, is shown as one file item named after the
                        // folder.
                        FileType = ObjectType.File;
                        zipName = Path.GetFileName(folder);
                    }
                    else
                    {
                        FileType = ObjectType.Folder;
                    }

                    DisplayItem di = new DisplayItem(Guid.NewGuid(), parentId, folder, FileType);

                    if (zipName != null)
                    {
                        di.Name = zipName;
                        di.IsZip = true;
                    }

                    resultsList.Add(di);

                    // Recursion continues into IsZip folders too, so their subfolders still appear
                    // in the list.
                    resultsList.AddRange(GetChildrenFromFileSystem(folder, di.Id));

                }
                return resultsList;
            }

            catch (Exception)
            {
                // Any error at this level, such as an unreadable folder, returns what this level
                // gathered so far; deeper calls catch their own errors the same way.
                return resultsList;
            }
        }

        /// <summary>
        /// Both paths are made absolute, which resolves .. segments, and the folder gets exactly
        /// one trailing separator, so a sibling like C:\Data\lib2 does not pass as inside
        /// C:\Data\lib.
        /// </summary>
        private static bool IsPathInsideFolder(string path, string folder)
        {
            var fullPath = Path.GetFullPath(path);
            var fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The comparison ignores case, so paths that differ only in letter case still count as
            // inside.
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Takes an extension with its leading dot, as FileInfo.Extension and Path.GetExtension
        /// give it, and matches 13 video extensions ignoring case; null, empty or any other value
        /// gives false.
        /// </summary>
        private static bool IsSupportedFile(string extension)
        {
            try
            {
                if (extension == null || extension == "")
                {
                    return false;
                }
                else
                {
                    switch (extension.ToLower())
                    {
                        case ".vob":
                        case ".wmv":
                        case ".mp4":
                        case ".mpeg":
                        case ".mpg":
                        case ".avi":
                        case ".mkv":
                        case ".mxf":
                        case ".mov":
                        case ".mts":
                        case ".m4v":
                        case ".ts":
                        case ".mod":
                            {
                                return true;
                            }
                        default:
                            {
                                return false;
                            }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
