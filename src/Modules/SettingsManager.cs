/*
 * Saves settings by writing a temporary file beside the target and swapping it in, loads them
 * back, and moves an unreadable file aside under a timestamped name; saving and loading both use
 * XmlSerializer over Settings.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace ValraDor.Modules;

public class SettingsManager
{
    public void SaveSettings(Settings settings, string filePath)
    {
        XmlSerializer serializer = new(typeof(Settings));

        var directory = Path.GetDirectoryName(filePath);
        if (string.IsNullOrWhiteSpace(directory))
            throw new ArgumentException("Settings path must include a directory.", nameof(filePath));

        Directory.CreateDirectory(directory);

        // The dot-prefixed, GUID-named temp file sits in the target directory, keeping Replace or
        // Move on one volume; CreateNew fails rather than overwrite a clash.
        var tempPath = Path.Combine(directory, $".{Path.GetFileName(filePath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var tempFile = new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.WriteThrough))
            using (var writer = new StreamWriter(tempFile, new UTF8Encoding(false)))
            {
                serializer.Serialize(writer, settings);
                writer.Flush();
                tempFile.Flush(flushToDisk: true);
            }

            // File.Replace needs an existing destination, so a first save falls back to Move; the
            // null argument keeps no backup of the old file.
            if (File.Exists(filePath))
            {
                File.Replace(tempPath, filePath, null);
            }
            else
            {
                File.Move(tempPath, filePath);
            }
        }
        finally
        {
            // After a successful swap the temp file is gone; this only removes it when
            // serialization or the swap threw.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    public Settings LoadSettings(string filePath)
    {
        XmlSerializer serializer = new(typeof(Settings));
        using StreamReader reader = new(filePath);
        // Malformed XML throws from Deserialize; a result that is not Settings becomes
        // InvalidDataException.
        return serializer.Deserialize(reader) as Settings
               ?? throw new InvalidDataException("Settings file does not contain settings data.");
    }

    public string BackupUnreadableSettings(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Settings file does not exist.", filePath);
        }

        var directory = Path.GetDirectoryName(filePath)
                        ?? throw new ArgumentException("Settings path must include a directory.", nameof(filePath));
        var fileName = Path.GetFileNameWithoutExtension(filePath);
        var extension = Path.GetExtension(filePath);
        // For settings.xml the file becomes settings.<UTC timestamp to milliseconds>.corrupt.xml
        // in the same folder, freeing the original path.
        var backupPath = Path.Combine(
            directory,
            $"{fileName}.{DateTime.UtcNow:yyyyMMddHHmmssfff}.corrupt{extension}");
        File.Move(filePath, backupPath);
        return backupPath;
    }
}
