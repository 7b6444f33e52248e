using PCHealthAI.Domain.Constants;

namespace PCHealthAI.Agent.Connection;

/// <summary>Keeps the device id and token in two files under the app's data folder.</summary>
public class DeviceIdentityStore(string? directory = null)
{
    private readonly string _directory = directory ?? AppConstants.AppDataPath;
    private string IdPath => Path.Combine(_directory, AppConstants.DeviceIdFileName);
    private string TokenPath => Path.Combine(_directory, AppConstants.DeviceTokenFileName);

    /// <summary>The stored identity, or null when this device has not registered.</summary>
    public DeviceIdentity? Load()
    {
        if (!File.Exists(IdPath) || !File.Exists(TokenPath)) return null;
        var id = File.ReadAllText(IdPath).Trim();
        var token = File.ReadAllText(TokenPath).Trim();
        return id.Length > 0 && token.Length > 0 ? new DeviceIdentity(id, token) : null;
    }

    public void Save(DeviceIdentity identity)
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllText(IdPath, identity.DeviceId);
        File.WriteAllText(TokenPath, identity.Token);
    }

    public void Reset()
    {
        File.Delete(IdPath);
        File.Delete(TokenPath);
    }
}
