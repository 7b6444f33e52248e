using PCHealthAI.Domain.Models;

namespace PCHealthAI.Scanner;

public interface ISystemScanner
{
    event Action<string>? ProgressChanged;
    Task<SystemProfile> ScanAsync(CancellationToken ct = default);
}
