/*
 * Runs a Nikon camera command host: Main reads one JSON command per stdin line, Process dispatches
 * on its "command" field, and handlers answer with JSON lines on stdout, where any exception
 * becomes an ok=false reply. Static fields hold the one open SDK manager and device, and Connect
 * must run before any device command. Captures arrive through ImageReady handlers, and the studio
 * queues and external-photo slot they share with commands are guarded by ExternalLock. The studio
 * flow is studio-start, then repeated studio-photo and studio-ack calls, then studio-stop. Every
 * image is written to a temp file whose path goes back in the reply.
 */
using System.Text;
using System.Text.Json;
using Nikon;

namespace Torvaren.NikonCamera;

internal static class Program
{
    /// <summary>
    /// Write uses these options for every reply; reply property names are already lower camel case,
    /// so the policy leaves them unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Modules searches this directory for SDK module files.
    /// </summary>
    private static readonly string RuntimeRoot = AppContext.BaseDirectory;
    /// <summary>
    /// Kept open across commands; Status can adopt the manager it probed with.
    /// </summary>
    private static NikonManager? _manager;
    private static NikonDevice? _device;
    /// <summary>
    /// Full path of the module _manager was created from; Connect compares it to decide whether to
    /// reopen.
    /// </summary>
    private static string _managerModule = "";
    /// <summary>
    /// Holds the id in CameraId's "file:device" form, so Connect can reuse the device only for the
    /// same id.
    /// </summary>
    private static string _cameraId = "";
    /// <summary>
    /// Mirrors the LiveViewEnabled value last applied by SetLive or cleared by Disconnect.
    /// </summary>
    private static bool _live;
    /// <summary>
    /// True once SetJpegLargeFine has run on this connection; anything that changes image quality
    /// clears it so the setup is applied again.
    /// </summary>
    private static bool _jpegConfigured;
    private static bool _externalEnabled;
    private static readonly object ExternalLock = new();
    /// <summary>
    /// Completed studio transfers in arrival order, read by studio-photo and removed by studio-ack
    /// or StudioCapture.
    /// </summary>
    private static readonly Queue<StudioTransfer> StudioPhotos = [];
    /// <summary>
    /// Holds jpeg-raw halves waiting for their partner, keyed by image number.
    /// </summary>
    private static readonly Dictionary<int, StudioTransfer> StudioPairs = [];
    /// <summary>
    /// One of "jpeg", "raw" or "jpeg-raw", set by ConfigureStudio and read by ExternalHandler.
    /// </summary>
    private static string _studioFormat = "jpeg-raw";
    /// <summary>
    /// Volatile because ExternalHandler reads it outside the lock.
    /// </summary>
    private static volatile bool _studioEnabled;
    /// <summary>
    /// Advanced by StudioStop, so a file that was still being written when its session stopped is
    /// not queued into a later one.
    /// </summary>
    private static volatile int _studioSession;
    /// <summary>
    /// Set by ExternalHandler when writing a transfer fails; StudioPhoto and StudioCapture report
    /// it, and only ConfigureStudio clears it.
    /// </summary>
    private static string? _studioError;
    /// <summary>
    /// Holds the single JPEG kept in external-photo mode until ExternalPhoto hands it out.
    /// </summary>
    private static byte[]? _externalJpeg;

