namespace ValraDor.Modules
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Text.Json;

    /// <summary>
    /// A Nordic nRF Connect DFU package: the init packet and the firmware image. Only the application
    /// image of a package is read.
    /// </summary>
    public sealed class DfuPackage
    {
        private DfuPackage(byte[] initPacket, byte[] firmware, string firmwareName)
        {
            this.InitPacket = initPacket;
            this.Firmware = firmware;
            this.FirmwareName = firmwareName;
        }

        /// <summary>Gets the init packet (the <c>.dat</c>) the bootloader validates the image against.</summary>
        public byte[] InitPacket { get; }

        /// <summary>Gets the firmware image (the <c>.bin</c>).</summary>
        public byte[] Firmware { get; }

        /// <summary>Gets the name of the file the firmware was taken from, for display.</summary>
        public string FirmwareName { get; }

        /// <summary>Gets the firmware image size in bytes.</summary>
        public int FirmwareSize => this.Firmware.Length;

        /// <summary>
        /// Reads a DFU package from disk. Never throws: a missing file, a ZIP without the DFU manifest,
        /// a package with no application image, and a truncated or corrupt ZIP all come back as an error the
        /// caller can show, rather than as an exception part way through a flash.
        /// </summary>
        /// <param name="path">The path of the <c>.zip</c>.</param>
        /// <returns>The package and <see cref="DfuLoadError.None"/>, or no package and why it is unusable.</returns>
        public static (DfuPackage? Package, DfuLoadError Error) Load(string path)
        {
            // A blank path is caught here so it reports NotFound instead of reaching ZipFile as an
            // argument exception and coming back Malformed.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return (null, DfuLoadError.NotFound);
            }

            // Everything from opening the archive onward sits in one try, so a read failure part
            // way through any entry still comes back as an error value, keeping the never-throws
            // promise.
            try
            {
                using ZipArchive archive = ZipFile.OpenRead(path);
                // The manifest is what marks the ZIP as a DFU package; an ordinary ZIP without one
                // is told apart from a broken archive.
                ZipArchiveEntry? manifestEntry = FindEntry(archive, "manifest.json");
                if (manifestEntry == null)
                {
                    return (null, DfuLoadError.NoManifest);
                }

                // False here means the manifest was not JSON; a readable manifest without an
                // application still returns true and is caught just below.
                if (!TryReadManifest(manifestEntry, out string? binFile, out string? datFile))
                {
                    return (null, DfuLoadError.Malformed);
                }

                /* An application may sit alongside a bootloader and a soft device; only the application is wanted.
                 */
                if (binFile == null || datFile == null)
                {
                    return (null, DfuLoadError.NoApplication);
                }

                // Lookup is by bare file name, so if two entries in different folders share a
                // name, the first in archive order wins.
                ZipArchiveEntry? firmwareEntry = FindEntry(archive, binFile);
                ZipArchiveEntry? initPacketEntry = FindEntry(archive, datFile);
                if (firmwareEntry == null || initPacketEntry == null)
                {
                    return (null, DfuLoadError.MissingFiles);
                }

                byte[] firmware = ReadAll(firmwareEntry);
                byte[] initPacket = ReadAll(initPacketEntry);
                // An entry that exists but is empty is treated the same as a missing one, since
                // the bootloader cannot use a zero-length image or init packet.
                if (firmware.Length == 0 || initPacket.Length == 0)
                {
                    return (null, DfuLoadError.MissingFiles);
                }

                // The manifest's bin_file name is kept for display, not the entry's full path
                // inside the ZIP.
                return (new DfuPackage(initPacket, firmware, binFile), DfuLoadError.None);
            }
            catch (InvalidDataException)
            {
                // ZipFile raises InvalidDataException for a file that is not a ZIP or whose
                // central directory is corrupt, so that case gets its own error.
                return (null, DfuLoadError.NotAZip);
            }
            catch (Exception)
            {
                // Any other failure, such as an I/O error or a damaged entry, is folded into
                // Malformed rather than escaping.
                return (null, DfuLoadError.Malformed);
            }
        }

        /// <summary>
        /// Finds a ZIP entry by file name rather than full path, since Nordic packages sometimes nest the
        /// files under a directory. The manifest's <c>bin_file</c> is a bare name, the same way.
        /// </summary>
        /// <param name="archive">The archive to search.</param>
        /// <param name="name">The file name to find, compared case-insensitively.</param>
        /// <returns>The entry, or <see langword="null"/> when the archive does not contain that file.</returns>
        private static ZipArchiveEntry? FindEntry(ZipArchive archive, string name)
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // Entry.Name is the last path segment, which is what lets nested folders match a
                // bare manifest name.
                if (string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return entry;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the application image file names out of the manifest. Leaves a file <see langword="null"/>
        /// when there is no application image at all, so the caller can report that specifically.
        /// </summary>
        /// <param name="entry">The manifest entry to read.</param>
        /// <param name="binFile">Gets the application image's file name, or <see langword="null"/> if there is none.</param>
        /// <param name="datFile">Gets the application init packet's file name, or <see langword="null"/> if there is none.</param>
        /// <returns><see langword="true"/> when the manifest was readable; <see langword="false"/> when it was not JSON.</returns>
        private static bool TryReadManifest(ZipArchiveEntry entry, out string? binFile, out string? datFile)
        {
            binFile = null;
            datFile = null;

            try
            {
                using Stream stream = entry.Open();
                using JsonDocument document = JsonDocument.Parse(stream);
                // A missing manifest or application object leaves both names null, which the
                // caller reports as NoApplication rather than as malformed.
                if (document.RootElement.TryGetProperty("manifest", out JsonElement manifest) &&
                    manifest.TryGetProperty("application", out JsonElement application))
                {
                    if (application.TryGetProperty("bin_file", out JsonElement binElement))
                    {
                        // GetString throws InvalidOperationException for a non-string value; that
                        // escapes this catch and Load reports it as Malformed.
                        binFile = binElement.GetString();
                    }

                    if (application.TryGetProperty("dat_file", out JsonElement datElement))
                    {
                        datFile = datElement.GetString();
                    }
                }

                return true;
            }
            catch (JsonException)
            {
                // Only JSON syntax errors are caught here; other exceptions propagate to Load's
                // general handler.
                return false;
            }
        }

        /// <summary>
        /// Reads the whole entry into memory; the result is empty for a zero-length entry.
        /// </summary>
        private static byte[] ReadAll(ZipArchiveEntry entry)
        {
            using Stream stream = entry.Open();
            using MemoryStream buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
    }
}
