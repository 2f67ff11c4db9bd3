/*
 * Tests SxAvatarEditor, which keeps a gallery of image slots, shows the selected slot's image for
 * cropping, and raises OnApply with the cropped result. Cropping goes through the JS function
 * sxAvatarEditorCrop, which is set up here to return the fixed Cropped data URL. Photos come from
 * an IDeviceFeatures implementation that returns file paths.
 */
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using Xunit;

namespace BrinoRex.Blazor.Tests.Inputs;

public class AvatarEditorTests : InputsTestContext
{
    private const string Cropped = "data:image/png;base64,Q1JPUA==";

    [Fact]
    public async Task AvatarEditor_applies_the_cropped_slot_and_skips_an_empty_slot()
    {
        // Every call to sxAvatarEditorCrop returns Cropped, so the applied result can be compared
        // with it directly.
        JSInterop.Setup<string>("sxAvatarEditorCrop", _ => true).SetResult(Cropped);
        var results = new List<AvatarEditorResult>();
        // SlotCount 3 with two initial URLs leaves the slot at index 2 empty.
        var cut = Render<SxAvatarEditor>(p => p
            .Add(x => x.L, new BrinoRexLocalizer())
            .Add(x => x.SlotCount, 3)
            .Add(x => x.InitialSlotUrls, new[] { "data:image/png;base64,QQ==", "data:image/png;base64,Qg==" })
            .Add(x => x.OnApply, r => results.Add(r)));

        await cut.FindAll(".sx-avatar-editor-gallery-item")[1].ClickAsync(new MouseEventArgs());
        Assert.Equal("data:image/png;base64,Qg==", cut.Find(".sx-avatar-editor-image").GetAttribute("src"));
        // Button 1 in the actions row applies the crop to the selected slot, here slot 1.
        await cut.FindAll(".sx-avatar-editor-actions button")[1].ClickAsync(new MouseEventArgs());

        await cut.FindAll(".sx-avatar-editor-gallery-item")[2].ClickAsync(new MouseEventArgs());
        // The empty slot shows no image to crop.
        Assert.Empty(cut.FindAll(".sx-avatar-editor-image"));
        // Applying on the empty slot raises no OnApply, which is why results ends up with a single
        // entry.
        await cut.FindAll(".sx-avatar-editor-actions button")[1].ClickAsync(new MouseEventArgs());

        var applied = Assert.Single(results);
        Assert.Equal(1, applied.SlotIndex);
        Assert.Equal(Cropped, applied.CroppedDataUrl);
        // The thumbnails keep slot 0, replace slot 1 with the cropped URL, and report the empty
        // slot as null.
        Assert.Equal(new[] { "data:image/png;base64,QQ==", Cropped, null }, applied.AllSlotThumbnails);
    }

    [Fact]
    public async Task AvatarEditor_loads_a_camera_photo_and_ignores_a_missing_file()
    {
        // A fresh file name in the temp folder keeps runs from clashing over the same file.
        var photo = Path.Combine(Path.GetTempPath(), $"sx-avatar-{Guid.NewGuid():N}.png");
        await File.WriteAllBytesAsync(photo, new byte[] { 1, 2, 3 });
        try
        {
            var device = new FakeDevice { Next = "file://" + photo };
            var cut = Render<SxAvatarEditor>(p => p
                .Add(x => x.L, new BrinoRexLocalizer())
                .Add(x => x.DeviceFeatures, device));

            await cut.FindAll(".sx-avatar-editor-bottom-left button")[0].ClickAsync(new MouseEventArgs());
            Assert.Equal("data:image/png;base64,AQID", cut.Find(".sx-avatar-editor-image").GetAttribute("src"));

            // This path names a file that does not exist, so the shown image must stay the one
            // loaded before.
            device.Next = Path.Combine(Path.GetTempPath(), "no-such-photo.png");
            await cut.FindAll(".sx-avatar-editor-bottom-left button")[1].ClickAsync(new MouseEventArgs());
            Assert.Equal("data:image/png;base64,AQID", cut.Find(".sx-avatar-editor-image").GetAttribute("src"));
        }
        finally
        {
            // The finally block removes the temp file even when an assert fails.
            File.Delete(photo);
        }
    }

    /// <summary>
    /// Both the capture and the pick methods return whatever Next holds, so a test steers each
    /// button's result through that property; the clipboard always yields null.
    /// </summary>
    private sealed class FakeDevice : IDeviceFeatures
    {
        public string? Next { get; set; }
        public bool IsCameraAvailable => true;
        public Task<string?> CapturePhotoAsync() => Task.FromResult(Next);
        public Task<string?> PickPhotoAsync() => Task.FromResult(Next);
        public Task<string?> GetClipboardImageAsync() => Task.FromResult<string?>(null);
    }
}
