namespace Common.Models
{
    /// <summary>
    /// Ordered: the code compares levels, and each level grants what the lower ones do.
    /// None stays the default; a sign-in at None or below is no login.
    /// </summary>
    public enum UserLevel
    {
        NeedsToBeVerified = -1,
        None,
        AlmostUser,
        User,
        Admin
    }

    public enum Feature
    {
        SOFTWARE,
        ORDERS
    }

    public enum RegisterResult
    {
        Successful,
        Error,
        UserNameExists
    }

    public enum SoftwareState
    {
        None,
        Pending,
        Downloading,
        CheckDownloadedFile,
        Installing,
        Finalize,
        RemoveSetupFiles,
        Installed,
        Error,
        UnInstalling,
        Uninstalled
    }

    public enum InstallResult
    {
        Ok,
        Cancelled,
        Error,
        ErrorNotSupportedProtocoll,
        ErrorDownloadedFileHasZeroBytes,
        ErrorDownloadFileCorrupted
    }
}