    /// <summary>
    /// In jpeg-raw mode Path is the RAW file, Filename is the RAW name and CompanionPath is the
    /// JPEG; in single-format modes only Path and Filename are set. StudioPhoto uses StartedAt to
    /// detect a pair left incomplete.
    /// </summary>
    private sealed class StudioTransfer
    {
        public string Path = "";
        public string CompanionPath = "";
        public string Filename = "";
        public DateTime StartedAt = DateTime.UtcNow;
    }
    /// <summary>
    /// Attached by Connect for the whole connection. In studio mode it writes each matching image
    /// to a file and queues it; otherwise it keeps one JPEG for external-photo mode. The session is
    /// read before the slow file write so that a StudioStop during the write makes the file stale.
    /// </summary>
    private static readonly ImageReadyDelegate ExternalHandler = (_, image) =>
    {
        var session = _studioSession;
        if (_studioEnabled && (image.Type is NikonImageType.Raw or NikonImageType.Jpeg))
        {
            try
            {
                var raw = image.Type == NikonImageType.Raw;
                // Drops the half the session does not want, e.g. a RAW image while the format is
                // "jpeg".
                if ((_studioFormat == "jpeg" && raw) || (_studioFormat == "raw" && !raw)) return;
                var path = TempPath("studio", raw ? ".nef" : ".jpg");
                File.WriteAllBytes(path, image.Buffer);
                var stale = false;
                lock (ExternalLock)
                {
                    // For example, a RAW image numbered 42 becomes "DSC_000042.NEF".
                    var filename = $"DSC_{image.Number:D6}{(raw ? ".NEF" : ".JPG")}";
                    // A changed session means StudioStop ran after this image arrived, so the file
                    // is deleted after leaving the lock instead of being queued.
                    if (session != _studioSession) stale = true;
                    else if (_studioFormat == "jpeg-raw")
                    {
                        // If the RAW for image 42 arrives first it is stored alone; when the JPEG
                        // for 42 sets CompanionPath, both paths are non-empty and the pair moves
                        // to StudioPhotos.
                        if (!StudioPairs.TryGetValue(image.Number, out var pair)) StudioPairs[image.Number] = pair = new();
                        if (raw) (pair.Path, pair.Filename) = (path, filename);
                        else pair.CompanionPath = path;
                        if (pair.Path.Length > 0 && pair.CompanionPath.Length > 0)
                        {
                            StudioPairs.Remove(image.Number);
                            StudioPhotos.Enqueue(pair);
                        }
                    }
                    else StudioPhotos.Enqueue(new() { Path = path, Filename = filename });
                }
                if (stale) try { File.Delete(path); } catch { }
            }
            catch (Exception error) { lock (ExternalLock) _studioError = $"Nikon RAW transfer failed: {error.Message}"; }
            // Returning here keeps studio images from also filling the external-photo slot.
            return;
        }
        // Only JPEGs outside studio mode can fill the external slot, and only when it is enabled
        // and empty, so the first JPEG wins.
        if (image.Type != NikonImageType.Jpeg) return;
        lock (ExternalLock)
            if (_externalEnabled && _externalJpeg is null) _externalJpeg = image.Buffer.ToArray();
    };


    /// <summary>
    /// Loops until stdin ends and then releases the camera. A malformed line or a failing command
    /// gets an ok=false reply, and the loop keeps reading.
    /// </summary>
    private static void Main()
    {
        Console.OutputEncoding = Encoding.UTF8;
        string? line;
        while ((line = Console.ReadLine()) is not null)
        {
            try
            {
                // The document is disposed after Process returns, so handlers read what they need
                // from the element during the call.
                using var document = JsonDocument.Parse(line);
                Process(document.RootElement);
            }
            catch (Exception error) { Write(new { ok = false, error = error.Message }); }
        }
        Disconnect();
    }

    /// <summary>
    /// A missing "command" reads as "" and falls to the default error. The shutdown command
    /// disconnects here because Environment.Exit ends the process before Main's own Disconnect is
    /// reached.
    /// </summary>
    private static void Process(JsonElement input)
    {
        switch (Text(input, "command"))
        {
            case "status": Status(); break;
            case "live-start": Connect(Text(input, "camera"), configureJpeg: false); SetLive(true); Ok(); break;
            case "live-stop": SetLive(false); Ok(); break;
            case "live-frame": LiveFrame(); break;
            case "external-photo": ExternalPhoto(Bool(input, "enabled")); break;
            case "studio-start": StudioStart(Text(input, "camera"), Text(input, "captureFormat")); break;
            case "studio-capture": StudioCapture(Text(input, "camera"), Text(input, "captureFormat"), Bool(input, "pauseLiveView")); break;
            case "studio-photo": StudioPhoto(); break;
            case "studio-ack": StudioAck(Text(input, "token")); break;
            case "studio-stop": StudioStop(); Ok(); break;
            case "capture": Capture(Text(input, "camera"), Bool(input, "pauseLiveView")); break;
            case "settings-get": Connect(Text(input, "camera"), configureJpeg: false); Settings(); break;
            case "settings-set": Connect(Text(input, "camera"), configureJpeg: false); SetSettings(input); break;
            case "shutdown": Disconnect(); Ok(); Environment.Exit(0); break;
            default: throw new InvalidOperationException("Unknown Nikon camera command");
        }
    }

    /// <summary>
    /// Yields ControlServiceLayer.dll first when present, then the Type*.md3 files sorted by path;
    /// Status probes in this order and Connect looks names up in it.
    /// </summary>
    private static IEnumerable<string> Modules()
    {
        var serviceLayer = Path.Combine(RuntimeRoot, "ControlServiceLayer.dll");
        if (File.Exists(serviceLayer)) yield return serviceLayer;
        foreach (var path in Directory.GetFiles(RuntimeRoot, "Type*.md3").OrderBy(path => path)) yield return path;
    }

