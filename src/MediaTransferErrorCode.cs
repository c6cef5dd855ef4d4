/*
 * Error codes for media transfers; Unspecified is zero, so an unset value of this enum reads as
 * Unspecified.
 */
namespace Ellemex.DeviceManagerLibrary
{
    public enum MediaTransferErrorCode
    {
        Unspecified = 0,
        CopyCanceled = 1,
        ArgumentInvalid = 2,
        FileNotFound = 3,
        IOFailed = 4,
        TranscoderFailed = 5,
        AccessDenied = 6,
        OperationNotSupport = 7,
        UnknownError = 8
    }
}
