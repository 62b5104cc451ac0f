// Stand-in for a Nikon camera behind the SDK's C# wrapper, not the real SDK: each enum capability is a
// short list of labels, and a shot hands out the bytes of scene.jpg and scene.raw beside the module.
namespace Nikon;

/// <summary>
/// Holds each capability's label list with its chosen index, changed only through SetEnum, while
/// GetEnum hands out copies. Capture reads the quality label at the moment of the call and gives
/// the image bytes to ImageReady handlers, with shots numbered per device from 1.
/// </summary>
public delegate void ImageReadyDelegate(NikonDevice sender, NikonImage image);

public sealed class NikonDevice(uint id, string name, string folder)
{
    private readonly Dictionary<eNkMAIDCapability, NikonEnum> _enums = new()
    {
        [eNkMAIDCapability.kNkMAIDCapability_ShutterSpeed] = new(["1/30", "1/60", "1/125", "1/250"], 1),
        [eNkMAIDCapability.kNkMAIDCapability_Aperture] = new(["f/2.8", "f/4", "f/5.6", "f/8"], 1),
        [eNkMAIDCapability.kNkMAIDCapability_IsoControl] = new(["100", "200", "400", "800"], 0),
        [eNkMAIDCapability.kNkMAIDCapability_WBTuneColorTemp] = new(["2500K", "3200K", "4800K", "5200K", "6500K", "10000K"], 3),
        [eNkMAIDCapability.kNkMAIDCapability_ExposureMode] = new(["Program", "Shutter priority", "Aperture priority", "Manual"], 3),
        [eNkMAIDCapability.kNkMAIDCapability_ExposureComp] = new(["-1", "0", "+1"], 1),
        [eNkMAIDCapability.kNkMAIDCapability_MeteringMode] = new(["Matrix", "Center-weighted", "Spot"], 0),
        [eNkMAIDCapability.kNkMAIDCapability_WBMode] = new(["Auto", "Daylight", "Cloudy", "Incandescent", "Color temperature"], 0),
        [eNkMAIDCapability.kNkMAIDCapability_QualityModeNew] = new(["JPEG Normal", "JPEG Fine", "RAW", "RAW + JPEG Fine"], 0),
        [eNkMAIDCapability.kNkMAIDCapability_ImageSize] = new(["Large", "Medium", "Small"], 1),
        [eNkMAIDCapability.kNkMAIDCapability_SaveMedia] = new(["Card", "SDRAM", "Card + SDRAM"], 0),
    };
    private int _number;

    public uint Id => id;
    public string Name => name;
    public bool LiveViewEnabled { get; set; }
    public event ImageReadyDelegate? ImageReady;
    internal bool HasHandler => ImageReady is not null;

    public bool SupportsCapability(eNkMAIDCapability capability) => capability == eNkMAIDCapability.kNkMAIDCapability_BatteryLevel || _enums.ContainsKey(capability);

    public NikonEnum GetEnum(eNkMAIDCapability capability) => _enums.TryGetValue(capability, out var values) ? new(values.Labels, values.Index) : throw new InvalidOperationException($"{capability} is not a list");

    public void SetEnum(eNkMAIDCapability capability, NikonEnum value)
    {
        // A file named "busy" beside the module is a camera that is busy once: the next write fails and deletes it.
        var busy = Path.Combine(folder, "busy");
        if (File.Exists(busy)) { File.Delete(busy); throw new InvalidOperationException("Camera is busy"); }
        var values = GetEnum(capability);
        if (value.Index < 0 || value.Index >= values.Length) throw new ArgumentOutOfRangeException(nameof(value));
        _enums[capability].Index = value.Index;
    }

    /// <summary>
    /// Battery level is a fixed 80 in this stub, where the real device reports its charge; any
    /// other capability throws.
    /// </summary>
    public uint GetUnsigned(eNkMAIDCapability capability) => capability == eNkMAIDCapability.kNkMAIDCapability_BatteryLevel ? 80u : throw new InvalidOperationException($"{capability} is not an unsigned value");

    public NikonLiveViewImage GetLiveViewImage() => LiveViewEnabled ? new(File.ReadAllBytes(Path.Combine(folder, "scene.jpg"))) : throw new InvalidOperationException("Live view is off");

    /// <summary>
    /// Numbers the shot and raises ImageReady on a background thread, a Raw image when the quality
    /// label holds RAW and a Jpeg image when it holds JPEG.
    /// </summary>
    public void Capture()
    {
        var number = Interlocked.Increment(ref _number);
        var quality = (string)GetEnum(eNkMAIDCapability.kNkMAIDCapability_QualityModeNew).Value!;
        new Thread(() =>
        {
            if (quality.Contains("RAW")) ImageReady?.Invoke(this, new(NikonImageType.Raw, File.ReadAllBytes(Path.Combine(folder, "scene.raw")), number));
            if (quality.Contains("JPEG")) ImageReady?.Invoke(this, new(NikonImageType.Jpeg, File.ReadAllBytes(Path.Combine(folder, "scene.jpg")), number));
        }) { IsBackground = true }.Start();
    }
}

public sealed class NikonEnum(string[] labels, int index)
{
    internal string[] Labels => labels;
    public int Length => labels.Length;
    public int Index { get; set; } = index;
    public object? this[int position] => labels[position];
    public object? Value => labels[Index];
}

public sealed record NikonImage(NikonImageType Type, byte[] Buffer, int Number);

public sealed record NikonLiveViewImage(byte[] JpegBuffer);

public enum NikonImageType { Jpeg, Raw }

public enum eNkMAIDCapability
{
    kNkMAIDCapability_ShutterSpeed,
    kNkMAIDCapability_Aperture,
    kNkMAIDCapability_IsoControl,
    kNkMAIDCapability_WBTuneColorTemp,
    kNkMAIDCapability_ExposureMode,
    kNkMAIDCapability_ExposureComp,
    kNkMAIDCapability_MeteringMode,
    kNkMAIDCapability_WBMode,
    kNkMAIDCapability_QualityModeNew,
    kNkMAIDCapability_ImageSize,
    kNkMAIDCapability_SaveMedia,
    kNkMAIDCapability_BatteryLevel,
}
