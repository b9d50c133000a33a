using System.Windows.Media;

namespace DriveSpacer.Util;

/// <summary>
/// Which <see cref="FileCategory"/> a file belongs to, and its name and colour. Nothing here makes
/// a WPF type until a colour or brush is asked for, so the lookups also run where WPF can't load.
/// </summary>
public static class FileCategories
{
    private static readonly Dictionary<string, FileCategory> ByExtension = Build(
        (FileCategory.Video, ".mp4 .mkv .avi .mov .wmv .webm .m4v .flv .mpg .mpeg .m2ts .mts .3gp .vob"),
        (FileCategory.Image, ".jpg .jpeg .png .gif .bmp .tif .tiff .webp .heic .heif .raw .cr2 .nef .arw .dng .psd .svg .ico"),
        (FileCategory.Audio, ".mp3 .wav .flac .aac .ogg .m4a .wma .opus .aiff .mid"),
        (FileCategory.Archive, ".zip .7z .rar .tar .gz .tgz .bz2 .xz .zst .cab"),
        (FileCategory.Document, ".pdf .doc .docx .xls .xlsx .ppt .pptx .odt .ods .odp .rtf .txt .md .epub"),
        (FileCategory.Program, ".exe .dll .msi .msix .msixbundle .appx .appxbundle .com .scr .ocx .jar"),
        (FileCategory.Code, ".cs .c .cpp .h .hpp .py .js .jse .ts .java .go .rs .rb .php .html .css .sh .ps1 .bat .cmd .vbs .vbe .hta .wsf .sln .csproj .ipynb"),
        (FileCategory.DiskImage, ".iso .img .vhd .vhdx .avhdx .vmdk .vdi .qcow2 .dmg .wim .esd"),
        (FileCategory.Data, ".db .sqlite .mdb .accdb .json .xml .csv .yaml .yml .log .dat .bak .pst .ost .bin .pak .sav"),
        (FileCategory.System, ".sys .drv .cpl .cat .mui .inf .manifest .msp .evtx .etl .pf .dmp"));

    private static Dictionary<string, FileCategory> Build(params (FileCategory category, string extensions)[] lists)
    {
        var map = new Dictionary<string, FileCategory>(StringComparer.OrdinalIgnoreCase);
        foreach (var (category, extensions) in lists)
            foreach (var ext in extensions.Split(' ')) map[ext] = category;
        return map;
    }

    /// <summary>The category of a file name.</summary>
    public static FileCategory Of(string fileName) => OfExtension(Path.GetExtension(fileName));

    /// <summary>The category of an extension with its dot, ignoring case; "(none)" and unknown ones are Other.</summary>
    public static FileCategory OfExtension(string extension)
        => ByExtension.TryGetValue(extension, out var category) ? category : FileCategory.Other;

    public static string NameOf(FileCategory category) => category switch
    {
        FileCategory.Video => "Video",
        FileCategory.Image => "Image",
        FileCategory.Audio => "Audio",
        FileCategory.Archive => "Archive",
        FileCategory.Document => "Document",
        FileCategory.Program => "Program",
        FileCategory.Code => "Code",
        FileCategory.DiskImage => "Disk image",
        FileCategory.Data => "Data",
        FileCategory.System => "System",
        FileCategory.SmallFiles => "Small files",
        _ => "Other",
    };

    /// <summary>
    /// Code, DiskImage, Data, Other and SmallFiles are light (the treemap writes dark text on
    /// them); the rest are deep colours under light text.
    /// </summary>
    public static Color ColorOf(FileCategory category) => category switch
    {
        FileCategory.Video => Color.FromRgb(0x7C, 0x3A, 0xED),
        FileCategory.Image => Color.FromRgb(0xDB, 0x27, 0x77),
        FileCategory.Audio => Color.FromRgb(0x08, 0x91, 0xB2),
        FileCategory.Archive => Color.FromRgb(0xB4, 0x53, 0x09),
        FileCategory.Document => Color.FromRgb(0x25, 0x63, 0xEB),
        FileCategory.Program => Color.FromRgb(0xDC, 0x26, 0x26),
        FileCategory.Code => Color.FromRgb(0x86, 0xEF, 0xAC),
        FileCategory.DiskImage => Color.FromRgb(0xFD, 0xE6, 0x8A),
        FileCategory.Data => Color.FromRgb(0xA5, 0xB4, 0xFC),
        FileCategory.System => Color.FromRgb(0x47, 0x55, 0x69),
        FileCategory.SmallFiles => Color.FromRgb(0xE5, 0xE7, 0xEB),
        _ => Color.FromRgb(0xC4, 0xB5, 0xA0),
    };

    /// <summary>
    /// A frozen brush per category, made on first use and then the same instance for every caller.
    /// The cache sits in a nested class so that it is created only when a brush is first asked for.
    /// </summary>
    public static Brush BrushOf(FileCategory category)
    {
        lock (BrushCache.Brushes)
        {
            if (!BrushCache.Brushes.TryGetValue(category, out var brush))
            {
                brush = new SolidColorBrush(ColorOf(category));
                brush.Freeze();
                BrushCache.Brushes[category] = brush;
            }
            return brush;
        }
    }

    private static class BrushCache
    {
        public static readonly Dictionary<FileCategory, Brush> Brushes = new();
    }

    /// <summary>One item per category, in the enum's order, for the map's legend.</summary>
    public static IReadOnlyList<object> Legend => Enum.GetValues<FileCategory>()
        .Select(c => (object)new { Name = NameOf(c), Brush = BrushOf(c) }).ToList();
}