    /// <summary>
    /// With a manager already open, only its module is queried; otherwise modules are tried in
    /// order, each given 900 ms to report devices, and the first one that finds cameras becomes
    /// _manager. Errors from one module are ignored so the next can be tried. The serial field is
    /// always empty.
    /// </summary>
    private static void Status()
    {
        var cameras = new List<object>();
        foreach (var module in _manager is null ? Modules() : [_managerModule])
        {
            NikonManager? manager = null;
            try
            {
                manager = _manager ?? new NikonManager(module);
                WaitForDevices(manager, 900);
                for (uint index = 0; index < manager.DeviceCount; index++)
                {
                    var device = manager.GetDeviceByIndex(index);
                    cameras.Add(new { id = CameraId(module, device.Id), serial = "", model = string.IsNullOrWhiteSpace(device.Name) ? "Nikon Camera" : device.Name });
                }
            }
            catch { }
            finally
            {
                // Keeps the probing manager only when it found cameras and none was open; a
                // temporary manager that found nothing is shut down, while an adopted or existing
                // _manager is never shut down here.
                if (cameras.Count > 0 && _manager is null)
                {
                    _manager = manager;
                    _managerModule = module;
                }
                else if (!ReferenceEquals(manager, _manager))
                    manager?.Shutdown();
            }
            // Stops at the first module that lists any camera.
            if (cameras.Count > 0) break;
        }
        Write(new { ok = true, cameras });
    }

