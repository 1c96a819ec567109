namespace Dalrotix.Core.IO;

/// <summary>
/// Free space on the drive that holds a directory, as the "enough remaining space" check before an
/// audit reads it.
/// </summary>
public static class Drive
{
    /// <summary>Below this many GiB free the drive has not enough space (as the machine information's low-disk flag).</summary>
    private const double MinimumFreeSpaceInGb = 5.00;

    public sealed class DriveDetails
    {
        public string Name { get; set; }
        public double FreeSpaceInGb { get; set; }
        public double TotalSpaceInGb { get; set; }
        public bool HasEnoughSpace { get; set; }
    }

    public static DriveDetails RemainingSpace(string directory)
    {
        var drive = new DriveInfo(Path.GetFullPath(directory));
        var freeSpaceInGb = Math.Round((double)drive.AvailableFreeSpace / 1024 / 1024 / 1024, 2, MidpointRounding.AwayFromZero);

        return new DriveDetails
        {
            Name = drive.Name,
            FreeSpaceInGb = freeSpaceInGb,
            TotalSpaceInGb = Math.Round((double)drive.TotalSize / 1024 / 1024 / 1024, 2, MidpointRounding.AwayFromZero),
            HasEnoughSpace = freeSpaceInGb >= MinimumFreeSpaceInGb,
        };
    }
}
