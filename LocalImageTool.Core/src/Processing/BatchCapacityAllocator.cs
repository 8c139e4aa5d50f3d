namespace LocalImageTool.Core.Processing;

public static class BatchCapacityAllocator
{
    /// <summary>
    /// Shares one byte budget for the whole batch ("全体合計容量"). Files that are only renamed are
    /// copied whole, so their sizes come off the total first; the rest is split over the images in
    /// proportion to their source sizes, each as a per-file target. Order is kept.
    /// </summary>
    public static IReadOnlyList<ProcessingFileRequest> ApplyTotalTarget(
        IReadOnlyList<ProcessingFileRequest> requests,
        long totalBytes,
        bool qualityProtection)
    {
        ArgumentNullException.ThrowIfNull(requests);
        var sizes = requests.Select(request => new FileInfo(request.SourcePath).Length).ToArray();
        var images = Enumerable.Range(0, requests.Count).Where(index => requests[index].Kind == ProcessingFileKind.Image).ToArray();
        var imageBudget = totalBytes - Enumerable.Range(0, requests.Count).Except(images).Sum(index => sizes[index]);
        var imageSourceBytes = images.Sum(index => sizes[index]);
        var result = requests.ToArray();
        foreach (var index in images)
        {
            // Shares are floored so they never add up to more than the budget; a share is at least
            // one byte, since a target of zero is refused.
            var share = imageSourceBytes > 0
                ? (long)Math.Floor(imageBudget * (double)sizes[index] / imageSourceBytes)
                : imageBudget / images.Length;
            result[index] = requests[index] with
            {
                Capacity = new ImageCapacityOptions(ImageCapacityMode.FileTarget, Math.Max(1, share), 100, qualityProtection)
            };
        }
        return result;
    }
}
