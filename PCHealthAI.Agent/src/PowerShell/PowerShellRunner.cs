using System.Management.Automation;
using System.Threading.Channels;
using SMA = System.Management.Automation;

namespace PCHealthAI.Agent.PowerShell;

/// <summary>
/// Runs one command in-process through the PowerShell SDK. Output and error records arrive as
/// lines while the pipeline runs; cancelling the token stops the pipeline.
/// </summary>
public class PowerShellRunner
{
    /// <summary>Runs the command, handing each line on in order; returns whether it wrote errors.</summary>
    public async Task<bool> RunAsync(string command, Func<OutputLine, ValueTask> onLine, CancellationToken ct)
    {
        var lines = Channel.CreateUnbounded<OutputLine>(new UnboundedChannelOptions { SingleReader = true });
        using var ps = SMA.PowerShell.Create();
        // Out-String -Stream renders objects as the console would, one line at a time.
        ps.AddScript(command).AddCommand("Out-String").AddParameter("Stream");

        var output = new PSDataCollection<PSObject>();
        output.DataAdded += (_, e) => lines.Writer.TryWrite(new OutputLine(output[e.Index]?.ToString() ?? "", false));
        ps.Streams.Error.DataAdded += (_, e) => lines.Writer.TryWrite(new OutputLine(ps.Streams.Error[e.Index].ToString(), true));

        var pump = Task.Run(async () =>
        {
            await foreach (var line in lines.Reader.ReadAllAsync())
                await onLine(line);
        });

        bool hadErrors;
        try
        {
            using var stop = ct.Register(() => ps.BeginStop(null, null));
            await ps.InvokeAsync<PSObject, PSObject>(null, output);
            hadErrors = ps.HadErrors;
        }
        // A stop that lands before the pipeline starts makes the invoke throw "a command is
        // currently stopping" instead of PipelineStoppedException; either way it is the cancel.
        catch (Exception) when (ct.IsCancellationRequested)
        {
            throw new OperationCanceledException(ct);
        }
        catch (RuntimeException ex)
        {
            // A terminating error ends the command; it is reported like any other error line.
            lines.Writer.TryWrite(new OutputLine(ex.Message, true));
            hadErrors = true;
        }
        finally
        {
            lines.Writer.TryComplete();
            await pump;
        }
        ct.ThrowIfCancellationRequested();
        return hadErrors;
    }
}
