namespace BrinoRex.Core;

/// <summary>
/// Native device features a host (a MAUI/desktop shell) offers to components. In a plain browser
/// host no instance is passed and the components fall back to the browser APIs.
/// </summary>
public interface IDeviceFeatures
{
    bool IsCameraAvailable { get; }

    /// <summary>Takes a photo with the camera; returns the saved file path (or file:// URI), or null when cancelled.</summary>
    Task<string?> CapturePhotoAsync();

    /// <summary>Lets the user pick a photo from the gallery; returns its file path (or file:// URI), or null when cancelled.</summary>
    Task<string?> PickPhotoAsync();

    /// <summary>Returns the clipboard image as a data URL, or null when the clipboard holds no image.</summary>
    Task<string?> GetClipboardImageAsync();
}
