namespace DriveSpacer.Models;

/// <summary>
/// Risk level of a cleanup item, from lowest to highest.
/// </summary>
public enum Safety { Safe, Review, Advanced }

/// <summary>
/// What a cleanup item does when run; Info is the only value that deletes nothing.
/// </summary>
public enum CleanAction
{
    /// <summary>Delete everything inside the matched directories.</summary>
    DeleteContents,

    /// <summary>Delete the enumerated files directly.</summary>
    DeletePaths,

    /// <summary>Send specific items to the Recycle Bin.</summary>
    RecycleItems,

    /// <summary>Empty the Recycle Bin.</summary>
    EmptyRecycleBin,

    /// <summary>Run an external elevated process.</summary>
    RunElevated,

    /// <summary>Informational, nothing is deleted.</summary>
    Info,
}
