// Stand-in for the Nikon SDK's C# wrapper, not the real SDK: no Nikon module is loaded. A module is a
// text file whose non-empty lines are the model names of the attached cameras, ids 1, 2, … in line order.
namespace Nikon;

public sealed class NikonManager
{
    private readonly List<NikonDevice> _devices;
    private readonly Timer _shutterButton;

    public NikonManager(string modulePath)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(modulePath))!;
        _devices = File.ReadAllLines(modulePath).Select(line => line.Trim()).Where(line => line.Length > 0).Select((name, index) => new NikonDevice((uint)index + 1, name, folder)).ToList();
        // A press of the body's shutter button is a file named "shutter" beside the module: the device
        // that has an ImageReady handler deletes it and takes the shot.
        var shutter = Path.Combine(folder, "shutter");
        _shutterButton = new Timer(_ =>
        {
            if (_devices.FirstOrDefault(device => device.HasHandler) is not { } device || !File.Exists(shutter)) return;
            File.Delete(shutter);
            device.Capture();
        }, null, 100, 100);
    }

    public uint DeviceCount => (uint)_devices.Count;

    public NikonDevice GetDeviceByIndex(uint index) => _devices[(int)index];

    public NikonDevice? GetDeviceById(uint id) => _devices.FirstOrDefault(device => device.Id == id);

    public void Shutdown() => _shutterButton.Dispose();
}
