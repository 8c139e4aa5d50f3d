/*
 * Records pairing a request with naming data, a sequence number and a wanted file name, and
 * holding a video capture date.
 */
using LocalImageTool.Core.Naming;
using LocalImageTool.Core.Processing;

namespace LocalImageTool.Imaging;

public sealed record PhotoNamingPlanItem(
    ProcessingFileRequest Request,
    PhotoNamingData Metadata,
    int Sequence,
    string DesiredFileName);

public sealed record VideoCaptureDateResult(
    DateTime CaptureDate,
    bool HasEmbeddedDate,
    string Source);
