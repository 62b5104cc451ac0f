/*
 * Runs a console helper that drives a Canon camera through the EDSDK. It reads one JSON command
 * per stdin line and answers each with one JSON object per stdout line, while progress notes go to
 * stderr. The STA main thread alternates between handling queued commands and pumping Windows
 * messages. Shots the camera produces arrive in HandleObjectEvent, which downloads them into
 * TempRoot and routes each file to one of three places chosen by shared static flags: the studio
 * queue, a pending software capture, or the external-photo slot. Connect must open a session
 * before other camera calls, and Disconnect and StudioStop clear the shared state.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;

internal static class CanonCameraHelper
{
    /// <summary>
    /// Filled by the stdin reader task and drained by the main loop one line per pass; the
    /// concurrent queue makes that hand-off across threads work.
    /// </summary>
    private static readonly ConcurrentQueue<string> Commands = new();
    /// <summary>
    /// Set by HandleObjectEvent when a software capture's file is ready, or when handling a
    /// download fails. Capture resets it before pressing the shutter so an earlier signal cannot
    /// end the wait.
    /// </summary>
    private static readonly AutoResetEvent Captured = new(false);
    /// <summary>
    /// Guards _capturedPath, which the handler writes and Capture clears and reads.
    /// </summary>
    private static readonly object CaptureLock = new();
    /// <summary>
    /// When the environment variable holds non-blank text it is turned into a full path; otherwise
    /// files go under the user temp folder. Main creates the directory before any download or live
    /// frame is written there.
    /// </summary>
    private static readonly string TempRoot = string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("TORVAREN_CANON_MEDIA_ROOT"))
        ? Path.Combine(Path.GetTempPath(), "Torvaren", "canon-edsdk")
        : Path.GetFullPath(Environment.GetEnvironmentVariable("TORVAREN_CANON_MEDIA_ROOT")!);
    /// <summary>
    /// The handler delegate is kept in a static field so it is not collected while native code
    /// holds a pointer to it after EdsSetObjectEventHandler.
    /// </summary>
    private static readonly EDSDKLib.EDSDK.EdsObjectEventHandler ObjectHandler = HandleObjectEvent;
    /// <summary>
    /// Native camera reference owned from Connect until Disconnect releases it; IntPtr.Zero means
    /// no open session.
    /// </summary>
    private static IntPtr _camera = IntPtr.Zero;
    /// <summary>
    /// Port name of the connected camera, compared with the requested id to decide whether Connect
    /// can reuse the session.
    /// </summary>
    private static string _cameraId = "";
    private static string _capturedPath = "";
    /// <summary>
    /// Set by HandleObjectEvent only while studio mode is on. It stays set, and StudioCapture and
    /// StudioPhoto keep reporting it, until ConfigureStudio clears it.
    /// </summary>
    private static string _studioError = "";
    /// <summary>
    /// Completed studio transfers in arrival order; the head is what studio-photo reports and
    /// studio-ack removes.
    /// </summary>
    private static readonly Queue<StudioTransfer> StudioPhotos = new();
    /// <summary>
    /// JPEG + RAW halves waiting for their partner, keyed by upper-cased base file name; StudioStop
    /// deletes their files and empties it.
    /// </summary>
    private static readonly Dictionary<string, StudioTransfer> StudioPairs = new();
    private static string _studioFormat = "jpeg-raw";
    /// <summary>
    /// Holds one file for external-photo. A new shot only fills it when it is empty, so later shots
    /// are deleted until the caller collects it.
    /// </summary>
    private static string _externalPath = "";
    private static bool _externalEnabled;
    private static bool _studioEnabled;
    /// <summary>
    /// True once ConfigureJpegCapture has run on the current session. SetImageQuality,
    /// ConfigureStudio and Disconnect clear it so that a later capture applies the JPEG setting
    /// again.
    /// </summary>
    private static bool _jpegConfigured;
    private static bool _softwareCapture;
    private static bool _sdkLoaded;
    private static bool _running = true;
    /// <summary>
    /// Written by the stdin reader task and read by the main loop, hence volatile.
    /// </summary>
    private static volatile bool _inputEnded;
    /// <summary>
    /// Tracks whether this process turned Live View output on; StopLive and LiveFrame check it.
    /// </summary>
    private static bool _live;
    private sealed class StudioTransfer
    {
        /// <summary>
        /// For jpeg-raw transfers, Path is the RAW file, CompanionPath the JPEG and Filename the
        /// camera's RAW name; single-format transfers fill only Path and Filename. StartedAt lets
        /// StudioPhoto spot a pair that never completes.
        /// </summary>
        public string Path = ""; public string CompanionPath = ""; public string Filename = ""; public DateTime StartedAt = DateTime.UtcNow;
    }
    private const uint PropAv = 0x00000405;
    private const uint PropTv = 0x00000406;
    private const uint PropIso = 0x00000402;
    private const uint PropWhiteBalance = 0x00000106;
    private const uint PropColorTemperature = 0x00000107;
    private const uint PropExposureCompensation = 0x00000407;
    private const uint PropMeteringMode = 0x00000403;
    private const uint PropAEMode = 0x00000400;
    private const uint PropBatteryLevel = 0x00000008;
    /// <summary>
    /// The same value that WhiteBalanceLabel shows as "Color temperature"; SetCameraSettings
    /// switches to it before writing a kelvin value.
    /// </summary>
    private const uint WhiteBalanceColorTemperature = 9;
    /// <summary>
    /// Field order mirrors the Win32 MSG structure that PeekMessage fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeMessage
    {
        public IntPtr Window;
        public uint Message;
        public IntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public NativePoint Point;
        public uint Private;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint { public int X; public int Y; }

    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out NativeMessage message, IntPtr window, uint first, uint last, uint remove);
    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref NativeMessage message);
    [DllImport("user32.dll")]
    private static extern IntPtr DispatchMessage(ref NativeMessage message);

    /// <summary>
    /// Drains every message now queued for this thread without blocking. The final argument 1 is
    /// PM_REMOVE, so each peeked message is taken off the queue before it is translated and
    /// dispatched. Called from the main loop and from both capture wait loops, so queued work keeps
    /// running while a command is in progress.
    /// </summary>
    private static void PumpMessages()
    {
        while (PeekMessage(out var message, IntPtr.Zero, 0, 0, 1))
        {
            TranslateMessage(ref message);
            DispatchMessage(ref message);
        }
    }

    /// <summary>
    /// All SDK calls made by commands run on this one thread, between message pumps.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Directory.CreateDirectory(TempRoot);
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        // Stdin is read on a worker thread so the main STA thread stays free to pump messages. End
        // of input stops the main loop once the lines before it are handled, as a shutdown command does.
        _ = Task.Run(() => { string? line; while ((line = Console.ReadLine()) != null) Commands.Enqueue(line); _inputEnded = true; });
        // Any exception escaping the loop, including a failed SDK initialization, is written as a
        // single error reply, and the finally block still cleans up.
        try
        {
            Console.Error.WriteLine("Canon SDK: initializing");
            Check(EDSDKLib.EDSDK.EdsInitializeSDK(), "initialize Canon EDSDK");
            _sdkLoaded = true;
            Console.Error.WriteLine("Canon SDK: ready");
            // Each pass handles at most one command, then pumps messages and sleeps 5 ms, so a
            // burst of lines is worked through one per pass.
            while (_running && !(_inputEnded && Commands.IsEmpty))
            {
                if (Commands.TryDequeue(out var line)) Process(line);
                PumpMessages();
                Thread.Sleep(5);
            }
        }
        catch (Exception ex)
        {
            Write(new Dictionary<string, object?> { ["ok"] = false, ["error"] = ex.Message });
        }
        finally
        {
            Disconnect();
            // The SDK is terminated only if initialization succeeded. Disconnect also works with
            // no camera open, because it returns early after clearing studio and external state.
            if (_sdkLoaded) EDSDKLib.EDSDK.EdsTerminateSDK();
        }
    }

    /// <summary>
    /// Parses one JSON object into a flat dictionary and dispatches on "command". Strings, booleans
    /// and numbers are kept, with numbers as double; nested objects, arrays and null become null,
    /// which the Value helpers treat as missing. Malformed JSON, a non-object root, an unknown
    /// command or any thrown error produces an ok:false reply, and the loop then carries on with
    /// the next line.
    /// </summary>
    private static void Process(string line)
    {
        try
        {
            var input = new Dictionary<string, object?>();
            using (var document = JsonDocument.Parse(line))
                foreach (var property in document.RootElement.EnumerateObject())
                    input[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString()
                        : property.Value.ValueKind == JsonValueKind.True ? true
                        : property.Value.ValueKind == JsonValueKind.False ? false
                        : property.Value.ValueKind == JsonValueKind.Number ? property.Value.GetDouble()
                        : null;
            // A missing command becomes "" and falls through to the unknown-command error.
            var command = Value(input, "command");
            if (command == "status") Status();
            else if (command == "live-start") { Connect(Value(input, "camera"), false); StartLive(); Ok(); }
            else if (command == "live-stop") { StopLive(); Ok(); }
            else if (command == "live-frame") LiveFrame();
            else if (command == "external-photo") ExternalPhoto(BoolValue(input, "enabled", false));
            else if (command == "studio-start") StudioStart(Value(input, "camera"), Value(input, "captureFormat"));
            else if (command == "studio-capture") StudioCapture(Value(input, "camera"), Value(input, "captureFormat"), BoolValue(input, "autoFocus", true), BoolValue(input, "pauseLiveView", false));
            else if (command == "studio-photo") StudioPhoto();
            else if (command == "studio-ack") StudioAck(Value(input, "token"));
            else if (command == "studio-stop") { StudioStop(); Ok(); }
            else if (command == "capture") Capture(Value(input, "camera"), BoolValue(input, "autoFocus", true), BoolValue(input, "pauseLiveView", false));
            else if (command == "settings-get") CameraSettings(Value(input, "camera"));
            else if (command == "settings-set") SetCameraSettings(input);
            else if (command == "shutdown") { Ok(); _running = false; }
            else throw new InvalidOperationException("Unknown Canon camera command");
        }
        catch (Exception ex) { Write(new Dictionary<string, object?> { ["ok"] = false, ["error"] = ex.Message }); }
    }
    /// <summary>
    /// Lists cameras without opening sessions. The port name is reported as id and is what Connect
    /// later matches. serialNumber is always empty, and a blank description falls back to "Canon
    /// EOS".
    /// </summary>
    private static void Status()
    {
        IntPtr list = IntPtr.Zero;
        var cameras = new List<object?>();
        try
        {
            Console.Error.WriteLine("Canon SDK: reading camera list");
            Check(EDSDKLib.EDSDK.EdsGetCameraList(out list), "read Canon camera list");
            Check(EDSDKLib.EDSDK.EdsGetChildCount(list, out int count), "count Canon cameras");
            Console.Error.WriteLine($"Canon SDK: found {count} camera(s)");
            for (int i = 0; i < count; i++)
            {
                IntPtr item;
                // If this read fails, the exception leaves the loop, but the finally below still
                // releases the list.
                Check(EDSDKLib.EDSDK.EdsGetChildAtIndex(list, i, out item), "read Canon camera");
                try
                {
                    Check(EDSDKLib.EDSDK.EdsGetDeviceInfo(item, out var info), "read Canon camera information");
                    cameras.Add(new Dictionary<string, object?>
                    {
                        ["id"] = info.szPortName,
                        ["serialNumber"] = "",
                        ["name"] = string.IsNullOrWhiteSpace(info.szDeviceDescription) ? "Canon EOS" : info.szDeviceDescription
                    });
                }
                finally { EDSDKLib.EDSDK.EdsRelease(item); }
            }
        }
        finally { if (list != IntPtr.Zero) EDSDKLib.EDSDK.EdsRelease(list); }
        Write(new Dictionary<string, object?> { ["ok"] = true, ["cameras"] = cameras });
    }
    private static void ConfigureJpegCapture()
    {
        // QualityFormat classifies this constant as "jpeg" (type byte 0x13, low half 0xFF0F), and
        // it is also the preferred "jpeg" code in SetImageQuality.
        const uint jpegLargeFine = 0x0013FF0F;
        Check(EDSDKLib.EDSDK.EdsSetPropertyData(_camera, 0x00000100, 0, sizeof(uint), jpegLargeFine), "set Canon JPEG Large/Fine quality");
        _jpegConfigured = true;
    }
    /// <summary>
    /// Opens or reuses a session on the camera whose port name equals id; an empty id takes the
    /// first camera whose device info can be read. Reuse needs the same id and two successful
    /// probes of the existing reference, so an unplugged camera is reopened instead. A new session
    /// first runs Disconnect, which also drops studio and external-photo state. It then registers
    /// the object handler, sets the capture destination to pc and reports host capacity.
    /// </summary>
    private static void Connect(string id, bool configureJpeg = true)
    {
        if (_camera != IntPtr.Zero && _cameraId == id && EDSDKLib.EDSDK.EdsGetDeviceInfo(_camera, out _) == 0 && EDSDKLib.EDSDK.EdsGetPropertyData(_camera, 0x00000100, 0, out _) == 0)
        {
            if (configureJpeg && !_jpegConfigured) ConfigureJpegCapture();
            return;
        }
        Disconnect();
        IntPtr list = IntPtr.Zero;
        try
        {
            Check(EDSDKLib.EDSDK.EdsGetCameraList(out list), "read Canon camera list");
            Check(EDSDKLib.EDSDK.EdsGetChildCount(list, out int count), "count Canon cameras");
            for (int i = 0; i < count; i++)
            {
                IntPtr item;
                Check(EDSDKLib.EDSDK.EdsGetChildAtIndex(list, i, out item), "read Canon camera");
                // The matching child becomes _camera and is not released here; every other child
                // is released below.
                if (EDSDKLib.EDSDK.EdsGetDeviceInfo(item, out var info) == 0 && (string.IsNullOrEmpty(id) || info.szPortName == id)) { _camera = item; _cameraId = info.szPortName; break; }
                EDSDKLib.EDSDK.EdsRelease(item);
            }
        }
        finally { if (list != IntPtr.Zero) EDSDKLib.EDSDK.EdsRelease(list); }
        if (_camera == IntPtr.Zero) throw new InvalidOperationException("Selected Canon camera was not found");
        Check(EDSDKLib.EDSDK.EdsOpenSession(_camera), "open Canon camera session");
        Check(EDSDKLib.EDSDK.EdsSetObjectEventHandler(_camera, 0x00000200, ObjectHandler, IntPtr.Zero), "register Canon capture handler");
        const uint pc = 2;
        Check(EDSDKLib.EDSDK.EdsSetPropertyData(_camera, 0x0000000b, 0, sizeof(uint), pc), "set Canon capture destination");
        // Reports int.MaxValue free clusters of 4096 bytes, so the camera sees ample host space.
        var capacity = new EDSDKLib.EDSDK.EdsCapacity { NumberOfFreeClusters = int.MaxValue, BytesPerSector = 4096, Reset = 1 };
        Check(EDSDKLib.EDSDK.EdsSetCapacity(_camera, capacity), "set Canon host capacity");
        if (configureJpeg) ConfigureJpegCapture();
    }
    /// <summary>
    /// Turns Live View mode on, then sets bit 0x2 in the output property while keeping its other
    /// bits. The read result is ignored: if the read fails, output stays 0 and only bit 0x2 is
    /// written.
    /// </summary>
    private static void StartLive()
    {
        uint mode = 1;
        Check(EDSDKLib.EDSDK.EdsSetPropertyData(_camera, 0x00000501, 0, sizeof(uint), mode), "enable Canon Live View");
        uint output = 0;
        _ = EDSDKLib.EDSDK.EdsGetPropertyData(_camera, 0x00000500, 0, out output);
        output |= 0x2;
        Check(EDSDKLib.EDSDK.EdsSetPropertyData(_camera, 0x00000500, 0, sizeof(uint), output), "send Canon Live View to PC");
        _live = true;
    }
    /// <summary>
    /// Reads exposure and status properties and replies with them and every option list. A failed
    /// read leaves its field at 0. The command fails only when shutter, aperture, ISO, battery,
    /// mode and quality reads all fail; exposure compensation, metering and white balance reads are
    /// never checked.
    /// </summary>
    private static void CameraSettings(string id)
    {
        Connect(id, false);
        uint tv = 0, av = 0, iso = 0, kelvin = 0, battery = 0, mode = 0, exposureCompensation = 0, metering = 0, whiteBalance = 0, quality = 0;
        var tvError = EDSDKLib.EDSDK.EdsGetPropertyData(_camera, PropTv, 0, out tv);
        var avError = EDSDKLib.EDSDK.EdsGetPropertyData(_camera, PropAv, 0, out av);
        var isoError = EDSDKLib.EDSDK.EdsGetPropertyData(_camera, PropIso, 0, out iso);
        var batteryError = EDSDKLib.EDSDK.EdsGetPropertyData(_camera, PropBatteryLevel, 0, out battery);
        var modeKnown = EDSDKLib.EDSDK.EdsGetPropertyData(_camera, PropAEMode, 0, out mode) == 0;
        _ = EDSDKLib.EDSDK.EdsGetPropertyData(_camera, PropExposureCompensation, 0, out exposureCompensation);
        _ = EDSDKLib.EDSDK.EdsGetPropertyData(_camera, PropMeteringMode, 0, out metering);
        _ = EDSDKLib.EDSDK.EdsGetPropertyData(_camera, PropWhiteBalance, 0, out whiteBalance);
        var qualityError = EDSDKLib.EDSDK.EdsGetPropertyData(_camera, 0x00000100, 0, out quality);
        // When all six checked reads failed, the quality read's error code is reported as the
        // cause.
        if (tvError != 0 && avError != 0 && isoError != 0 && batteryError != 0 && !modeKnown && qualityError != 0) Check(qualityError, "read Canon camera settings");
        var kelvinSupported = EDSDKLib.EDSDK.EdsGetPropertyData(_camera, PropColorTemperature, 0, out kelvin) == 0;
        Write(new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["shutter"] = tv,
            ["aperture"] = av,
            ["iso"] = iso,
            ["kelvin"] = kelvin,
            ["kelvinSupported"] = kelvinSupported,
            ["battery"] = batteryError != 0 ? "Unavailable" : battery == uint.MaxValue ? "AC power" : battery <= 100 ? $"{battery}%" : "Unavailable",
            ["mode"] = modeKnown ? ModeLabel(mode) : "Unavailable",
            ["exposureCompensation"] = exposureCompensation,
            ["meteringMode"] = metering,
            ["whiteBalance"] = whiteBalance,
            ["imageQuality"] = QualityFormat(quality),
            ["exposureCompensationOptions"] = PropertyOptions(PropExposureCompensation, ExposureCompensationLabel),
            ["meteringModeOptions"] = PropertyOptions(PropMeteringMode, MeteringLabel),
            ["whiteBalanceOptions"] = PropertyOptions(PropWhiteBalance, WhiteBalanceLabel),
            ["imageQualityOptions"] = ImageQualityOptions(),
            ["shutterOptions"] = PropertyOptions(PropTv, true),
            ["apertureOptions"] = PropertyOptions(PropAv, false),
            ["isoOptions"] = PropertyOptions(PropIso, false, true)
        });
    }
    /// <summary>
    /// Applies only the keys present in the request, in a fixed order. The first failure throws and
    /// leaves earlier changes in place. It ends with a fresh CameraSettings read, so the reply
    /// shows the values the camera now reports.
    /// </summary>
    private static void SetCameraSettings(Dictionary<string, object?> input)
    {
        Connect(Value(input, "camera"), false);
        if (input.ContainsKey("shutter")) SetSupportedProperty(PropTv, UIntValue(input, "shutter"), "set Canon shutter speed");
        if (input.ContainsKey("aperture")) SetSupportedProperty(PropAv, UIntValue(input, "aperture"), "set Canon aperture");
        if (input.ContainsKey("iso")) SetSupportedProperty(PropIso, UIntValue(input, "iso"), "set Canon ISO");
        if (input.ContainsKey("exposureCompensation")) SetSupportedProperty(PropExposureCompensation, UIntValue(input, "exposureCompensation"), "set Canon exposure compensation");
        if (input.ContainsKey("meteringMode")) SetSupportedProperty(PropMeteringMode, UIntValue(input, "meteringMode"), "set Canon metering mode");
        if (input.ContainsKey("whiteBalance")) SetSupportedProperty(PropWhiteBalance, UIntValue(input, "whiteBalance"), "set Canon white balance");
        // Changing quality also clears _jpegConfigured, so a later capture command reapplies JPEG
        // Large/Fine.
        if (input.ContainsKey("imageQuality")) SetImageQuality(Value(input, "imageQuality"));
        if (input.ContainsKey("kelvin"))
        {
            // Clamped to 2500..10000: 12000 becomes 10000 and 2000 becomes 2500. Convert.ToUInt32
            // rounds a fractional number and throws when it is out of uint range, before the clamp
            // runs.
            var kelvin = Math.Max(2500, Math.Min(10000, UIntValue(input, "kelvin")));
            // White balance is switched to the color-temperature mode before the temperature is
            // written. Neither write goes through SetSupportedProperty's allowed-list check.
            Check(EDSDKLib.EDSDK.EdsSetPropertyData(_camera, PropWhiteBalance, 0, sizeof(uint), WhiteBalanceColorTemperature), "set Canon white balance mode");
            Check(EDSDKLib.EDSDK.EdsSetPropertyData(_camera, PropColorTemperature, 0, sizeof(uint), kelvin), "set Canon color temperature");
        }
        CameraSettings(Value(input, "camera"));
    }
    /// <summary>
    /// Lists the values the camera currently allows for a property. Labels are shutter speeds when
    /// shutter is true, else ISO when iso is true, else apertures. A failed description read gives
    /// an empty list, not an error.
    /// </summary>
    private static List<object?> PropertyOptions(uint property, bool shutter, bool iso = false)
    {
        var options = new List<object?>();
        if (EDSDKLib.EDSDK.EdsGetPropertyDesc(_camera, property, out var values) != 0) return options;
        for (var i = 0; i < values.NumElements; i++)
        {
            var value = (uint)values.PropDesc[i];
            options.Add(new Dictionary<string, object?> { ["value"] = value, ["label"] = shutter ? ShutterLabel(value) : iso ? IsoLabel(value) : ApertureLabel(value) });
        }
        return options;
    }
    /// <summary>
    /// Same as the overload above, but the label function is passed in.
    /// </summary>
    private static List<object?> PropertyOptions(uint property, Func<uint, string> label)
    {
        var options = new List<object?>();
        if (EDSDKLib.EDSDK.EdsGetPropertyDesc(_camera, property, out var values) != 0) return options;
        for (var i = 0; i < values.NumElements; i++)
        {
            var value = (uint)values.PropDesc[i];
            options.Add(new Dictionary<string, object?> { ["value"] = value, ["label"] = label(value) });
        }
        return options;
    }
    private static string ModeLabel(uint value)
    {
        var modes = new[] { "P", "Tv", "Av", "M", "Bulb" };
        // Example: 3 gives "M"; 7 is past the five names and gives "Mode 0x7".
        return value < modes.Length ? modes[value] : $"Mode 0x{value:X}";
    }
    private static string ExposureCompensationLabel(uint value)
    {
        // The low byte is read as a signed count of eighth stops, where 3 and 5 eighths stand for
        // one and two thirds. For example 0x18 (24) gives +3 EV, 0x0B (11) gives +1.33 EV, and
        // 0xF8 (-8) gives -1 EV.
        var steps = (sbyte)(byte)value;
        // More examples: 0x1D (29) splits into 3 whole steps and 5 eighths, giving "+3.67 EV". -11
        // splits into -1 and -3, giving "-1.33 EV". A remainder of 4 falls to the default arm and
        // adds half a stop.
        var ev = steps / 8 + (steps % 8) switch { 3 => 1 / 3.0, 5 => 2 / 3.0, -3 => -1 / 3.0, -5 => -2 / 3.0, var eighths => eighths / 8.0 };
        return ev == 0 ? "0 EV" : $"{(ev > 0 ? "+" : "")}{ev:0.##} EV";
    }
    private static string MeteringLabel(uint value) => value switch { 1 => "Spot", 3 => "Evaluative", 4 => "Partial", 5 => "Center-weighted", _ => $"Mode {value}" };
    private static string WhiteBalanceLabel(uint value) => value switch { 0 => "Auto", 1 => "Daylight", 2 => "Cloudy", 3 => "Tungsten", 4 => "Fluorescent", 5 => "Flash", 6 => "Custom", 8 => "Shade", 9 => "Color temperature", _ => $"Mode {value}" };
    /// <summary>
    /// Classifies a quality code by its bit fields: bits 16 to 23 form a type byte, and the low 16
    /// bits are compared with 0xFF0F. 0x0064FF0F has type 0x64 and low half 0xFF0F, so it is "raw".
    /// 0x0013FF0F has type 0x13, so it is "jpeg". 0x00640013 has type 0x64 but a different low
    /// half, so it is "jpeg-raw". Anything else, including 0, gives "", which callers treat as
    /// unsupported.
    /// </summary>
    private static string QualityFormat(uint value)
    {
        var type = (value >> 16) & 0xff;
        if ((value & 0xffff) == 0xff0f && (type == 0x64 || type == 0x63)) return "raw";
        if ((value & 0xffff) == 0xff0f && (type == 0x10 || type == 0x12 || type == 0x13)) return "jpeg";
        if (type == 0x64 || type == 0x63) return "jpeg-raw";
        return "";
    }
    /// <summary>
    /// Yields one option per format the camera offers. The seen set collapses several codes of the
    /// same format into a single entry, and codes QualityFormat cannot classify are dropped.
    /// </summary>
    private static List<object?> ImageQualityOptions()
    {
        var options = new List<object?>();
        if (EDSDKLib.EDSDK.EdsGetPropertyDesc(_camera, 0x00000100, out var values) != 0) return options;
        var seen = new HashSet<string>();
        for (var i = 0; i < values.NumElements; i++)
        {
            var format = QualityFormat((uint)values.PropDesc[i]);
            if (format.Length > 0 && seen.Add(format)) options.Add(new Dictionary<string, object?> { ["value"] = format, ["label"] = format == "jpeg" ? "JPEG" : format == "raw" ? "RAW" : "JPEG + RAW" });
        }
        return options;
    }
    /// <summary>
    /// Picks an allowed code for the requested format: the preferred code when the camera lists it,
    /// else the first allowed code of that format. selected == 0 means none was found; it cannot
    /// collide with a real match because QualityFormat(0) is "". Throws when the format is unknown
    /// or this camera does not offer it.
    /// </summary>
    private static void SetImageQuality(string format)
    {
        if (format != "jpeg" && format != "raw" && format != "jpeg-raw") throw new InvalidOperationException("Unsupported Canon image quality");
        Check(EDSDKLib.EDSDK.EdsGetPropertyDesc(_camera, 0x00000100, out var values), "read Canon image quality choices");
        uint selected = 0;
        for (var i = 0; i < values.NumElements; i++)
        {
            var value = (uint)values.PropDesc[i];
            if (QualityFormat(value) != format) continue;
            if (selected == 0) selected = value;
            // The preferred codes are the ones traced in QualityFormat. A match stops the loop;
            // otherwise the loop keeps looking after taking the first fallback.
            if ((int)value == (format == "jpeg" ? 0x0013FF0F : format == "raw" ? 0x0064FF0F : 0x00640013)) { selected = value; break; }
        }
        if (selected == 0) throw new InvalidOperationException("This Canon camera does not support the selected image quality");
        Check(EDSDKLib.EDSDK.EdsSetPropertyData(_camera, 0x00000100, 0, sizeof(uint), selected), "set Canon image quality");
        _jpegConfigured = false;
    }
    /// <summary>
    /// 0 means Auto; values missing from the table are shown in hex, so 74 gives "0x4A".
    /// </summary>
    private static string IsoLabel(uint value)
    {
        if (value == 0) return "Auto";
        var labels = new Dictionary<uint, string> { [40]="6", [48]="12", [56]="25", [64]="50", [72]="100", [75]="125", [77]="160", [80]="200", [83]="250", [85]="320", [88]="400", [91]="500", [93]="640", [96]="800", [99]="1000", [101]="1250", [104]="1600", [107]="2000", [109]="2500", [112]="3200", [115]="4000", [117]="5000", [120]="6400", [123]="8000", [125]="10000", [128]="12800", [131]="16000", [133]="20000", [136]="25600", [139]="32000", [141]="40000", [144]="51200", [147]="64000", [149]="80000", [152]="102400" };
        return labels.TryGetValue(value, out var label) ? label : $"0x{value:X}";
    }
    /// <summary>
    /// Writes the value only after confirming it appears in the camera's allowed list for the
    /// property. A failed list read or an unlisted value throws before anything is written; action
    /// names the write in the error text.
    /// </summary>
    private static void SetSupportedProperty(uint property, uint value, string action)
    {
        Check(EDSDKLib.EDSDK.EdsGetPropertyDesc(_camera, property, out var values), "read Canon exposure choices");
        var supported = false;
        // Every entry is compared, with the uint cast to int to match the list's element type.
        for (var i = 0; i < values.NumElements; i++) supported |= values.PropDesc[i] == (int)value;
        if (!supported) throw new InvalidOperationException("The selected exposure value is not supported by this camera");
        Check(EDSDKLib.EDSDK.EdsSetPropertyData(_camera, property, 0, sizeof(uint), value), action);
    }
    /// <summary>
    /// Codes missing from the table are shown as "0x" plus the hex value.
    /// </summary>
    private static string ShutterLabel(uint value)
    {
        var labels = new Dictionary<uint, string> { [12]="Bulb", [16]="30\"", [19]="25\"", [20]="20\"", [24]="15\"", [27]="13\"", [28]="10\"", [32]="8\"", [35]="6\"", [37]="5\"", [40]="4\"", [43]="3.2\"", [44]="3\"", [45]="2.5\"", [48]="2\"", [51]="1.6\"", [52]="1.5\"", [53]="1.3\"", [56]="1\"", [59]="0.8\"", [60]="0.7\"", [61]="0.6\"", [64]="0.5\"", [67]="0.4\"", [68]="0.3\"", [72]="1/4", [75]="1/5", [76]="1/6", [80]="1/8", [83]="1/10", [84]="1/10", [85]="1/13", [88]="1/15", [91]="1/20", [92]="1/20", [93]="1/25", [96]="1/30", [99]="1/40", [100]="1/45", [101]="1/50", [104]="1/60", [107]="1/80", [108]="1/90", [109]="1/100", [112]="1/125", [115]="1/160", [116]="1/180", [117]="1/200", [120]="1/250", [123]="1/320", [124]="1/350", [125]="1/400", [128]="1/500", [131]="1/640", [132]="1/750", [133]="1/800", [136]="1/1000", [139]="1/1250", [140]="1/1500", [141]="1/1600", [144]="1/2000", [147]="1/2500", [148]="1/3000", [149]="1/3200", [152]="1/4000", [155]="1/5000", [156]="1/6000", [157]="1/6400", [160]="1/8000" };
        return labels.TryGetValue(value, out var label) ? label : $"0x{value:X}";
    }
    private static string ApertureLabel(uint value)
    {
        var labels = new Dictionary<uint, string> { [8]="F1.0", [11]="F1.1", [12]="F1.2", [13]="F1.2", [16]="F1.4", [19]="F1.6", [20]="F1.8", [21]="F1.8", [24]="F2.0", [27]="F2.2", [28]="F2.5", [29]="F2.5", [32]="F2.8", [35]="F3.2", [36]="F3.5", [37]="F3.5", [40]="F4.0", [43]="F4.5", [44]="F4.5", [45]="F5.0", [48]="F5.6", [51]="F6.3", [52]="F6.7", [53]="F7.1", [56]="F8.0", [59]="F9.0", [60]="F9.5", [61]="F10", [64]="F11", [67]="F13", [68]="F13", [69]="F14", [72]="F16", [75]="F18", [76]="F19", [77]="F20", [80]="F22", [83]="F25", [84]="F27", [85]="F29", [88]="F32", [91]="F36", [92]="F38", [93]="F40", [96]="F45", [99]="F51", [100]="F54", [101]="F57", [104]="F64", [107]="F72", [108]="F76", [109]="F80", [112]="F91" };
        return labels.TryGetValue(value, out var label) ? label : $"0x{value:X}";
    }
    /// <summary>
    /// Clears only the output bit that StartLive set and ignores SDK errors, so it can run during
    /// cleanup. It does nothing when no camera is open or Live View was not started here.
    /// </summary>
    private static void StopLive()
    {
        if (_camera == IntPtr.Zero || !_live) return;
        uint output = 0;
        _ = EDSDKLib.EDSDK.EdsGetPropertyData(_camera, 0x00000500, 0, out output);
        output &= ~0x2u;
        _ = EDSDKLib.EDSDK.EdsSetPropertyData(_camera, 0x00000500, 0, sizeof(uint), output);
        _live = false;
    }
    /// <summary>
    /// Downloads one Live View frame into an SDK memory stream and copies it to live.jpg under
    /// TempRoot, overwriting the previous frame. The reply carries that path. The image and stream
    /// references are released on success and failure alike.
    /// </summary>
    private static void LiveFrame()
    {
        if (_camera == IntPtr.Zero || !_live) throw new InvalidOperationException("Canon Live View is not running");
        IntPtr stream = IntPtr.Zero, image = IntPtr.Zero;
        try
        {
            Check(EDSDKLib.EDSDK.EdsCreateMemoryStream(4 * 1024 * 1024, out stream), "create Canon Live View buffer");
            Check(EDSDKLib.EDSDK.EdsCreateEvfImageRef(stream, out image), "create Canon Live View image");
            var result = EDSDKLib.EDSDK.EdsDownloadEvfImage(_camera, image);
            if (result != 0) Check(result, "read Canon Live View frame");
            Check(EDSDKLib.EDSDK.EdsGetLength(stream, out var length), "read Canon Live View size");
            Check(EDSDKLib.EDSDK.EdsGetPointer(stream, out var pointer), "read Canon Live View data");
            // Rejects an empty frame or one over 16 MB; the bound also keeps the length within the
            // int used for the managed buffer.
            if (length == 0 || length > 16 * 1024 * 1024) throw new InvalidOperationException("Canon returned an invalid Live View frame");
            var bytes = new byte[(int)length];
            Marshal.Copy(pointer, bytes, 0, bytes.Length);
            var path = Path.Combine(TempRoot, "live.jpg");
            File.WriteAllBytes(path, bytes);
            Write(new Dictionary<string, object?> { ["ok"] = true, ["path"] = path, ["contentType"] = "image/jpeg" });
        }
        finally
        {
            if (image != IntPtr.Zero) EDSDKLib.EDSDK.EdsRelease(image);
            if (stream != IntPtr.Zero) EDSDKLib.EDSDK.EdsRelease(stream);
        }
    }
    /// <summary>
    /// Takes one JPEG with a software shutter press and replies with its path. HandleObjectEvent
    /// stores the file in _capturedPath while the wait loop below pumps messages, and the file is
    /// left in TempRoot for the caller.
    /// </summary>
    private static void Capture(string id, bool autoFocus, bool pauseLiveView)
    {
        Connect(id, configureJpeg: true);
        // Live View is paused only when the caller asks and it is running; the finally block
        // restarts it.
        var liveWasRunning = pauseLiveView && _live;
        var path = "";
        // Setting this flag sends the next JPEG to this call; external-photo delivery and studio
        // mode are switched off so the shot cannot be handed to those paths.
        _softwareCapture = true;
        _externalEnabled = false; ClearExternalPhoto();
        _studioEnabled = false;
        // Clears any signal left over from an earlier capture or handler failure.
        Captured.Reset();
        if (liveWasRunning) StopLive();
        try
        {
            // Cleared under the lock so a path from an earlier shot cannot be returned for this
            // one.
            lock (CaptureLock) _capturedPath = "";
            var shutter = autoFocus ? EDSDKLib.EDSDK.EdsShutterButton.CameraCommand_ShutterButton_Completely : EDSDKLib.EDSDK.EdsShutterButton.CameraCommand_ShutterButton_Completely_NonAF;
            Check(EDSDKLib.EDSDK.EdsSendCommand(_camera, 0x00000004, (int)shutter), "release Canon shutter");
            // Releases the shutter button again; the result is ignored.
            _ = EDSDKLib.EDSDK.EdsSendCommand(_camera, 0x00000004, (int)EDSDKLib.EDSDK.EdsShutterButton.CameraCommand_ShutterButton_OFF);
            // Waits up to 35 seconds in 20 ms slices, pumping between waits. A handler failure
            // also sets the event, which ends the wait with an empty path and so leads to the
            // timeout error below.
            var deadline = DateTime.UtcNow.AddSeconds(35);
            while (DateTime.UtcNow < deadline)
            {
                PumpMessages();
                if (Captured.WaitOne(20)) break;
            }
            lock (CaptureLock) path = _capturedPath;
            if (string.IsNullOrEmpty(path)) throw new TimeoutException("Timed out waiting for a Canon JPEG photo. Set the camera image quality to JPEG or JPEG + RAW.");
        }
        finally
        {
            // Later shots are no longer claimed by this path. External and studio delivery stay
            // off until their commands turn them on again.
            _softwareCapture = false;
            if (liveWasRunning) StartLive();
        }
        Write(new Dictionary<string, object?> { ["ok"] = true, ["path"] = path, ["filename"] = Path.GetFileName(path), ["contentType"] = "image/jpeg" });
    }
    /// <summary>
    /// Studio mode stays on until studio-stop, studio-capture or a disconnect; until then, shots
    /// queue for studio-photo.
    /// </summary>
    private static void StudioStart(string id, string format)
    {
        ConfigureStudio(id, format);
        Ok();
    }
    /// <summary>
    /// Checks the format before touching the camera, sets image quality to match it and turns
    /// studio routing on. External-photo delivery is switched off and its held file deleted. This
    /// is the only place a recorded studio failure is reset.
    /// </summary>
    private static void ConfigureStudio(string id, string format)
    {
        if (format != "jpeg" && format != "raw" && format != "jpeg-raw") throw new InvalidOperationException("Unsupported Canon Studio capture format");
        Connect(id, false);
        _externalEnabled = false; ClearExternalPhoto();
        SetImageQuality(format);
        _jpegConfigured = false;
        _studioFormat = format;
        _studioEnabled = true;
        _studioError = "";
    }
    /// <summary>
    /// Takes one studio shot and waits for it. Earlier studio state and queued photos are discarded
    /// along with their files, Live View is paused if running, and studio mode is configured. The
    /// wait ends when a transfer is queued, an error is recorded or 45 seconds pass. Studio mode is
    /// off again before the reply, and the returned files stay on disk.
    /// </summary>
    private static void StudioCapture(string id, string format, bool autoFocus, bool pauseLiveView)
    {
        StudioStop();
        // Stale transfers are deleted so that the next queued item can only be this shot.
        while (StudioPhotos.TryDequeue(out var stale)) { try { File.Delete(stale.Path); } catch { } if (!string.IsNullOrEmpty(stale.CompanionPath)) { try { File.Delete(stale.CompanionPath); } catch { } } }
        Connect(id, false);
        var liveWasRunning = _live;
        if (liveWasRunning) StopLive();
        StudioTransfer? transfer = null;
        try
        {
            ConfigureStudio(id, format);
            var shutter = autoFocus ? EDSDKLib.EDSDK.EdsShutterButton.CameraCommand_ShutterButton_Completely : EDSDKLib.EDSDK.EdsShutterButton.CameraCommand_ShutterButton_Completely_NonAF;
            Check(EDSDKLib.EDSDK.EdsSendCommand(_camera, 0x00000004, (int)shutter), "release Canon shutter");
            _ = EDSDKLib.EDSDK.EdsSendCommand(_camera, 0x00000004, (int)EDSDKLib.EDSDK.EdsShutterButton.CameraCommand_ShutterButton_OFF);
            var deadline = DateTime.UtcNow.AddSeconds(45);
            // For jpeg-raw, a transfer is queued only once both halves have arrived, so the wait
            // covers both downloads.
            while (DateTime.UtcNow < deadline && StudioPhotos.Count == 0 && string.IsNullOrEmpty(_studioError)) { PumpMessages(); Thread.Sleep(20); }
            if (!string.IsNullOrEmpty(_studioError)) throw new InvalidOperationException(_studioError);
            if (StudioPhotos.Count == 0) throw new TimeoutException("Timed out waiting for Canon photo transfer");
            transfer = StudioPhotos.Dequeue();
        }
        finally { StudioStop(); if (liveWasRunning) StartLive(); }
        // jpeg puts the file in path and leaves rawPath empty. raw leaves path empty and puts the
        // file in rawPath. jpeg-raw puts the JPEG in path and the RAW in rawPath.
        var pendingPath = format == "jpeg-raw" ? transfer.CompanionPath : format == "jpeg" ? transfer.Path : "";
        Write(new Dictionary<string, object?> { ["ok"] = true, ["path"] = pendingPath, ["rawPath"] = format == "jpeg" ? "" : transfer.Path, ["filename"] = transfer.Filename });
    }
    /// <summary>
    /// Turns studio routing off and deletes the files of half-finished pairs. Completed transfers
    /// stay queued for studio-photo and studio-ack.
    /// </summary>
    private static void StudioStop()
    {
        _studioEnabled = false;
        foreach (var pair in StudioPairs.Values) { if (!string.IsNullOrEmpty(pair.Path)) { try { File.Delete(pair.Path); } catch { } } if (!string.IsNullOrEmpty(pair.CompanionPath)) { try { File.Delete(pair.CompanionPath); } catch { } } }
        StudioPairs.Clear();
    }
    /// <summary>
    /// Checks studio state without consuming anything. It reports a recorded error, fails if any
    /// pair has waited over 30 seconds for its partner, and otherwise returns the head of the
    /// queue, or empty strings when nothing is pending. The token is the head file's name, which
    /// studio-ack must send back.
    /// </summary>
    private static void StudioPhoto()
    {
        if (!string.IsNullOrEmpty(_studioError)) throw new InvalidOperationException(_studioError);
        foreach (var pair in StudioPairs.Values) if (DateTime.UtcNow - pair.StartedAt > TimeSpan.FromSeconds(30)) throw new InvalidOperationException("Canon RAW + JPEG transfer is incomplete");
        var transfer = StudioPhotos.Count > 0 ? StudioPhotos.Peek() : null;
        Write(new Dictionary<string, object?> { ["ok"] = true, ["path"] = transfer is null ? "" : transfer.Path, ["token"] = transfer is null ? "" : Path.GetFileName(transfer.Path), ["filename"] = transfer is null ? "" : transfer.Filename, ["previewPath"] = transfer is null ? "" : transfer.CompanionPath });
    }
    /// <summary>
    /// Only the head of the queue can be acknowledged, and only with its current token; the
    /// transfer is then removed and its files deleted.
    /// </summary>
    private static void StudioAck(string token)
    {
        if (StudioPhotos.Count == 0 || Path.GetFileName(StudioPhotos.Peek().Path) != token) throw new InvalidOperationException("Studio photo token is no longer pending");
        var transfer = StudioPhotos.Dequeue();
        try { File.Delete(transfer.Path); } catch { }
        if (!string.IsNullOrEmpty(transfer.CompanionPath)) { try { File.Delete(transfer.CompanionPath); } catch { } }
        Ok();
    }
    /// <summary>
    /// Object event callback passed to the SDK. Only one event id with a non-null item is handled;
    /// anything else is released and answered with 0. A handled file is filtered by extension and
    /// downloaded into TempRoot under a fresh name. It then goes to the first that applies: studio
    /// mode, a pending software capture, or an empty external-photo slot; otherwise it is deleted.
    /// </summary>
    private static uint HandleObjectEvent(uint eventId, IntPtr item, IntPtr context)
    {
        if (eventId != 0x00000208 || item == IntPtr.Zero)
        {
            if (item != IntPtr.Zero) EDSDKLib.EDSDK.EdsRelease(item);
            return 0;
        }
        IntPtr stream = IntPtr.Zero;
        try
        {
            Check(EDSDKLib.EDSDK.EdsGetDirectoryItemInfo(item, out var info), "read captured Canon photo");
            var extension = Path.GetExtension(info.szFileName);
            // A name with no extension is treated as a JPEG.
            if (string.IsNullOrWhiteSpace(extension)) extension = ".jpg";
            var isRaw = extension.Equals(".cr2", StringComparison.OrdinalIgnoreCase) || extension.Equals(".cr3", StringComparison.OrdinalIgnoreCase) || extension.Equals(".dng", StringComparison.OrdinalIgnoreCase);
            var isJpeg = extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase);
            // Outside studio mode only JPEGs are kept. In studio mode RAW files are kept too, but
            // the chosen format drops the other kind: "jpeg" cancels RAW and "raw" cancels JPEG.
            // Example: a .CR3 outside studio mode, or a .JPG while the studio format is "raw", is
            // cancelled. Any other extension, such as .MOV, is always cancelled.
            if (!isJpeg && !(_studioEnabled && isRaw) || _studioEnabled && ((_studioFormat == "jpeg" && isRaw) || (_studioFormat == "raw" && isJpeg)))
            {
                _ = EDSDKLib.EDSDK.EdsDownloadCancel(item);
                return 0;
            }
            // A new GUID in each name keeps downloads distinct, so repeated shots never overwrite
            // each other.
            var path = Path.Combine(TempRoot, (_studioEnabled ? "studio-" : "capture-") + Guid.NewGuid().ToString("N") + extension);
            Check(EDSDKLib.EDSDK.EdsCreateFileStream(path, EDSDKLib.EDSDK.EdsFileCreateDisposition.CreateAlways, EDSDKLib.EDSDK.EdsAccess.ReadWrite, out stream), "create captured Canon photo");
            Check(EDSDKLib.EDSDK.EdsDownload(item, info.Size, stream), "download captured Canon photo");
            Check(EDSDKLib.EDSDK.EdsDownloadComplete(item), "finish captured Canon photo");
            if (_studioEnabled)
            {
                var name = Path.GetFileName(info.szFileName);
                if (_studioFormat == "jpeg-raw")
                {
                    // Both halves of a pair share the camera's base name: IMG_0001.CR3 and
                    // IMG_0001.JPG both map to key IMG_0001, in either arrival order.
                    var key = Path.GetFileNameWithoutExtension(name).ToUpperInvariant();
                    if (!StudioPairs.TryGetValue(key, out var transfer)) { transfer = new StudioTransfer(); StudioPairs[key] = transfer; }
                    if (isRaw) { transfer.Path = path; transfer.Filename = name; }
                    else transfer.CompanionPath = path;
                    if (!string.IsNullOrEmpty(transfer.Path) && !string.IsNullOrEmpty(transfer.CompanionPath)) { StudioPairs.Remove(key); StudioPhotos.Enqueue(transfer); }
                }
                else StudioPhotos.Enqueue(new StudioTransfer { Path = path, Filename = name });
            }
            else if (_softwareCapture)
            {
                // The path is stored under the lock before the event is set, so Capture finds it
                // once woken.
                lock (CaptureLock) _capturedPath = path;
                Captured.Set();
            }
            else if (_externalEnabled && string.IsNullOrEmpty(_externalPath)) _externalPath = path;
            else { EDSDKLib.EDSDK.EdsRelease(stream); stream = IntPtr.Zero; File.Delete(path); }
        }
        catch (Exception ex) { if (_studioEnabled) _studioError = "Canon RAW transfer failed: " + ex.Message; Captured.Set(); }
        finally { if (stream != IntPtr.Zero) EDSDKLib.EDSDK.EdsRelease(stream); EDSDKLib.EDSDK.EdsRelease(item); }
        return 0;
    }
    /// <summary>
    /// Deletes the held external photo if there is one, ignoring delete errors, then empties the
    /// slot.
    /// </summary>
    private static void ClearExternalPhoto() { if (!string.IsNullOrEmpty(_externalPath)) { try { File.Delete(_externalPath); } catch { } } _externalPath = ""; }
    /// <summary>
    /// With enabled true, returns the held path and clears the slot without deleting the file,
    /// leaving room for the next camera-triggered shot; the path is "" when nothing has arrived.
    /// With false, delivery stops and any held file is deleted.
    /// </summary>
    private static void ExternalPhoto(bool enabled)
    {
        _externalEnabled = enabled;
        if (!enabled) { ClearExternalPhoto(); Ok(); return; }
        var path = _externalPath; _externalPath = "";
        Write(new Dictionary<string, object?> { ["ok"] = true, ["path"] = path, ["contentType"] = "image/jpeg" });
    }
    /// <summary>
    /// Clears studio and external-photo state even when no camera is open. It then stops Live View,
    /// closes the session and releases the camera reference, without checking the SDK results.
    /// </summary>
    private static void Disconnect()
    {
        StudioStop();
        _externalEnabled = false; ClearExternalPhoto();
        if (_camera == IntPtr.Zero) return;
        StopLive();
        EDSDKLib.EDSDK.EdsCloseSession(_camera);
        EDSDKLib.EDSDK.EdsRelease(_camera);
        _camera = IntPtr.Zero;
        _cameraId = "";
        _jpegConfigured = false;
    }
    /// <summary>
    /// Turns any nonzero SDK result into an exception whose message names the action and gives the
    /// code as eight hex digits.
    /// </summary>
    private static void Check(uint error, string action) { if (error != 0) throw new InvalidOperationException($"Unable to {action} (EDSDK 0x{error:X8})"); }
    /// <summary>
    /// A missing or null key reads as "", and a number becomes its string form.
    /// </summary>
    private static string Value(Dictionary<string, object?> input, string key) => input.TryGetValue(key, out var value) && value is not null ? Convert.ToString(value)! : "";
    /// <summary>
    /// Convert.ToBoolean accepts JSON booleans, "true" or "false" strings and numbers, where any
    /// nonzero number is true.
    /// </summary>
    private static bool BoolValue(Dictionary<string, object?> input, string key, bool fallback) => input.TryGetValue(key, out var value) && value is not null ? Convert.ToBoolean(value) : fallback;
    /// <summary>
    /// Unlike the other helpers, this throws when the key is missing; Convert.ToUInt32 rounds
    /// fractional numbers.
    /// </summary>
    private static uint UIntValue(Dictionary<string, object?> input, string key) => input.TryGetValue(key, out var value) && value is not null ? Convert.ToUInt32(value) : throw new InvalidOperationException("Missing Canon camera setting: " + key);
    private static void Ok() => Write(new Dictionary<string, object?> { ["ok"] = true });
    /// <summary>
    /// Flushed after each line so the reading process sees every reply at once.
    /// </summary>
    private static void Write(object value) { Console.WriteLine(JsonSerializer.Serialize(value)); Console.Out.Flush(); }
}
