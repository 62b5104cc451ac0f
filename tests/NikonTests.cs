/*
 * Tests a Nikon camera helper that runs as a separate process and answers JSON command lines. Each
 * test starts a fresh helper, given named files whose text lists models or sets a flag such as
 * "busy". It then sends commands through Ok, Error and Poll, and checks the answers. Photo answers
 * carry file paths, and Bytes compares those files against the helper's Jpeg or Raw samples. Read
 * joins several property values with single spaces, so one string can check many settings at once.
 */
using Xunit;
using static Torvaren.CameraHelpers.Tests.HelperProcess;

namespace Torvaren.CameraHelpers.Tests;

public class NikonTests
{
    /// <summary>
    /// Identifiers take the form module:index, where the index counts the models listed in that
    /// module from 1. Tests that pass no files to Start still expect this one to resolve.
    /// </summary>
    private const string Camera = "Type0001.md3:1";

    /// <summary>
    /// Each pair is a file name and its text. A module file lists one model per line, so empty text
    /// means the module finds no camera.
    /// </summary>
    private static HelperProcess Start(params (string, string)[] files) => new("Nikon", files);

    [Fact]
    public void StatusListsTheCamerasOfTheFirstModuleThatFindsAny()
    {
        // Type0001 is empty and yields nothing, Type0002 yields two cameras numbered :1 and :2,
        // and Type0003 is never reached because an earlier module already found cameras.
        using var nikon = Start(("Type0001.md3", ""), ("Type0002.md3", "Nikon D850\nNikon Z 8\n"), ("Type0003.md3", "Nikon D6\n"));
        var cameras = nikon.Ok(new { command = "status" }).GetProperty("cameras").EnumerateArray();
        Assert.Equal(["Type0002.md3:1 Nikon D850", "Type0002.md3:2 Nikon Z 8"], cameras.Select(camera => Read(camera, "id", "model")));
    }

    [Fact]
    public void LiveViewHandsOutFramesOnlyWhileRunning()
    {
        using var nikon = Start();
        // Asking for a frame before live-start must fail, as must asking after live-stop below.
        nikon.Error(new { command = "live-frame" });
        nikon.Ok(new { command = "live-start", camera = Camera });
        for (var frame = 0; frame < 2; frame++) Assert.Equal(nikon.Jpeg, Bytes(nikon.Ok(new { command = "live-frame" }), "path"));
        nikon.Ok(new { command = "live-stop" });
        nikon.Error(new { command = "live-frame" });
    }

    [Fact]
    public void CaptureSetsJpegFineAndReturnsEachShot()
    {
        using var nikon = Start();
        nikon.Ok(new { command = "settings-set", camera = Camera, imageQuality = "raw" });
        for (var shot = 0; shot < 2; shot++)
        {
            var photo = nikon.Ok(new { command = "capture", camera = Camera, pauseLiveView = true });
            Assert.Equal(nikon.Jpeg, Bytes(photo, "path"));
            // The reported filename must be the last segment of the reported path.
            Assert.Equal(Path.GetFileName(photo.GetProperty("path").GetString()), photo.GetProperty("filename").GetString());
        }
        Assert.Equal("jpeg", Read(nikon.Ok(new { command = "settings-get", camera = Camera }), "imageQuality"));
    }

    [Fact]
    public void ExternalPhotoHandsOverAButtonShotOnceAndDropsItWhenDisabled()
    {
        using var nikon = Start();
        nikon.Ok(new { command = "live-start", camera = Camera });
        // No shot has been taken yet, so the answer carries no path.
        Assert.False(nikon.Ok(new { command = "external-photo", enabled = true }).TryGetProperty("path", out _));
        nikon.Press();
        Assert.Equal(nikon.Jpeg, Bytes(nikon.Poll(new { command = "external-photo", enabled = true }, "path"), "path"));
        // A shot is handed over only once, so asking again right after gets no path.
        Assert.False(nikon.Ok(new { command = "external-photo", enabled = true }).TryGetProperty("path", out _));
        nikon.Press();
        nikon.Ok(new { command = "external-photo", enabled = false });
        Assert.False(nikon.Ok(new { command = "external-photo", enabled = true }).TryGetProperty("path", out _));
    }

