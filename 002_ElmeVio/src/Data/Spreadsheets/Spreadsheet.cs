/*
 * Wraps a spreadsheet file, an Open Packaging Conventions package holding the sheet's JSON in one
 * part and images as base64 text in other parts, behind a temporary staging copy. Each constructor
 * creates a staging temp file: opening an existing file copies it in, while the other two write a
 * fresh package holding a data model's JSON. SetJson and SetImage change only staging, and Save or
 * SaveAs copies the whole staging file over SavePath and clears IsNew. JSON is always read from
 * staging, but images are read from staging while IsNew and from the saved file after that.
 * Dispose deletes the staging file.
 */
namespace ElmeVio.Data.Spreadsheets
{
    using System.IO;
    using System.IO.Packaging;
    using System.Text;
    using System.Text.Json;

    public class Spreadsheet : IDisposable
    {
        public const string FileExtension = ".mcss";
        /// <summary>
        /// CreatePartUri turns this into "/spreadsheet.json"; GetStoredImageNames trims the slash
        /// so it can compare part names against this value.
        /// </summary>
        private const string SpreadsheetPartUri = "spreadsheet.json";
        /// <summary>
        /// True for sheets built from a model or empty, false for opened files and after any
        /// successful Save; it decides which file the image readers open.
        /// </summary>
        public bool IsNew { get; private set; }
        public string SavePath { get; private set; } = string.Empty;
        /// <summary>
        /// Temp file that every write goes to; it belongs to this instance and is removed in
        /// Dispose.
        /// </summary>
        private string stagingPath = string.Empty;

        public Spreadsheet(string path)
        {
            // The check runs before any temp file exists, so a missing path leaves nothing behind.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The specified spreadsheet file was not found.", path);
            }

            SavePath = path;
            // GetTempFileName already creates an empty file, which is why the copy below must
            // overwrite.
            stagingPath = Path.GetTempFileName();
            // Opening a file copies it straight into staging, so later edits never touch the
            // original until Save. A copy that fails takes its staging file with it.
            try
            {
                CopyFileWithRetry(SavePath, stagingPath);
            }
            catch
            {
                File.Delete(stagingPath);
                throw;
            }
        }

        /// <summary>
        /// With the default of 3, a locked file is tried at once, again after 100 ms and again
        /// after 200 ms; if the third try fails the filter is false, so the exception reaches the
        /// caller. Other exception types escape on the first try.
        /// </summary>
        private static void CopyFileWithRetry(string sourcePath, string destinationPath, int maxRetries = 3)
        {
            var delay = TimeSpan.FromMilliseconds(100);
            for (var attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    File.Copy(sourcePath, destinationPath, overwrite: true);
                    return;
                }
                catch (Exception ex) when (IsRetryableException(ex) && attempt < maxRetries)
                {
                    Thread.Sleep(delay);
                    delay = TimeSpan.FromMilliseconds(delay.TotalMilliseconds * 2);
                }
            }

