// Stand-in for Canon's EDSDK C# class and the camera, not the real SDK: no Canon DLL is loaded. The attached
// cameras are the non-empty lines of cameras.txt beside the helper; its objects are IntPtr handles to managed
// objects, freed by EdsRelease; a camera's object events wait for the message pump of the user32 stand-in.
using System.Runtime.InteropServices;

namespace EDSDKLib;

/// <summary>
/// Camera objects stay in Cameras by port and every camera list reuses them, so their settings,
/// open flag and shot counter outlast the list handles. A shot only queues directory items, and
/// each reaches the camera's handler as a new handle once PumpEvents runs.
/// </summary>
public class EDSDK
{
    public delegate uint EdsObjectEventHandler(uint inEvent, IntPtr inRef, IntPtr inContext);

    public enum EdsShutterButton { CameraCommand_ShutterButton_OFF = 0, CameraCommand_ShutterButton_Completely = 3, CameraCommand_ShutterButton_Completely_NonAF = 0x00010003 }

    public enum EdsFileCreateDisposition { CreateAlways = 1 }

    public enum EdsAccess { ReadWrite = 2 }

    public struct EdsDeviceInfo { public string szPortName; public string szDeviceDescription; }

    public struct EdsCapacity { public int NumberOfFreeClusters; public int BytesPerSector; public int Reset; }

    public struct EdsPropertyDesc { public int NumElements; public int[] PropDesc; }

    public struct EdsDirectoryItemInfo { public ulong Size; public string szFileName; }

    private const uint NotSupported = 0x07, FileIoError = 0x20, PropertyUnavailable = 0x50, InvalidHandle = 0x61, InvalidIndex = 0x63, SessionNotOpen = 0x2003, ObjectNotReady = 0xA102;
    private const uint PressShutterButton = 4, ImageQuality = 0x100, OutputDevice = 0x500, DirectoryItemRequestTransfer = 0x208;

    private sealed class Camera(string port, string description)
    {
        public readonly string Port = port, Description = description;
        public readonly Dictionary<uint, uint> Values = new() { [ImageQuality] = 0x0013FF0F, [0x406] = 0x68, [0x405] = 0x28, [0x402] = 0x48, [0x407] = 0, [0x403] = 3, [0x106] = 0, [0x107] = 5200, [0x400] = 3, [0x008] = 80, [0x00b] = 1, [OutputDevice] = 1, [0x501] = 0 };
        public readonly Dictionary<uint, int[]> Choices = new() { [ImageQuality] = [0x0013FF0F, 0x0064FF0F, 0x00640013], [0x406] = [0x60, 0x68, 0x70, 0x78], [0x405] = [0x20, 0x28, 0x30, 0x38], [0x402] = [0x48, 0x50, 0x58, 0x60], [0x407] = [0xF8, 0, 0x08, 0x18], [0x403] = [1, 3, 4, 5], [0x106] = [0, 1, 2, 3, 4, 5, 8, 9] };
        public bool Open;
        public int Number;
        public EdsObjectEventHandler? Handler;
        public IntPtr Context;
    }

    private sealed record DirectoryItem(Camera Camera, string Name, string Source);

    private sealed record EvfImage(EdsStream Stream);

    private sealed class EdsStream(Stream data) : IDisposable
    {
        public readonly Stream Data = data;
        public IntPtr Memory;
        public void Dispose() { Data.Dispose(); Marshal.FreeHGlobal(Memory); }
    }

    private delegate void PumpCallback();

    [DllImport("user32.dll")]
    private static extern void SetPumpCallback(PumpCallback? callback);

    private static readonly PumpCallback Pump = PumpEvents;
    private static readonly Dictionary<string, Camera> Cameras = [];
    private static readonly Queue<DirectoryItem> Events = new();

    private static string Beside(string name) => Path.Combine(AppContext.BaseDirectory, name);

    private static IntPtr Handle(object target) => GCHandle.ToIntPtr(GCHandle.Alloc(target));

    private static T? Target<T>(IntPtr handle) where T : class => handle == IntPtr.Zero ? null : GCHandle.FromIntPtr(handle).Target as T;

    /// <summary>
    /// Runs inside PeekMessage: a file named "shutter" beside the helper is a press of the shutter button of the
    /// camera whose session is open, and each waiting directory item goes to its camera's handler.
    /// </summary>
    private static void PumpEvents()
    {
        if (Cameras.Values.FirstOrDefault(camera => camera.Open) is { } open && File.Exists(Beside("shutter")))
        {
            File.Delete(Beside("shutter"));
            Shoot(open);
        }
        while (Events.TryDequeue(out var item)) item.Camera.Handler?.Invoke(DirectoryItemRequestTransfer, Handle(item), item.Camera.Context);
    }

