namespace ADProvisioningTool.Models;

/// <summary>
/// What home folder provisioning did for one new user. A failure names the stage that failed and
/// keeps whether the folder was created or already there.
/// </summary>
public sealed class HomeFolderProvisioningResult
{
    public bool IsEnabled { get; set; }
    public bool IsSuccess { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
    public string? FailureStage { get; set; }
    public string? FolderPath { get; set; }
    public bool FolderCreated { get; set; }
    public bool FolderAlreadyExisted { get; set; }

    public static HomeFolderProvisioningResult Failure(string homeDirectory, string stage, string errorMessage)
        => new()
        {
            IsEnabled = true,
            IsSuccess = false,
            Message = $"Home folder {stage} failed: {errorMessage}",
            FolderPath = homeDirectory,
            FailureStage = stage,
            ErrorMessage = errorMessage
        };
}
