namespace PatchScanner
{
    /// <summary>
    /// Scan outcome of one update; the names are stored upper-cased ("READY", "INSTALLED", ...).
    /// </summary>
    public enum PatchStatus
    {
        Unknown = 0,
        Ready,
        NotReady,
        Installed,
        PartiallyInstalled,
        FileMissing,
        PrerequisiteFileMissing
    }

    /// <summary>
    /// Properties/@UpdateType of a definition file; a file without the attribute is Software.
    /// </summary>
    public enum PackageUpdateType
    {
        Software = 0,
        Driver,
        Category,
        Detectoid
    }
}
