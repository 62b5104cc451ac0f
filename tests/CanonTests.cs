/*
 * Drives the Canon helper process through HelperProcess, one JSON command per line, against the
 * EDSDK stub, so every expected value follows from the stub's starting properties, its choice
 * lists and the scene bytes each test writes. Presses go through the stub's shutter file and
 * message pump, so tests poll for the shot. Each test starts its own process and folder, so
 * counters and settings start fresh.
 */
using Xunit;
using static Torvaren.CameraHelpers.Tests.HelperProcess;

namespace Torvaren.CameraHelpers.Tests;

public class CanonTests
{
    /// <summary>
    /// This is the port the stub gives to the first line of cameras.txt; ports count file lines,
    /// not cameras.
    /// </summary>
    private const string Camera = "USB:001";

    private static HelperProcess Start(params (string, string)[] files) => new("Canon", files);

    [Fact]
    public void StatusListsEachAttachedCameraByPort()
    {
        // The blank second line is skipped but still counted, so the second camera is USB:003.
        using var canon = Start(("cameras.txt", "Canon EOS R6\n\nCanon EOS R5\n"));
        var cameras = canon.Ok(new { command = "status" }).GetProperty("cameras").EnumerateArray();
        Assert.Equal(["USB:001 Canon EOS R6", "USB:003 Canon EOS R5"], cameras.Select(camera => Read(camera, "id", "name")));
        // An empty camera id is answered with ok, unlike the unknown USB:999 in
        // AnUnknownCameraIdIsRefused.
        canon.Ok(new { command = "settings-get", camera = "" });
    }

    [Fact]
    public void LiveViewHandsOutFramesOnlyWhileRunning()
    {
        using var canon = Start();
        // The stub's live view download also fails until the output device's 0x2 bit is set, so
        // the frames below succeed only if live-start sets it.
        canon.Error(new { command = "live-frame" });
        canon.Ok(new { command = "live-start", camera = Camera });
        for (var frame = 0; frame < 2; frame++) Assert.Equal(canon.Jpeg, Bytes(canon.Ok(new { command = "live-frame" }), "path"));
        canon.Ok(new { command = "live-stop" });
        canon.Error(new { command = "live-frame" });
    }

    [Fact]
    public void CaptureSetsJpegFineAndReturnsEachShot()
    {
        using var canon = Start();
        // RAW is set first, so the JPEG bytes returned below show the helper sets a JPEG quality
        // before shooting; with RAW the stub would queue only a CR3.
        canon.Ok(new { command = "settings-set", camera = Camera, imageQuality = "raw" });
        foreach (var autoFocus in new[] { true, false })
        {
            var photo = canon.Ok(new { command = "capture", camera = Camera, autoFocus, pauseLiveView = true });
            Assert.Equal(canon.Jpeg, Bytes(photo, "path"));
            Assert.Equal(Path.GetFileName(photo.GetProperty("path").GetString()), photo.GetProperty("filename").GetString());
        }
        // Even after studio mode asks for JPEG plus RAW, a plain capture returns the JPEG and
        // imageQuality reads back as jpeg.
        canon.Ok(new { command = "studio-start", camera = Camera, captureFormat = "jpeg-raw" });
        Assert.Equal(canon.Jpeg, Bytes(canon.Ok(new { command = "capture", camera = Camera }), "path"));
        Assert.Equal("jpeg", Read(canon.Ok(new { command = "settings-get", camera = Camera }), "imageQuality"));
    }

    [Fact]
    public void ExternalPhotoHandsOverAButtonShotOnceAndDropsItWhenDisabled()
    {
        using var canon = Start();
        canon.Ok(new { command = "live-start", camera = Camera });
        Assert.Equal("", Read(canon.Ok(new { command = "external-photo", enabled = true }), "path"));
        canon.Press();
        Assert.Equal(canon.Jpeg, Bytes(canon.Poll(new { command = "external-photo", enabled = true }, "path"), "path"));
        Assert.Equal("", Read(canon.Ok(new { command = "external-photo", enabled = true }), "path"));
        canon.Press();
        // Disabling while a pressed shot waits discards it, so re-enabling finds nothing.
        canon.Ok(new { command = "external-photo", enabled = false });
        Assert.Equal("", Read(canon.Ok(new { command = "external-photo", enabled = true }), "path"));
    }