    /// <summary>
    /// Numbers the shot and makes its directory items from the image quality: a low word of 0xFF0F is one
    /// format, RAW for the RAW types and JPEG otherwise; any other code gives both.
    /// </summary>
    private static void Shoot(Camera camera)
    {
        var quality = camera.Values[ImageQuality];
        var single = (quality & 0xFFFF) == 0xFF0F;
        var raw = ((quality >> 16) & 0xFF) is 0x63 or 0x64;
        var name = $"IMG_{++camera.Number:D4}";
        if (!single || !raw) Events.Enqueue(new(camera, name + ".JPG", "scene.jpg"));
        if (!single || raw) Events.Enqueue(new(camera, name + ".CR3", "scene.raw"));
    }

    public static uint EdsInitializeSDK() { SetPumpCallback(Pump); return 0; }

    public static uint EdsTerminateSDK() { SetPumpCallback(null); return 0; }

    public static uint EdsRelease(IntPtr inRef)
    {
        if (inRef == IntPtr.Zero) return InvalidHandle;
        var handle = GCHandle.FromIntPtr(inRef);
        (handle.Target as IDisposable)?.Dispose();
        handle.Free();
        return 0;
    }

    public static uint EdsGetCameraList(out IntPtr outCameraListRef)
    {
        var lines = File.ReadAllLines(Beside("cameras.txt"));
        var cameras = new List<Camera>();
        for (var line = 0; line < lines.Length; line++)
        {
            if (lines[line].Trim().Length == 0) continue;
            var port = $"USB:{line + 1:D3}";
            if (!Cameras.TryGetValue(port, out var camera)) Cameras[port] = camera = new(port, lines[line].Trim());
            cameras.Add(camera);
        }
        outCameraListRef = Handle(cameras);
        return 0;
    }

    public static uint EdsGetChildCount(IntPtr inRef, out int outCount)
    {
        outCount = 0;
        if (Target<List<Camera>>(inRef) is not { } cameras) return InvalidHandle;
        outCount = cameras.Count;
        return 0;
    }

    public static uint EdsGetChildAtIndex(IntPtr inRef, int inIndex, out IntPtr outRef)
    {
        outRef = IntPtr.Zero;
        if (Target<List<Camera>>(inRef) is not { } cameras) return InvalidHandle;
        if (inIndex < 0 || inIndex >= cameras.Count) return InvalidIndex;
        outRef = Handle(cameras[inIndex]);
        return 0;
    }

    public static uint EdsGetDeviceInfo(IntPtr inCameraRef, out EdsDeviceInfo outDeviceInfo)
    {
        var camera = Target<Camera>(inCameraRef);
        outDeviceInfo = new() { szPortName = camera?.Port ?? "", szDeviceDescription = camera?.Description ?? "" };
        return camera is null ? InvalidHandle : 0;
    }

    public static uint EdsOpenSession(IntPtr inCameraRef) => SetOpen(inCameraRef, true);

    public static uint EdsCloseSession(IntPtr inCameraRef) => SetOpen(inCameraRef, false);

    private static uint SetOpen(IntPtr inCameraRef, bool open)
    {
        if (Target<Camera>(inCameraRef) is not { } camera) return InvalidHandle;
        camera.Open = open;
        return 0;
    }

    /// <summary>
    /// inEvent is ignored here: each camera keeps one handler and context for every object event,
    /// where the SDK registers a handler for the event kind it is given.
    /// </summary>
    public static uint EdsSetObjectEventHandler(IntPtr inCameraRef, uint inEvent, EdsObjectEventHandler inObjectEventHandler, IntPtr inContext)
    {
        if (Target<Camera>(inCameraRef) is not { } camera) return InvalidHandle;
        (camera.Handler, camera.Context) = (inObjectEventHandler, inContext);
        return 0;
    }