    /// <summary>
    /// Parses an id such as "ControlServiceLayer.dll:1" by splitting at the last colon into the
    /// module file name and device 1. The same id with an open device returns at once, applying the
    /// JPEG setup if it is still owed. Otherwise it reopens the module, waits up to 5 s for devices
    /// and attaches ExternalHandler.
    /// </summary>
    private static void Connect(string id, bool configureJpeg = true)
    {
        if (_device is not null && _cameraId == id)
        {
            if (configureJpeg && !_jpegConfigured) { SetJpegLargeFine(); _jpegConfigured = true; }
            return;
        }
        var separator = id.LastIndexOf(':');
        // A separator at position 0 or missing (-1) means there is no module name, so the id is
        // rejected.
        if (separator <= 0 || !uint.TryParse(id[(separator + 1)..], out var deviceId)) throw new InvalidOperationException("Invalid Nikon camera identifier");
        var moduleName = id[..separator];
        var module = Modules().FirstOrDefault(path => Path.GetFileName(path).Equals(moduleName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Nikon camera module is missing");
        // Disconnect also stops any studio session and shuts the manager down, so a new manager is
        // created below.
        if (_device is not null || _managerModule != module) Disconnect();
        if (_manager is null)
        {
            _manager = new NikonManager(module);
            _managerModule = module;
            WaitForDevices(_manager, 5000);
        }
        _device = _manager.GetDeviceById(deviceId);
        if (_device is null)
        {
            // Disconnecting first leaves no half-open manager behind after the error.
            Disconnect();
            throw new InvalidOperationException("Selected Nikon camera was not found");
        }
        _cameraId = id;
        _device.ImageReady += ExternalHandler;
        SetSaveMediaToSdram();
        // Last, so a camera that refuses the JPEG setup keeps the handler, and the next connect
        // retries the setup.
        if (configureJpeg) { SetJpegLargeFine(); _jpegConfigured = true; }
    }

    /// <summary>
    /// Picks the first quality entry that is the numeric code 5, or a label with "JPEG" and "Fine"
    /// but no "RAW". It then picks the first image-size entry that is the numeric code 0 or a label
    /// containing "Large". When nothing matches or a capability is unsupported, that setting is
    /// left unchanged.
    /// </summary>
    private static void SetJpegLargeFine()
    {
        SetPreferredEnum(eNkMAIDCapability.kNkMAIDCapability_QualityModeNew,
            value => value is uint quality
                ? quality == 5u
                : (value?.ToString()?.Contains("JPEG", StringComparison.OrdinalIgnoreCase) == true
                   && value.ToString()!.Contains("Fine", StringComparison.OrdinalIgnoreCase)
                   && !value.ToString()!.Contains("RAW", StringComparison.OrdinalIgnoreCase)));
        SetPreferredEnum(eNkMAIDCapability.kNkMAIDCapability_ImageSize,
            value => value is uint size
                ? size == 0u
                : value?.ToString()?.Contains("Large", StringComparison.OrdinalIgnoreCase) == true);
    }

    /// <summary>
    /// Answers ok once the camera is set up; results are then read with studio-photo and
    /// studio-ack.
    /// </summary>
    private static void StudioStart(string id, string format)
    { ConfigureStudio(id, format); Ok(); }

    /// <summary>
    /// Looks for the quality entry whose numeric code is the one wanted (jpeg 5, raw 3, jpeg-raw 0)
    /// or whose label fits the format, and selects the first match. Then it switches studio mode on
    /// under the lock and clears the external slot and any earlier error. It throws before touching
    /// studio state when the format is unknown or the camera has no matching entry.
    /// </summary>
    private static void ConfigureStudio(string id, string format)
    {
        if (format is not ("jpeg" or "raw" or "jpeg-raw")) throw new InvalidOperationException("Unsupported Nikon Studio capture format");
        Connect(id, false);
        if (!_device!.SupportsCapability(eNkMAIDCapability.kNkMAIDCapability_QualityModeNew))
            throw new InvalidOperationException("This Nikon camera does not expose image quality controls");
        var qualities = _device.GetEnum(eNkMAIDCapability.kNkMAIDCapability_QualityModeNew);
        var configured = false;
        var wanted = format == "jpeg" ? 5u : format == "raw" ? 3u : 0u;
        for (var quality = 0; quality < qualities.Length; quality++)
        {
            var value = qualities[quality];
            var label = value?.ToString() ?? "";
            // Because && binds tighter than ||, the numeric test is a separate alternative that
            // matches for any format.
            var matched = value is uint number && number == wanted ||
                (format == "jpeg" && label.Contains("JPEG", StringComparison.OrdinalIgnoreCase) && label.Contains("Fine", StringComparison.OrdinalIgnoreCase) && !label.Contains("RAW", StringComparison.OrdinalIgnoreCase)) ||
                (format == "raw" && label.Contains("RAW", StringComparison.OrdinalIgnoreCase) && !label.Contains("JPEG", StringComparison.OrdinalIgnoreCase)) ||
                (format == "jpeg-raw" && label.Contains("RAW", StringComparison.OrdinalIgnoreCase) && label.Contains("JPEG", StringComparison.OrdinalIgnoreCase) && label.Contains("Fine", StringComparison.OrdinalIgnoreCase));
            if (!matched) continue;
            qualities.Index = quality;
            _device.SetEnum(eNkMAIDCapability.kNkMAIDCapability_QualityModeNew, qualities);
            configured = true;
            break;
        }
        if (!configured) throw new InvalidOperationException("This Nikon camera does not support the selected Studio capture format");
        // The quality now differs from JPEG Large Fine, so a later Capture must apply that setup
        // again.
        _jpegConfigured = false;
        SetSaveMediaToSdram();
        lock (ExternalLock)
        {
            _externalEnabled = false;
            _externalJpeg = null;
            _studioError = null;
            _studioFormat = format;
            _studioEnabled = true;
        }
    }

    /// <summary>
    /// Runs one blocking studio shot. It stops any session, discards queued transfers and pauses
    /// live view when it was on. After triggering the shutter it polls every 20 ms for up to 55 s
    /// for the first queued transfer. The returned files are not deleted and stay with the caller.
    /// </summary>
    private static void StudioCapture(string id, string format, bool pauseLiveView)
    {
        // Stopping first disables the handler, so nothing new is queued while the old queue is
        // emptied.
        StudioStop();
        lock (ExternalLock)
            while (StudioPhotos.Count > 0)
            {
                var stale = StudioPhotos.Dequeue();
                try { File.Delete(stale.Path); } catch { }
                if (stale.CompanionPath.Length > 0)
                    try { File.Delete(stale.CompanionPath); } catch { }
            }
        Connect(id, false);
        var wasLive = _live;
        if (wasLive) SetLive(false);
        StudioTransfer? capture = null;
        try
        {
            ConfigureStudio(id, format);
            _device!.Capture();
            var deadline = DateTime.UtcNow.AddSeconds(55);
            while (DateTime.UtcNow < deadline)
            {
                lock (ExternalLock)
                {
                    // A transfer failure from the handler ends the wait at once with that message.
                    if (_studioError is not null) throw new InvalidOperationException(_studioError);
                    if (StudioPhotos.Count > 0) capture = StudioPhotos.Dequeue();
                }
                if (capture is not null) break;
                Thread.Sleep(20);
            }
            if (capture is null) throw new TimeoutException("Timed out waiting for Nikon photo transfer");
        }
        finally
        {
            // This also deletes any unpaired jpeg-raw half left by the shot.
            StudioStop();
            if (wasLive) SetLive(true);
        }
        // photoPath is the JPEG: CompanionPath for jpeg-raw, Path for jpeg and empty for raw. path
        // is the RAW file, or empty for jpeg.
        var selected = format == "jpeg-raw" ? capture.CompanionPath : format == "jpeg" ? capture.Path : "";
        Write(new { ok = true, photoPath = selected, path = format == "jpeg" ? "" : capture.Path, filename = capture.Filename });
    }

    /// <summary>
    /// Disables studio mode and advances the session so in-flight handler calls discard their
    /// files. Unpaired halves are deleted outside the lock, while completed entries in StudioPhotos
    /// stay queued and can still be acknowledged.
    /// </summary>
    private static void StudioStop()
    {
        List<string> paths;
        lock (ExternalLock)
        {
            _studioEnabled = false;
            _studioSession++;
            paths = StudioPairs.Values.SelectMany(pair => new[] { pair.Path, pair.CompanionPath }).Where(path => path.Length > 0).ToList();
            StudioPairs.Clear();
        }
        foreach (var path in paths) try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// Peeks at the oldest queued transfer without removing it, so repeated polls return the same
    /// photo until studio-ack. The reply has empty strings when nothing is queued. It fails if a
    /// stored error exists or if any jpeg-raw pair has waited over 30 s for its second half.
    /// </summary>
    private static void StudioPhoto()
    {
        StudioTransfer? photo;
        lock (ExternalLock)
        {
            if (_studioError is not null) throw new InvalidOperationException(_studioError);
            if (StudioPairs.Values.Any(pair => DateTime.UtcNow - pair.StartedAt > TimeSpan.FromSeconds(30)))
                throw new InvalidOperationException("Nikon RAW + JPEG transfer is incomplete");
            photo = StudioPhotos.Count > 0 ? StudioPhotos.Peek() : null;
        }
        Write(new
        {
            ok = true,
            photoPath = photo?.Path ?? "",
            token = photo is null ? "" : Path.GetFileName(photo.Path),
            jpegFilename = photo?.Filename ?? "",
            jpegPath = photo?.CompanionPath ?? ""
        });
    }

    /// <summary>
    /// Only the token of the oldest queued photo is accepted, so a repeated or out-of-order ack
    /// throws. The accepted entry's files are then deleted.
    /// </summary>
    private static void StudioAck(string token)
    {
        StudioTransfer photo;
        lock (ExternalLock)
        {
            if (StudioPhotos.Count == 0 || Path.GetFileName(StudioPhotos.Peek().Path) != token)
                throw new InvalidOperationException("Studio photo token is no longer pending");
            photo = StudioPhotos.Dequeue();
        }
        try { File.Delete(photo.Path); } catch { }
        if (photo.CompanionPath.Length > 0) try { File.Delete(photo.CompanionPath); } catch { }
        Ok();
    }

    /// <summary>
    /// Selects the first enum entry the predicate accepts; unsupported capabilities and no match
    /// both leave the camera unchanged.
    /// </summary>
    private static void SetPreferredEnum(eNkMAIDCapability capability, Func<object?, bool> preferred)
    {
        if (!_device!.SupportsCapability(capability)) return;
        var values = _device.GetEnum(capability);
        for (var index = 0; index < values.Length; index++)
        {
            if (!preferred(values[index])) continue;
            values.Index = index;
            _device.SetEnum(capability, values);
            return;
        }
    }

    /// <summary>
    /// Polls every 50 ms until a device appears or the timeout passes, and returns without error
    /// either way, so callers must handle a missing device themselves.
    /// </summary>
    private static void WaitForDevices(NikonManager manager, int timeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (manager.DeviceCount == 0 && Environment.TickCount64 < deadline) Thread.Sleep(50);
    }

    /// <summary>
    /// For example, the path ".../ControlServiceLayer.dll" with device 1 gives
    /// "ControlServiceLayer.dll:1", the form Connect parses.
    /// </summary>
    private static string CameraId(string module, uint deviceId) => $"{Path.GetFileName(module)}:{deviceId}";

    /// <summary>
    /// Turning live view off without a device does nothing, but turning it on throws. _live changes
    /// only after the device accepts the new value.
    /// </summary>
    private static void SetLive(bool enabled)
    {
        if (_device is null) { if (enabled) throw new InvalidOperationException("No Nikon camera is connected"); return; }
        if (_live == enabled) return;
        _device.LiveViewEnabled = enabled;
        _live = enabled;
    }

    /// <summary>
    /// Each frame goes to a new temp file, which this method does not delete.
    /// </summary>
    private static void LiveFrame()
    {
        if (_device is null || !_live) throw new InvalidOperationException("Nikon Live View is not running");
        var data = _device.GetLiveViewImage().JpegBuffer;
        if (data.Length == 0) throw new InvalidOperationException("Nikon returned an empty Live View frame");
        var path = TempPath("live", ".jpg");
        File.WriteAllBytes(path, data);
        Write(new { ok = true, path, contentType = "image/jpeg" });
    }

    /// <summary>
    /// Enabling returns the pending JPEG, if any, and empties the slot, so each photo is delivered
    /// once; without one the reply is plain ok. Disabling stops collection and discards any pending
    /// JPEG.
    /// </summary>
    private static void ExternalPhoto(bool enabled)
    {
        byte[]? data;
        lock (ExternalLock)
        {
            _externalEnabled = enabled;
            data = enabled ? _externalJpeg : null;
            _externalJpeg = null;
        }
        if (data is null) { Ok(); return; }
        var path = TempPath("capture", ".jpg");
        File.WriteAllBytes(path, data);
        Write(new { ok = true, path, contentType = "image/jpeg" });
    }

    /// <summary>
    /// Connects with the JPEG Large Fine setup and switches external and studio modes off so
    /// ExternalHandler ignores this shot. A temporary handler takes the first JPEG, with a 45 s
    /// limit. Live view is paused only when pauseLiveView was requested and it was running.
    /// </summary>
    private static void Capture(string id, bool pauseLiveView)
    {
        Connect(id);
        lock (ExternalLock) { _externalEnabled = false; _externalJpeg = null; _studioEnabled = false; }
        var wasLive = pauseLiveView && _live;
        if (wasLive) SetLive(false);
        byte[]? captured = null;
        using var ready = new AutoResetEvent(false);
        ImageReadyDelegate handler = (_, image) =>
        {
            if (image.Type != NikonImageType.Jpeg) return;
            captured = image.Buffer;
            ready.Set();
        };
        // Removed in the finally block, so a timeout never leaves this handler attached.
        _device!.ImageReady += handler;
        try
        {
            SetSaveMediaToSdram();
            _device.Capture();
            if (!ready.WaitOne(TimeSpan.FromSeconds(45)) || captured is null) throw new TimeoutException("Timed out waiting for a Nikon JPEG photo");
        }
        finally
        {
            _device.ImageReady -= handler;
            if (wasLive) SetLive(true);
        }
        var path = TempPath("capture", ".jpg");
        File.WriteAllBytes(path, captured);
        Write(new { ok = true, path, filename = Path.GetFileName(path), contentType = "image/jpeg" });
    }

    /// <summary>
    /// Selects the entry that is the numeric code 1 or a label containing "SDRAM"; without one, or
    /// without the capability, save media is left unchanged.
    /// </summary>
    private static void SetSaveMediaToSdram()
    {
        if (!_device!.SupportsCapability(eNkMAIDCapability.kNkMAIDCapability_SaveMedia)) return;
        var media = _device.GetEnum(eNkMAIDCapability.kNkMAIDCapability_SaveMedia);
        for (var index = 0; index < media.Length; index++)
        {
            var option = media[index];
            if (option is not 1u && option?.ToString()?.Contains("SDRAM", StringComparison.OrdinalIgnoreCase) != true) continue;
            media.Index = index;
            _device.SetEnum(eNkMAIDCapability.kNkMAIDCapability_SaveMedia, media);
            return;
        }
    }

    /// <summary>
    /// Reads each capability through SafeCameraEnum, so one that fails still lets the reply go out,
    /// with index 0 and no options. Indices are positions in the option lists and are the values
    /// SetSettings expects. Kelvin falls back to 5200 when the current value has no digits.
    /// </summary>
    private static void Settings()
    {
        var (shutterIndex, _, shutterOptions) = SafeCameraEnum(eNkMAIDCapability.kNkMAIDCapability_ShutterSpeed);
        var (apertureIndex, _, apertureOptions) = SafeCameraEnum(eNkMAIDCapability.kNkMAIDCapability_Aperture);
        var (isoIndex, _, isoOptions) = SafeCameraEnum(eNkMAIDCapability.kNkMAIDCapability_IsoControl);
        var (_, temperature, temperatureOptions) = SafeCameraEnum(eNkMAIDCapability.kNkMAIDCapability_WBTuneColorTemp);
        var (_, exposureMode, _) = SafeCameraEnum(eNkMAIDCapability.kNkMAIDCapability_ExposureMode);
        var (compensationIndex, _, compensationOptions) = SafeCameraEnum(eNkMAIDCapability.kNkMAIDCapability_ExposureComp);
        var (meteringIndex, _, meteringOptions) = SafeCameraEnum(eNkMAIDCapability.kNkMAIDCapability_MeteringMode);
        var (whiteBalanceIndex, _, whiteBalanceOptions) = SafeCameraEnum(eNkMAIDCapability.kNkMAIDCapability_WBMode);
        var (_, imageQuality, imageQualityOptions) = SafeCameraEnum(eNkMAIDCapability.kNkMAIDCapability_QualityModeNew);
        var battery = BatteryLabel();
        Write(new
        {
            ok = true,
            shutterIndex,
            apertureIndex,
            isoIndex,
            kelvin = ParseKelvin(temperature, 5200),
            temperatureAdjustable = temperatureOptions.Count > 0,
            batteryLabel = battery,
            exposureMode = exposureMode.Length > 0 ? exposureMode : "Unavailable",
            exposureCompensationIndex = compensationIndex,
            meteringModeIndex = meteringIndex,
            whiteBalanceIndex,
            imageQuality = QualityFormat(imageQuality),
            exposureCompensationOptions = compensationOptions,
            meteringModeOptions = meteringOptions,
            whiteBalanceOptions,
            imageQualityOptions = imageQualityOptions.Select(option => QualityFormat(option.Label)).Where(format => format.Length > 0).Distinct().Select(format => new { value = format, label = format == "jpeg" ? "JPEG" : format == "raw" ? "RAW" : "JPEG + RAW" }),
            shutterOptions,
            apertureOptions,
            isoOptions,
            temperatureOptions = temperatureOptions.Select(option => new { value = ParseKelvin(option.Label, 0), label = option.Label }).Where(option => option.value > 0)
        });
    }

    /// <summary>
    /// Any failure turns into index 0, an empty value and no options.
    /// </summary>
    private static (int index, string value, List<CameraOption> options) SafeCameraEnum(eNkMAIDCapability capability)
    {
        try { return CameraEnum(capability); }
        catch { return (0, "", []); }
    }

    /// <summary>
    /// Each option's label is the entry's text, or its position when the entry is null; it also
    /// returns the current position and value.
    /// </summary>
    private static (int index, string value, List<CameraOption> options) CameraEnum(eNkMAIDCapability capability)
    {
        if (!_device!.SupportsCapability(capability)) return (0, "", []);
        var values = _device.GetEnum(capability);
        var options = new List<CameraOption>();
        for (var index = 0; index < values.Length; index++)
            options.Add(new(index, values[index]?.ToString() ?? index.ToString()));
        return (values.Index, values.Value?.ToString() ?? "", options);
    }

    /// <summary>
    /// Applies only the fields present, in this fixed order. A non-integer value or a bad index
    /// throws midway, and the changes already made stay on the camera. The final Settings call
    /// replies with the camera's new state.
    /// </summary>
    private static void SetSettings(JsonElement input)
    {
        if (input.TryGetProperty("shutter", out var shutter)) SetEnum(eNkMAIDCapability.kNkMAIDCapability_ShutterSpeed, shutter.GetInt32());
        if (input.TryGetProperty("aperture", out var aperture)) SetEnum(eNkMAIDCapability.kNkMAIDCapability_Aperture, aperture.GetInt32());
        if (input.TryGetProperty("iso", out var iso)) SetEnum(eNkMAIDCapability.kNkMAIDCapability_IsoControl, iso.GetInt32());
        if (input.TryGetProperty("exposureCompensation", out var compensation)) SetEnum(eNkMAIDCapability.kNkMAIDCapability_ExposureComp, compensation.GetInt32());
        if (input.TryGetProperty("meteringMode", out var metering)) SetEnum(eNkMAIDCapability.kNkMAIDCapability_MeteringMode, metering.GetInt32());
        if (input.TryGetProperty("whiteBalance", out var whiteBalance)) SetEnum(eNkMAIDCapability.kNkMAIDCapability_WBMode, whiteBalance.GetInt32());
        // A quality change means the JPEG Large Fine setup must be applied again on the next
        // Capture.
        if (input.TryGetProperty("imageQuality", out var quality)) { SetImageQuality(quality.GetString() ?? ""); _jpegConfigured = false; }
        if (input.TryGetProperty("kelvin", out var kelvin)) SetKelvin(kelvin.GetInt32());
        Settings();
    }

    /// <summary>
    /// Numeric labels map by code: 5, 6 and 7 to jpeg, 3 to raw, 0 to 2 to jpeg-raw, and any other
    /// number, such as 4, to "". Text labels are matched by keyword, so "RAW + JPEG Fine" gives
    /// jpeg-raw, "NEF" gives raw and a label with neither word gives "".
    /// </summary>
    private static string QualityFormat(string label)
    {
        if (uint.TryParse(label, out var value))
            return value switch { 5 or 6 or 7 => "jpeg", 3 => "raw", <=2 => "jpeg-raw", _ => "" };
        var raw = label.Contains("RAW", StringComparison.OrdinalIgnoreCase) || label.Contains("NEF", StringComparison.OrdinalIgnoreCase);
        var jpeg = label.Contains("JPEG", StringComparison.OrdinalIgnoreCase) || label.Contains("JPG", StringComparison.OrdinalIgnoreCase);
        return raw && jpeg ? "jpeg-raw" : raw ? "raw" : jpeg ? "jpeg" : "";
    }

    /// <summary>
    /// Prefers the enum's current value text; otherwise an unsigned reading up to 100 becomes a
    /// percentage, such as 80 giving "80%", and everything else becomes "Unavailable".
    /// </summary>
    private static string BatteryLabel()
    {
        var (_, label, _) = SafeCameraEnum(eNkMAIDCapability.kNkMAIDCapability_BatteryLevel);
        if (label.Length > 0) return label;
        try
        {
            if (_device!.SupportsCapability(eNkMAIDCapability.kNkMAIDCapability_BatteryLevel))
            {
                var value = _device.GetUnsigned(eNkMAIDCapability.kNkMAIDCapability_BatteryLevel);
                if (value <= 100) return $"{value}%";
            }
        }
        catch { }
        return "Unavailable";
    }

    /// <summary>
    /// Selects the first entry whose QualityFormat equals the request and throws when none does.
    /// </summary>
    private static void SetImageQuality(string format)
    {
        if (format is not ("jpeg" or "raw" or "jpeg-raw")) throw new InvalidOperationException("Unsupported Nikon image quality");
        var qualities = _device!.GetEnum(eNkMAIDCapability.kNkMAIDCapability_QualityModeNew);
        for (var index = 0; index < qualities.Length; index++)
        {
            if (QualityFormat(qualities[index]?.ToString() ?? "") != format) continue;
            qualities.Index = index;
            _device.SetEnum(eNkMAIDCapability.kNkMAIDCapability_QualityModeNew, qualities);
            return;
        }
        throw new InvalidOperationException("This Nikon camera does not support the selected image quality");
    }

    /// <summary>
    /// The index is a position in the list that Settings reported; anything out of range throws
    /// before the camera is touched.
    /// </summary>
    private static void SetEnum(eNkMAIDCapability capability, int index)
    {
        var values = _device!.GetEnum(capability);
        if (index < 0 || index >= values.Length) throw new InvalidOperationException("Unsupported Nikon camera setting");
        values.Index = index;
        _device.SetEnum(capability, values);
    }

    /// <summary>
    /// Chooses the entry closest to the request. Ties keep the earlier entry because equal
    /// distances are skipped: with "5000K" and "5600K", a request of 5300 selects 5000K. Entries
    /// without digits are ignored, and if none has digits it throws.
    /// </summary>
    private static void SetKelvin(int kelvin)
    {
        var values = _device!.GetEnum(eNkMAIDCapability.kNkMAIDCapability_WBTuneColorTemp);
        var bestIndex = -1;
        var bestDistance = int.MaxValue;
        for (var index = 0; index < values.Length; index++)
        {
            var value = ParseKelvin(values[index]?.ToString() ?? "", 0);
            if (value <= 0 || Math.Abs(value - kelvin) >= bestDistance) continue;
            bestIndex = index;
            bestDistance = Math.Abs(value - kelvin);
        }
        if (bestIndex < 0) throw new InvalidOperationException("This Nikon camera does not expose Kelvin white balance control");
        values.Index = bestIndex;
        _device.SetEnum(eNkMAIDCapability.kNkMAIDCapability_WBTuneColorTemp, values);
    }

    /// <summary>
    /// Joins every digit in the text, so "5,200 K" gives 5200; no digits, or too many for an int,
    /// returns the fallback.
    /// </summary>
    private static int ParseKelvin(string value, int fallback)
        => int.TryParse(new string(value.Where(char.IsDigit).ToArray()), out var kelvin) ? kelvin : fallback;

    /// <summary>
    /// TORVAREN_NIKON_MEDIA_ROOT overrides the default temp folder. The folder is created on each
    /// call, and a GUID makes each name unique, as in "live-" followed by 32 hex digits and ".jpg".
    /// </summary>
    private static string TempPath(string name, string extension)
    {
        var configured = Environment.GetEnvironmentVariable("TORVAREN_NIKON_MEDIA_ROOT");
        var cache = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(Path.GetTempPath(), "Torvaren", "nikon-sdk")
            : Path.GetFullPath(configured);
        Directory.CreateDirectory(cache);
        return Path.Combine(cache, $"{name}-{Guid.NewGuid():N}{extension}");
    }

    /// <summary>
    /// Can run with nothing connected, since each step checks for null or ignores errors. Studio
    /// and external state are cleared before the handler is removed, and the device is released
    /// before the manager is shut down.
    /// </summary>
    private static void Disconnect()
    {
        StudioStop();
        lock (ExternalLock) { _externalEnabled = false; _externalJpeg = null; _studioEnabled = false; }
        if (_device is not null) _device.ImageReady -= ExternalHandler;
        try { if (_live && _device is not null) _device.LiveViewEnabled = false; } catch { }
        _live = false;
        _jpegConfigured = false;
        _device = null;
        _cameraId = "";
        try { _manager?.Shutdown(); } catch { }
        _manager = null;
        _managerModule = "";
    }
    /// <summary>
    /// A missing key gives ""; a non-string value makes GetString throw, which becomes an error
    /// reply.
    /// </summary>
    private static string Text(JsonElement input, string key) => input.TryGetProperty(key, out var value) ? value.GetString() ?? "" : "";
    /// <summary>
    /// Only a literal JSON true counts; false, strings and a missing key all give false.
    /// </summary>
    private static bool Bool(JsonElement input, string key) => input.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;
    private static void Ok() => Write(new { ok = true });
    /// <summary>
    /// Flushing after each line lets the reading process get every reply as soon as it is written.
    /// </summary>
    private static void Write(object value) { Console.WriteLine(JsonSerializer.Serialize(value, JsonOptions)); Console.Out.Flush(); }

    /// <summary>
    /// Value is the option's position in the camera enum, not a camera value.
    /// </summary>
    private sealed record CameraOption(int Value, string Label);
}