    [Fact]
    public void StudioTetheringQueuesEachRawJpegPairUntilAcknowledged()
    {
        using var canon = Start();
        canon.Ok(new { command = "studio-start", camera = Camera, captureFormat = "jpeg-raw" });
        canon.Press();
        canon.Press();
        // The stub numbers shots from 1; the filename is the CR3 name, with the JPEG as the
        // preview.
        foreach (var name in new[] { "IMG_0001.CR3", "IMG_0002.CR3" })
        {
            var photo = canon.Poll(new { command = "studio-photo" }, "token");
            Assert.Equal(name, Read(photo, "filename"));
            Assert.Equal(canon.Raw, Bytes(photo, "path"));
            Assert.Equal(canon.Jpeg, Bytes(photo, "previewPath"));
            canon.Ok(new { command = "studio-ack", token = Read(photo, "token") });
        }
        Assert.Equal("", Read(canon.Ok(new { command = "studio-photo" }), "token"));
        canon.Ok(new { command = "studio-stop" });
    }

    [Fact]
    public void StudioCaptureFiresOnceAndReturnsTheRawJpegPair()
    {
        using var canon = Start();
        // The pair comes back in this reply, so the empty token afterwards shows the shot was not
        // also queued.
        var photo = canon.Ok(new { command = "studio-capture", camera = Camera, captureFormat = "jpeg-raw", autoFocus = false, pauseLiveView = false });
        Assert.Equal(canon.Jpeg, Bytes(photo, "path"));
        Assert.Equal(canon.Raw, Bytes(photo, "rawPath"));
        Assert.Equal("IMG_0001.CR3", Read(photo, "filename"));
        Assert.Equal("", Read(canon.Ok(new { command = "studio-photo" }), "token"));
    }

    [Fact]
    public void SettingsGetReadsExposureWhiteBalanceQualityAndBatteryWithTheirLabels()
    {
        using var canon = Start();
        var settings = canon.Ok(new { command = "settings-get", camera = Camera });
        // These are the stub's starting values in decimal: 104 is 0x68, 40 is 0x28 and 72 is 0x48.
        // Quality 0x0013FF0F has the single-format low word 0xFF0F and is not a RAW type, so it
        // reads as jpeg.
        Assert.Equal("104 40 72 5200 True 80% M 0 3 0 jpeg", Read(settings, "shutter", "aperture", "iso", "kelvin", "kelvinSupported", "battery", "mode", "exposureCompensation", "meteringMode", "whiteBalance", "imageQuality"));
        // These labels match the stub's choices read as signed eighths: 0xF8 is -8, giving -1 EV,
        // and 0x18 is 24, giving +3 EV.
        Assert.Equal(["-1 EV", "0 EV", "+1 EV", "+3 EV"], settings.GetProperty("exposureCompensationOptions").EnumerateArray().Select(option => Read(option, "label")));
        Assert.Equal(["1/30", "1/60", "1/125", "1/250"], settings.GetProperty("shutterOptions").EnumerateArray().Select(option => Read(option, "label")));
        Assert.Equal(["jpeg", "raw", "jpeg-raw"], settings.GetProperty("imageQualityOptions").EnumerateArray().Select(option => Read(option, "value")));
    }

    [Fact]
    public void SettingsSetAppliesEachValueAndAnswersWithTheReadBack()
    {
        using var canon = Start();
        // Each value is one of the stub's choices: 112 is 0x70, 48 is 0x30, 88 is 0x58 and 8 is
        // 0x08.
        var settings = canon.Ok(new { command = "settings-set", camera = Camera, shutter = 112, aperture = 48, iso = 88, exposureCompensation = 8, meteringMode = 5, whiteBalance = 1, imageQuality = "jpeg-raw" });
        Assert.Equal("112 48 88 8 5 1 jpeg-raw", Read(settings, "shutter", "aperture", "iso", "exposureCompensation", "meteringMode", "whiteBalance", "imageQuality"));
    }

