/*
 * Runs a remediation action with administrator rights by starting a helper executable from the app
 * folder through a UAC "runas" prompt, with a fresh pipe name as its only argument. The action id
 * and parameters go to the helper as one JSON line over that named pipe, and one JSON line read
 * back becomes the FixResult. IsElevated checks whether the current Windows identity already has
 * the Administrator role.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Diagnostics;
using PCHealthAI.Domain.Models;

namespace PCHealthAI.Remediator.Elevation;

public interface IElevationService
{
    bool IsElevated { get; }
    Task<FixResult?> ExecuteElevatedAsync(string actionId, Dictionary<string, string> parameters);
}

public class ElevationService : IElevationService
{
    public bool IsElevated
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
    
    public async Task<FixResult?> ExecuteElevatedAsync(string actionId, Dictionary<string, string> parameters)
    {
        // A new GUID per call, in N format (32 hex digits, no dashes), gives each request its own
        // pipe.
        var pipeName = $"PCHealthAI_{Guid.NewGuid():N}";
        
        // Prepare request
        var request = JsonSerializer.Serialize(new { ActionId = actionId, Parameters = parameters });
        
        // Launch elevated helper
        var elevatedHelperPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PCHealthAI.ElevatedHelper.exe");
        
        // The runas verb only raises the elevation prompt when UseShellExecute is true.
        var startInfo = new ProcessStartInfo
        {
            FileName = elevatedHelperPath,
            Arguments = pipeName,
            UseShellExecute = true,
            Verb = "runas"
        };
        
        try
        {
            using var process = Process.Start(startInfo);
            if (process == null) return null;
            
            // Connect to named pipe
            using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", pipeName, System.IO.Pipes.PipeDirection.InOut);
            // The helper must create the pipe server within 10 seconds, or a TimeoutException goes
            // to the catch below.
            await pipe.ConnectAsync(10000); // 10 second timeout
            
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            using var reader = new StreamReader(pipe);
            
            // Send request
            await writer.WriteLineAsync(request);
            
            // Read response
            var response = await reader.ReadLineAsync();
            
            // Waits for the helper to exit before its reply is parsed.
            await process.WaitForExitAsync();
            
            if (response != null)
            {
                return JsonSerializer.Deserialize<FixResult>(response);
            }
        }
        catch (Exception ex)
        {
            // Start failures, connect timeouts and malformed JSON all become a Failed result that
            // carries the exception message.
            return new FixResult
            {
                Status = Domain.Enums.FixStatus.Failed,
                Error = "Elevation failed: " + ex.Message
            };
        }
        
        // Reached when the pipe closes before any response line arrives.
        return null;
    }
}
