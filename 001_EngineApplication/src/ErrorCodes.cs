/*
 * Error codes for Furion's friendly-exception system. Each message equals the member name, which
 * TaskException uses as a localization key.
 */
using Furion.FriendlyException;

namespace Engine.Application;

[ErrorCodeType]
public enum ErrorCodes
{
    [ErrorCodeItemMetadata(message: "Custom")]
    Custom,

    [ErrorCodeItemMetadata(message: "File_404")]
    File_404,

    [ErrorCodeItemMetadata(message: "ReadMediaInfoError")]
    ReadMediaInfoError,

    [ErrorCodeItemMetadata(message: "TaskCore_AiModel_404")]
    TaskCore_AiModel_404,

    [ErrorCodeItemMetadata(message: "Network_RequestFail")]
    Network_RequestFail
}