    [Fact]
    public void BadLinesAnswerAnErrorAndShutdownOrEndOfInputEndsTheProcess()
    {
        using var canon = Start();
        canon.Error("not json");
        Assert.Equal("Unknown Canon camera command", canon.Error(new { command = "zoom" }));
        canon.Ok(new { command = "live-start", camera = Camera });
        canon.Ok(new { command = "shutdown" });
        Assert.True(canon.Exited());
        using var closed = Start();
        // Both commands are written before input closes, and the replies read after the exit show
        // the helper still answered both.
        closed.Write(new { command = "live-start", camera = Camera });
        closed.Write(new { command = "live-frame" });
        Assert.True(closed.Exited());
        Assert.Equal("True", Read(closed.Reply(), "ok"));
        Assert.Equal(closed.Jpeg, Bytes(closed.Reply(), "path"));
    }

    [Fact]
    public void StudioModeDropsTheTypeTheFormatLeavesOut()
    {
        using var canon = Start();
        // Each loop is one press, so the counter reaches 2 in the second loop even though the
        // first shot's CR3 was dropped.
        foreach (var (format, name, bytes) in new[] { ("jpeg", "IMG_0001.JPG", canon.Jpeg), ("raw", "IMG_0002.CR3", canon.Raw) })
        {
            canon.Ok(new { command = "studio-start", camera = Camera, captureFormat = format });
            canon.Ok(new { command = "settings-set", camera = Camera, imageQuality = "jpeg-raw" });
            canon.Press();
            var photo = canon.Poll(new { command = "studio-photo" }, "token");
            Assert.Equal((name, ""), (Read(photo, "filename"), Read(photo, "previewPath")));
            Assert.Equal(bytes, Bytes(photo, "path"));
            canon.Ok(new { command = "studio-ack", token = Read(photo, "token") });
            Assert.Equal("", Read(canon.Ok(new { command = "studio-photo" }), "token"));
        }
    }

    [Fact]
    public void StudioAckRefusesATokenThatIsNotTheHeadPhoto()
    {
        using var canon = Start();
        canon.Ok(new { command = "studio-start", camera = Camera, captureFormat = "jpeg" });
        canon.Error(new { command = "studio-ack", token = "" });
        canon.Press();
        var photo = canon.Poll(new { command = "studio-photo" }, "token");
        // The refused ack leaves the photo at the head of the queue, as the next studio-photo
        // shows.
        Assert.Equal("Studio photo token is no longer pending", canon.Error(new { command = "studio-ack", token = Read(photo, "filename") }));
        Assert.Equal(Read(photo, "token"), Read(canon.Ok(new { command = "studio-photo" }), "token"));
        canon.Ok(new { command = "studio-ack", token = Read(photo, "token") });
    }

    [Fact]
    public void KelvinIsClampedAndSwitchesWhiteBalanceToColorTemperature()
    {
        using var canon = Start();
        // 12000 is clamped to 10000, and whiteBalance becomes 9, which is in the stub's choice
        // list for that property.
        Assert.Equal("10000 9", Read(canon.Ok(new { command = "settings-set", camera = Camera, kelvin = 12000 }), "kelvin", "whiteBalance"));
        Assert.Equal("2500", Read(canon.Ok(new { command = "settings-set", camera = Camera, kelvin = 1000 }), "kelvin"));
    }

    [Fact]
    public void SettingsSetRefusesAValueOutsideTheCameraList()
    {
        using var canon = Start();
        // 16 is not among the stub's shutter choices 0x60 to 0x78 (96 to 120), so nothing is
        // written and the next read still gives 104.
        Assert.Equal("The selected exposure value is not supported by this camera", canon.Error(new { command = "settings-set", camera = Camera, shutter = 16 }));
        Assert.Equal("104", Read(canon.Ok(new { command = "settings-get", camera = Camera }), "shutter"));
    }

    [Fact]
    public void AnUnknownCameraIdIsRefused()
    {
        using var canon = Start();
        Assert.Equal("Selected Canon camera was not found", canon.Error(new { command = "settings-get", camera = "USB:999" }));
    }
}