    [Fact]
    public void ACaptureThatTheBusyCameraRefusesStillLeavesItsButtonShotsComing()
    {
        // The "busy" file makes the first capture fail. The second capture and a later button shot
        // must still succeed.
        using var nikon = Start(("busy", ""));
        Assert.Equal("Camera is busy", nikon.Error(new { command = "capture", camera = Camera }));
        Assert.Equal(nikon.Jpeg, Bytes(nikon.Ok(new { command = "capture", camera = Camera }), "path"));
        nikon.Ok(new { command = "external-photo", enabled = true });
        nikon.Press();
        Assert.Equal(nikon.Jpeg, Bytes(nikon.Poll(new { command = "external-photo", enabled = true }, "path"), "path"));
    }

    [Fact]
    public void StudioTetheringQueuesEachRawJpegPairUntilAcknowledged()
    {
        using var nikon = Start();
        nikon.Ok(new { command = "studio-start", camera = Camera, captureFormat = "jpeg-raw" });
        nikon.Press();
        nikon.Press();
        foreach (var name in new[] { "DSC_000001.NEF", "DSC_000002.NEF" })
        {
            // Photos come out in press order, 000001 then 000002. The next one appears only after
            // the previous token is acknowledged.
            var photo = nikon.Poll(new { command = "studio-photo" }, "token");
            Assert.Equal(name, Read(photo, "jpegFilename"));
            Assert.Equal(nikon.Raw, Bytes(photo, "photoPath"));
            Assert.Equal(nikon.Jpeg, Bytes(photo, "jpegPath"));
            nikon.Ok(new { command = "studio-ack", token = Read(photo, "token") });
        }
        // An empty token means the queue is empty.
        Assert.Equal("", Read(nikon.Ok(new { command = "studio-photo" }), "token"));
        nikon.Ok(new { command = "studio-stop" });
    }

    [Fact]
    public void StudioCaptureFiresOnceAndReturnsTheRawJpegPair()
    {
        using var nikon = Start();
        var photo = nikon.Ok(new { command = "studio-capture", camera = Camera, captureFormat = "jpeg-raw", pauseLiveView = false });
        Assert.Equal(nikon.Jpeg, Bytes(photo, "photoPath"));
        // Studio-capture puts the raw file under path and the jpeg under photoPath, and its
        // filename names the NEF.
        Assert.Equal(nikon.Raw, Bytes(photo, "path"));
        Assert.Equal("DSC_000001.NEF", Read(photo, "filename"));
        Assert.Equal("", Read(nikon.Ok(new { command = "studio-photo" }), "token"));
    }

    [Fact]
    public void SettingsGetReadsExposureWhiteBalanceQualityAndBattery()
    {
        using var nikon = Start();
        var settings = nikon.Ok(new { command = "settings-get", camera = Camera });
        Assert.Equal("1 1 0 5200 True 80% Manual 1 0 0 jpeg", Read(settings, "shutterIndex", "apertureIndex", "isoIndex", "kelvin", "temperatureAdjustable", "batteryLabel", "exposureMode", "exposureCompensationIndex", "meteringModeIndex", "whiteBalanceIndex", "imageQuality"));
        Assert.Equal(["jpeg", "raw", "jpeg-raw"], settings.GetProperty("imageQualityOptions").EnumerateArray().Select(option => Read(option, "value")));
        Assert.Equal(["1/30", "1/60", "1/125", "1/250"], settings.GetProperty("shutterOptions").EnumerateArray().Select(option => Read(option, "label")));
    }

    [Fact]
    public void SettingsSetAppliesEachOptionAndAnswersWithTheReadBack()
    {
        using var nikon = Start();
        var settings = nikon.Ok(new { command = "settings-set", camera = Camera, shutter = 3, aperture = 0, iso = 2, exposureCompensation = 2, meteringMode = 1, whiteBalance = 4, imageQuality = "jpeg-raw", kelvin = 6400 });
        Assert.Equal("3 0 2 2 1 4 jpeg-raw 6500", Read(settings, "shutterIndex", "apertureIndex", "isoIndex", "exposureCompensationIndex", "meteringModeIndex", "whiteBalanceIndex", "imageQuality", "kelvin"));
    }