    public static uint EdsGetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, out uint outPropertyData)
    {
        outPropertyData = 0;
        if (Target<Camera>(inRef) is not { } camera) return InvalidHandle;
        return camera.Values.TryGetValue(inPropertyID, out outPropertyData) ? 0 : PropertyUnavailable;
    }

    public static uint EdsSetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, int inPropertySize, uint inPropertyData)
    {
        if (Target<Camera>(inRef) is not { } camera) return InvalidHandle;
        if (!camera.Values.ContainsKey(inPropertyID)) return PropertyUnavailable;
        camera.Values[inPropertyID] = inPropertyData;
        return 0;
    }

    public static uint EdsGetPropertyDesc(IntPtr inRef, uint inPropertyID, out EdsPropertyDesc outPropertyDesc)
    {
        outPropertyDesc = new() { PropDesc = [] };
        if (Target<Camera>(inRef) is not { } camera) return InvalidHandle;
        if (!camera.Choices.TryGetValue(inPropertyID, out var choices)) return PropertyUnavailable;
        outPropertyDesc = new() { NumElements = choices.Length, PropDesc = [.. choices] };
        return 0;
    }

    public static uint EdsSetCapacity(IntPtr inCameraRef, EdsCapacity inCapacity) => Target<Camera>(inCameraRef) is null ? InvalidHandle : 0;

    public static uint EdsSendCommand(IntPtr inCameraRef, uint inCommand, int inParam)
    {
        if (Target<Camera>(inCameraRef) is not { } camera) return InvalidHandle;
        if (!camera.Open) return SessionNotOpen;
        // Only the shutter-button command is served; any other SDK command gets NotSupported here,
        // and a halfway press or a release returns 0 without doing anything.
        if (inCommand != PressShutterButton) return NotSupported;
        if ((EdsShutterButton)inParam is EdsShutterButton.CameraCommand_ShutterButton_Completely or EdsShutterButton.CameraCommand_ShutterButton_Completely_NonAF) Shoot(camera);
        return 0;
    }

    public static uint EdsGetDirectoryItemInfo(IntPtr inDirItemRef, out EdsDirectoryItemInfo outDirItemInfo)
    {
        var item = Target<DirectoryItem>(inDirItemRef);
        outDirItemInfo = new() { szFileName = item?.Name ?? "", Size = item is null ? 0 : (ulong)new FileInfo(Beside(item.Source)).Length };
        return item is null ? InvalidHandle : 0;
    }

    public static uint EdsCreateFileStream(string inFileName, EdsFileCreateDisposition inCreateDisposition, EdsAccess inDesiredAccess, out IntPtr outStream)
    {
        outStream = IntPtr.Zero;
        try { outStream = Handle(new EdsStream(new FileStream(inFileName, FileMode.Create, FileAccess.ReadWrite))); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return FileIoError; }
        return 0;
    }

    public static uint EdsDownload(IntPtr inDirItemRef, ulong inReadSize, IntPtr outStream)
    {
        if (Target<DirectoryItem>(inDirItemRef) is not { } item || Target<EdsStream>(outStream) is not { } stream) return InvalidHandle;
        stream.Data.Write(File.ReadAllBytes(Beside(item.Source)).AsSpan(0, (int)inReadSize));
        return 0;
    }

    public static uint EdsDownloadComplete(IntPtr inDirItemRef) => Target<DirectoryItem>(inDirItemRef) is null ? InvalidHandle : 0;

    public static uint EdsDownloadCancel(IntPtr inDirItemRef) => Target<DirectoryItem>(inDirItemRef) is null ? InvalidHandle : 0;

    /// <summary>
    /// inBufferSize is ignored in this stub; the stream starts empty and grows as it is written.
    /// </summary>
    public static uint EdsCreateMemoryStream(ulong inBufferSize, out IntPtr outStream)
    {
        outStream = Handle(new EdsStream(new MemoryStream()));
        return 0;
    }

    public static uint EdsCreateEvfImageRef(IntPtr inStreamRef, out IntPtr outEvfImageRef)
    {
        outEvfImageRef = Target<EdsStream>(inStreamRef) is { } stream ? Handle(new EvfImage(stream)) : IntPtr.Zero;
        return outEvfImageRef == IntPtr.Zero ? InvalidHandle : 0;
    }

    /// <summary>Fails while the PC bit of the live view output device is off.</summary>
    public static uint EdsDownloadEvfImage(IntPtr inCameraRef, IntPtr inEvfImageRef)
    {
        if (Target<Camera>(inCameraRef) is not { } camera || Target<EvfImage>(inEvfImageRef) is not { } image) return InvalidHandle;
        if ((camera.Values[OutputDevice] & 0x2) == 0) return ObjectNotReady;
        image.Stream.Data.SetLength(0);
        image.Stream.Data.Write(File.ReadAllBytes(Beside("scene.jpg")));
        return 0;
    }

    public static uint EdsGetLength(IntPtr inStreamRef, out ulong outLength)
    {
        outLength = 0;
        if (Target<EdsStream>(inStreamRef) is not { } stream) return InvalidHandle;
        outLength = (ulong)stream.Data.Length;
        return 0;
    }

    public static uint EdsGetPointer(IntPtr inStreamRef, out IntPtr outPointer)
    {
        outPointer = IntPtr.Zero;
        if (Target<EdsStream>(inStreamRef) is not { Data: MemoryStream data } stream) return InvalidHandle;
        Marshal.FreeHGlobal(stream.Memory);
        // The pointer is a fresh copy of the stream's bytes, freed on the next call or on release,
        // rather than the stream's own buffer as in the SDK, so later writes to the stream do not
        // show through it.
        stream.Memory = outPointer = Marshal.AllocHGlobal((int)Math.Max(data.Length, 1));
        Marshal.Copy(data.ToArray(), 0, outPointer, (int)data.Length);
        return 0;
    }
}