            File.Copy(sourcePath, destinationPath, overwrite: true);
        }

        private static bool IsRetryableException(Exception ex)
        {
            // Only I/O and access errors are treated as worth retrying.
            return ex is IOException || ex is UnauthorizedAccessException;
        }

        /// <summary>
        /// SavePath stays empty here, so Save throws until SaveAs supplies a path.
        /// </summary>
        public Spreadsheet(SpreadsheetDataModel dataModel)
        {
            IsNew = true;
            stagingPath = Path.GetTempFileName();
            // FileMode.Create replaces the empty temp file with a new package whose only part is
            // the model's JSON.
            using (var package = Package.Open(stagingPath, FileMode.Create))
            {
                var partUri = PackUriHelper.CreatePartUri(new Uri(SpreadsheetPartUri, UriKind.Relative));
                using (var writer = new StreamWriter(package.CreatePart(partUri, "application/json").GetStream()))
                {
                    writer.Write(dataModel.ToJson());
                }
            }
        }

        /// <summary>
        /// Same as the model constructor, but writes the JSON of a default, empty
        /// SpreadsheetDataModel.
        /// </summary>
        public Spreadsheet()
        {
            IsNew = true;
            stagingPath = Path.GetTempFileName();
            using (var package = Package.Open(stagingPath, FileMode.Create))
            {
                var partUri = PackUriHelper.CreatePartUri(new Uri(SpreadsheetPartUri, UriKind.Relative));
                using (var writer = new StreamWriter(package.CreatePart(partUri, "application/json").GetStream()))
                {
                    writer.Write(new SpreadsheetDataModel().ToJson());
                }
            }
        }

        /// <summary>
        /// Removes only the staging copy; the saved file is left as is and unsaved edits are lost.
        /// </summary>
        public void Dispose()
        {
            if (File.Exists(stagingPath))
            {
                File.Delete(stagingPath);
            }
        }

        /// <summary>
        /// SavePath is assigned before Save runs, so it keeps the new value even if the copy then
        /// throws.
        /// </summary>
        public void SaveAs(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new Exception("Cannot save spreadsheet: invalid path string");
            }

            SavePath = path;
            Save();
        }

        public void Save()
        {
            if (string.IsNullOrWhiteSpace(SavePath))
            {
                throw new Exception("Cannot save spreadsheet: invalid SavePath string");
            }

            // The whole staging package overwrites the target; staging is kept, so later edits
            // continue on it.
            File.Copy(stagingPath, SavePath, overwrite: true);
            IsNew = false;
        }

        /// <summary>
        /// The JSON text is not checked. CreatePart fails when the part already exists, so any old
        /// part is deleted first.
        /// </summary>
        public void SetJson(string json)
        {
            using (var package = Package.Open(stagingPath, FileMode.Open, FileAccess.ReadWrite))
            {
                var partUri = PackUriHelper.CreatePartUri(new Uri(SpreadsheetPartUri, UriKind.Relative));
                if (package.PartExists(partUri))
                {
                    package.DeletePart(partUri);
                }
                using (var writer = new StreamWriter(package.CreatePart(partUri, "application/json").GetStream()))
                {
                    writer.Write(json);
                }
            }
        }

        public string GetJson()
        {
            // An opened or saved sheet requires its saved file to still exist, although the JSON
            // itself is read from staging.
            if (!IsNew)
            {
                if (string.IsNullOrWhiteSpace(SavePath) || !File.Exists(SavePath))
                {
                    throw new FileNotFoundException("The specified spreadsheet file was not found.", SavePath);
                }
            }
            using (var package = Package.Open(stagingPath, FileMode.Open, FileAccess.Read))
            {
                var partUri = PackUriHelper.CreatePartUri(new Uri(SpreadsheetPartUri, UriKind.Relative));
                // A package without the JSON part is reported as InvalidDataException rather than
                // returning empty text.
                if (!package.PartExists(partUri))
                {
                    throw new InvalidDataException("The specified file does not contain a valid spreadsheet.");
                }
                using (StreamReader reader = new StreamReader(package.GetPart(partUri).GetStream()))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public SpreadsheetDataModel GetDataModel()
        {
            var json = GetJson();
            // Default options are case-sensitive, but the JsonPropertyName names match what ToJson
            // writes; a stored literal null yields an empty model.
            return JsonSerializer.Deserialize<SpreadsheetDataModel>(json) ?? new SpreadsheetDataModel();
        }

        public SpreadsheetLayout GetLayout()
        {
            var dataModel = GetDataModel();
            // Path is empty for a sheet never saved; the column and title maps are copied into new
            // dictionaries.
            return new SpreadsheetLayout
            {
                Path = SavePath,
                Columns = new Dictionary<string, string>(dataModel.Columns),
                Titles = new Dictionary<string, string>(dataModel.Titles)
            };
        }

        public string[] GetStoredImageNames()
        {
            // Every part except the JSON one counts as an image; a part "/logo" is returned as
            // "logo".
            using (var package = Package.Open(IsNew ? stagingPath : SavePath, FileMode.Open, FileAccess.Read))
            {
                return package.GetParts()
                    .Select(part => part.Uri.ToString().TrimStart('/'))
                    .Where(name => name != SpreadsheetPartUri)
                    .ToArray();
            }
        }

        public string GetImage(string name)
        {
            if (!IsNew)
            {
                if (string.IsNullOrWhiteSpace(SavePath) || !File.Exists(SavePath))
                {
                    throw new FileNotFoundException("The specified spreadsheet file was not found.", SavePath);
                }
            }
            // While IsNew the staging file is read, otherwise the saved file, so images set with
            // SetImage on an opened sheet appear here only after Save.
            using (var package = Package.Open(IsNew ? stagingPath : SavePath, FileMode.Open, FileAccess.Read))
            {
                var partUri = PackUriHelper.CreatePartUri(new Uri(name, UriKind.Relative));
                if (package.PartExists(partUri))
                {
                    using (var reader = new StreamReader(package.GetPart(partUri).GetStream(FileMode.Open, FileAccess.Read)))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            // A name with no matching part yields an empty string instead of an exception.
            return string.Empty;
        }

        /// <summary>
        /// Writes the base64 text as a text/plain part in staging, replacing any image of the same
        /// name.
        /// </summary>
        public void SetImage(string name, string base64)
        {
            // Stage the image to the temp dir
            using (var package = Package.Open(stagingPath, FileMode.Open, FileAccess.ReadWrite))
            {
                var partUri = PackUriHelper.CreatePartUri(new Uri(name, UriKind.Relative));
                if (package.PartExists(partUri))
                {
                    package.DeletePart(partUri);
                }
                using (var stream = package.CreatePart(partUri, "text/plain").GetStream(FileMode.Create))
                {
                    using (var writer = new StreamWriter(stream, Encoding.UTF8))
                    {
                        writer.Write(base64);
                    }
                }
            }
        }

        public void CopyImagesFrom(Spreadsheet other)
        {
            // Copy every image from `other` into this spreadsheet's staging file
            foreach (var name in other.GetStoredImageNames())
            {
                // The other sheet reads from its own staging or saved file according to its IsNew,
                // and a same-named image here is replaced.
                var content = other.GetImage(name);
                SetImage(name, content);
            }
        }
    }
}