    [Fact]
    public void BadLinesAnswerAnErrorAndShutdownOrEndOfInputEndsTheProcess()
    {
        using var nikon = Start();
        // A line that is not JSON is answered with an error and does not end the process.
        nikon.Error("not json");
        Assert.Equal("Unknown Nikon camera command", nikon.Error(new { command = "zoom" }));
        nikon.Ok(new { command = "live-start", camera = Camera });
        nikon.Ok(new { command = "shutdown" });
        Assert.True(nikon.Exited());
        using var closed = Start();
        // This process gets no shutdown command, so its exit must come from the end of input
        // rather than from a command.
        closed.Ok(new { command = "live-start", camera = Camera });
        Assert.True(closed.Exited());
    }

    [Fact]
    public void StudioModeDropsTheTypeTheFormatLeavesOut()
    {
        using var nikon = Start();
        // The shot counter carries on across studio sessions, so the raw round expects 000002.
        // Each format keeps only its own file type.
        foreach (var (format, name, bytes) in new[] { ("jpeg", "DSC_000001.JPG", nikon.Jpeg), ("raw", "DSC_000002.NEF", nikon.Raw) })
        {
            nikon.Ok(new { command = "studio-start", camera = Camera, captureFormat = format });
            // Quality is set to jpeg-raw after studio-start, yet the chosen format still drops the
            // other type: jpegPath stays empty.
            nikon.Ok(new { command = "settings-set", camera = Camera, imageQuality = "jpeg-raw" });
            nikon.Press();
            var photo = nikon.Poll(new { command = "studio-photo" }, "token");
            Assert.Equal((name, ""), (Read(photo, "jpegFilename"), Read(photo, "jpegPath")));
            Assert.Equal(bytes, Bytes(photo, "photoPath"));
            nikon.Ok(new { command = "studio-ack", token = Read(photo, "token") });
            Assert.Equal("", Read(nikon.Ok(new { command = "studio-photo" }), "token"));
        }
    }

    [Fact]
    public void StudioAckRefusesATokenThatIsNotTheHeadPhoto()
    {
        using var nikon = Start();
        nikon.Ok(new { command = "studio-start", camera = Camera, captureFormat = "jpeg" });
        // An empty token is refused even when nothing is queued.
        nikon.Error(new { command = "studio-ack", token = "" });
        nikon.Press();
        var photo = nikon.Poll(new { command = "studio-photo" }, "token");
        Assert.Equal("Studio photo token is no longer pending", nikon.Error(new { command = "studio-ack", token = Read(photo, "jpegFilename") }));
        Assert.Equal(Read(photo, "token"), Read(nikon.Ok(new { command = "studio-photo" }), "token"));
        nikon.Ok(new { command = "studio-ack", token = Read(photo, "token") });
    }

    [Fact]
    public void KelvinPicksTheNearestOptionAndATieKeepsTheEarlier()
    {
        using var nikon = Start();
        Assert.Equal("4800", Read(nikon.Ok(new { command = "settings-set", camera = Camera, kelvin = 5000 }), "kelvin"));
    }

    [Fact]
    public void SettingsSetRefusesAnIndexOutsideTheOptions()
    {
        using var nikon = Start();
        Assert.Equal("Unsupported Nikon camera setting", nikon.Error(new { command = "settings-set", camera = Camera, shutter = 4 }));
        // A refused set leaves the default shutter index 1 unchanged.
        Assert.Equal("1", Read(nikon.Ok(new { command = "settings-get", camera = Camera }), "shutterIndex"));
    }

    [Fact]
    public void AnInvalidCameraIdIsRefused()
    {
        using var nikon = Start();
        // These ids lack an index, lack a module, or have an index that is not a number.
        foreach (var id in new[] { "Type0001.md3", ":1", "Type0001.md3:one" }) Assert.Equal("Invalid Nikon camera identifier", nikon.Error(new { command = "settings-get", camera = id }));
        Assert.Equal("Nikon camera module is missing", nikon.Error(new { command = "settings-get", camera = "Type0009.md3:1" }));
        // Type0001.md3 lists only one model here, so index 2 names no camera.
        Assert.Equal("Selected Nikon camera was not found", nikon.Error(new { command = "settings-get", camera = "Type0001.md3:2" }));
    }
}
