using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace Torvaren.CameraHelpers.Tests;

/// <summary>
/// A helper started as the studio application starts it, from a copy of its output folder that the
/// test owns, with its own scene bytes and stand-in files, speaking one JSON line each way.
/// </summary>
public sealed class HelperProcess : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("torvaren-helper-").FullName;
    public readonly byte[] Jpeg = Guid.NewGuid().ToByteArray(), Raw = Guid.NewGuid().ToByteArray();
    private readonly Process _process;

    /// <param name="helper">Nikon or Canon.</param>
    /// <param name="files">Stand-in files written over the copied ones before the start.</param>
    public HelperProcess(string helper, params (string Name, string Text)[] files)
    {
        var output = typeof(HelperProcess).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(metadata => metadata.Key == helper).Value!;
        foreach (var file in Directory.GetFiles(output)) File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
        File.WriteAllBytes(Path.Combine(Folder, "scene.jpg"), Jpeg);
        File.WriteAllBytes(Path.Combine(Folder, "scene.raw"), Raw);
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(Folder, name), text);
        var start = new ProcessStartInfo("dotnet", [Path.Combine(Folder, $"Torvaren{helper}Camera.dll")]) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment[$"TORVAREN_{helper.ToUpperInvariant()}_MEDIA_ROOT"] = Path.Combine(Folder, "media");
        _process = Process.Start(start)!;
        _process.BeginErrorReadLine();
    }

    public void Write(object command) => _process.StandardInput.WriteLine(command as string ?? JsonSerializer.Serialize(command));

    public JsonElement Reply()
    {
        var line = _process.StandardOutput.ReadLineAsync();
        Assert.True(line.Wait(TimeSpan.FromSeconds(60)), "The helper did not answer");
        return JsonDocument.Parse(line.Result ?? throw new EndOfStreamException("The helper ended")).RootElement.Clone();
    }

    public JsonElement Ok(object command)
    {
        Write(command);
        var reply = Reply();
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        return reply;
    }

    public string Error(object command)
    {
        Write(command);
        var reply = Reply();
        Assert.False(reply.GetProperty("ok").GetBoolean());
        return reply.GetProperty("error").GetString()!;
    }

    /// <summary>Sends the command until the reply's property holds a non-empty text.</summary>
    public JsonElement Poll(object command, string property)
    {
        for (var attempt = 0; attempt < 200; attempt++, Thread.Sleep(50))
        {
            var reply = Ok(command);
            if (reply.TryGetProperty(property, out var value) && value.GetString() is { Length: > 0 }) return reply;
        }
        throw new TimeoutException($"No {property} came");
    }

    /// <summary>Presses the camera body's shutter button and waits until the shot is handed on.</summary>
    public void Press()
    {
        var shutter = Path.Combine(Folder, "shutter");
        File.WriteAllText(shutter, "");
        for (var attempt = 0; attempt < 200 && File.Exists(shutter); attempt++) Thread.Sleep(50);
        Assert.False(File.Exists(shutter), "The camera did not take the shot");
        Thread.Sleep(300);
    }

    /// <summary>Ends the input, as a client that closes the pipe does, and tells whether the process ended.</summary>
    public bool Exited()
    {
        _process.StandardInput.Close();
        return _process.WaitForExit(TimeSpan.FromSeconds(20));
    }

    public static byte[] Bytes(JsonElement reply, string property) => File.ReadAllBytes(reply.GetProperty(property).GetString()!);

    public static string Read(JsonElement reply, params string[] properties) => string.Join(" ", properties.Select(property => reply.GetProperty(property).ToString()));

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.WaitForExit();
        Directory.Delete(Folder, true);
    }
}
