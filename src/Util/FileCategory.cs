/*
 * File-type categories; TreemapControl makes one cushion brush for each value.
 */
namespace DriveSpacer.Util;

public enum FileCategory
{
    Video,
    Image,
    Audio,
    Archive,
    Document,
    Program,
    Code,
    DiskImage,
    Data,
    System,
    Other,
    SmallFiles,
}
