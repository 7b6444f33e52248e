using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PCHealthAI.Agent.PowerShell;
using PCHealthAI.Classifier;
using PCHealthAI.Domain.Agent;
using PCHealthAI.Domain.Constants;

namespace PCHealthAI.Agent.Tools;

/// <summary>
/// Reads a bounded slice of a file, for the cases where a diagnostic's own
/// summary is not enough - a panic record, a dump's metadata block, a crash
/// state - and the action today is to ask the user.
///
/// This is not a general file reader.
///
/// read_file is also a model tool, so its allow list has to state what the
/// Remediator owes: a data-only catalogue that cannot mutate the host. A
/// reader that took any path would be the biggest single hole in that claim.
/// It was the one gap left between the claim and the code, and the useful
/// answer to it is a tight list, the same argument the catalogue's own
/// read-only kinds make: a guarantee is only a guarantee over a finite set.
///
/// Reads only where PathPolicy allows, and asks it about every candidate -
/// both as written and in canonical form, so relative segments cannot name
/// something the policy does not see.
///
/// Nothing here runs a command, decodes a value, or classifies what it reads;
/// the model interprets the returned text.
/// </summary>
public sealed class ReadFileTool
{
    private const int DefaultMaxLines = AppConstants.ReadFileDefaultMaxLines;
    private const int MaxLines = AppConstants.ReadFileMaxLines;
    private const int MaxBytes = AppConstants.ReadFileMaxReadBytes;   // 256 KB read at most
    private const int ClipBytes = AppConstants.ReadFileResultMaxBytes;   // per reply, before event truncation

    private readonly PathPolicy _policy;
    private readonly IReadOnlyDictionary<string, string> _environment;

    public ReadFileTool(PathPolicy policy, IReadOnlyDictionary<string, string> environment)
    {
        _policy = policy;
        _environment = environment;
    }

    public ReadFileOutcome Execute(string argsJson)
    {
        string rawPath;
        int maxLines;
        bool tail;
        try
        {
            using var doc = JsonDocument.Parse(argsJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Error("read_file needs an object with a path.");
            }

            rawPath = root.TryGetProperty("path", out var path)
                && path.ValueKind == JsonValueKind.String
                    ? path.GetString()?.Trim() ?? string.Empty
                    : string.Empty;
            // A non-number or out-of-range int falls back to 200; anything else is clamped to
            // 1..2000, so 0 becomes 1 and 5000 becomes 2000.
            maxLines = root.TryGetProperty("maxLines", out var max)
                && max.ValueKind == JsonValueKind.Number && max.TryGetInt32(out var n)
                    ? Math.Clamp(n, 1, MaxLines)
                    : DefaultMaxLines;
            // Only a JSON true turns tail on; "true" as a string does not.
            tail = root.TryGetProperty("tail", out var t) && t.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return Error("read_file arguments are not valid JSON.");
        }

        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return Error("read_file needs a path.");
        }

        // The classifier's rule, not a reimplementation: only fixed $env: names
        // expand, and a path the classifier could not have named was dynamic to
        // the gate too, so it cannot be read either.
        var expanded = PathPolicy.Expand(rawPath, _environment);
        if (expanded is null)
        {
            return Error("read_file path is dynamic; use a literal path (the fixed $env: variables are fine).");
        }

        if (!Path.IsPathFullyQualified(expanded))
        {
            return Error("read_file needs an absolute local path.");
        }

        // Checked before GetFullPath so the spelling the model wrote is judged too, not just what
        // it resolves to.
        var verdict = _policy.Check(expanded, out var rule);
        if (verdict == PathVerdict.Unc)
        {
            return Error("read_file refused by policy: network paths are not readable.");
        }

        if (verdict != PathVerdict.Allowed)
        {
            return Error($"read_file refused by policy (rule {rule}): credential, key and browser-profile files are never read.");
        }

        string canonical;
        try
        {
            canonical = Path.GetFullPath(expanded);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Error("read_file path is not valid.");
        }

        // Ask again on the canonical form - the same two checks the classifier
        // runs on a script's literals - so a path that resolves into a refused
        // place cannot pass under another spelling.
        var canonicalVerdict = _policy.Check(canonical, out var canonicalRule);
        if (canonicalVerdict == PathVerdict.Unc)
        {
            return Error("read_file refused by policy: network paths are not readable.");
        }

        if (canonicalVerdict != PathVerdict.Allowed)
        {
            return Error($"read_file refused by policy (rule {canonicalRule}): credential, key and browser-profile files are never read.");
        }

        // Existence is checked only after both policy checks pass, so refused paths never reveal
        // whether they exist.
        if (Directory.Exists(canonical))
        {
            return Error("read_file needs a file, not a directory.");
        }

        if (!File.Exists(canonical))
        {
            return Error($"read_file: {canonical} does not exist.");
        }

        string text;
        bool bytesTruncated;
        try
        {
            (text, bytesTruncated) = Read(canonical, tail);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Error($"read_file could not open {canonical}: {ex.Message}");
        }

        // Split on '\n' only; the '\r' of CRLF endings is trimmed from each line below.
        var lines = text.Length == 0 ? Array.Empty<string>() : text.Split('\n');
        // A trailing newline would otherwise leave one empty last line and count it.
        if (lines.Length > 0 && lines[^1].Length == 0)
        {
            lines = lines[..^1];
        }

        for (var i = 0; i < lines.Length; i++)
        {
            lines[i] = lines[i].TrimEnd('\r');
        }

        var shown = tail
            ? lines.Skip(Math.Max(0, lines.Length - maxLines)).ToArray()
            : lines.Take(maxLines).ToArray();
        // Truncated is reported whether bytes were cut at read time or lines were cut by maxLines.
        var truncated = bytesTruncated || shown.Length < lines.Length;

        var body = string.Join('\n', shown);
        // The line limit alone does not bound size: 2000 long lines can be far beyond 24 KB, so
        // bytes are clipped separately.
        if (Encoding.UTF8.GetByteCount(body) > ClipBytes)
        {
            body = Clip(body, ClipBytes);
            truncated = true;
        }

        var reply = new
        {
            path = canonical,
            lines = shown.Length,
            truncated,
            text = body,
        };
        return new ReadFileOutcome(JsonSerializer.Serialize(reply, AgentJson.Options), IsError: false);
    }

    private static (string Text, bool BytesTruncated) Read(string path, bool tail)
    {
        // Opened shared and read at most MaxBytes. "tail" is the newest end,
        // because that is where a crash's last state is.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var length = stream.Length;
        var bytesTruncated = length > MaxBytes;
        // Files beyond MaxBytes read only 256 KB: the first 256 KB normally, the last 256 KB for a
        // tail.
        var toRead = (int)Math.Min(length, MaxBytes);

        var buffer = new byte[toRead];
        if (tail && bytesTruncated)
        {
            stream.Seek(length - toRead, SeekOrigin.Begin);
        }

        var offset = 0;
        while (offset < toRead)
        {
            // Read may return fewer bytes than asked; the loop stops early if the file shrank
            // after Length was taken.
            var n = stream.Read(buffer, offset, toRead - offset);
            if (n == 0)
            {
                break;
            }

            offset += n;
        }

        // A mid-character cut from the byte offset becomes a replacement
        // character; for a tail read the first partial line is dropped
        // instead, since finding it needs a line boundary.
        var start = 0;
        if (tail && bytesTruncated)
        {
            // If the 256 KB tail holds no newline at all, it is kept whole, partial first line
            // included.
            var newline = Array.IndexOf(buffer, (byte)'\n', 0, offset);
            if (newline >= 0)
            {
                start = newline + 1;
            }
        }
        else if (offset >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF)
        {
            start = 3;
        }

        return (Encoding.UTF8.GetString(buffer, start, offset - start), bytesTruncated);
    }

    /// <summary>Keeps the head and the tail, with a note where the middle went.</summary>
    private static string Clip(string text, int maxBytes)
    {
        var lines = text.Split('\n');
        // Head and tail each get half the budget: with 24 KB, up to 12 KB of whole lines at each
        // end.
        var half = maxBytes / 2;

        var head = new List<string>();
        var headBytes = 0;
        var i = 0;
        for (; i < lines.Length; i++)
        {
            var bytes = Encoding.UTF8.GetByteCount(lines[i]) + 1;
            if (headBytes + bytes > half)
            {
                break;
            }

            head.Add(lines[i]);
            headBytes += bytes;
        }

        var tail = new List<string>();
        var tailBytes = 0;
        var j = lines.Length - 1;
        // j stops at i, so head and tail never both take the same line.
        for (; j >= i; j--)
        {
            var bytes = Encoding.UTF8.GetByteCount(lines[j]) + 1;
            if (tailBytes + bytes > half)
            {
                break;
            }

            tail.Insert(0, lines[j]);
            tailBytes += bytes;
        }

        // Counts the lines between head and tail, for example 1000 lines with 90 in the head and
        // 80 in the tail gives 830 omitted.
        var omitted = j - i + 1;
        return string.Concat(
            string.Join('\n', head), $"\n... [{omitted} lines omitted] ...\n", string.Join('\n', tail));
    }

    private static ReadFileOutcome Error(string message)
        => new(JsonSerializer.Serialize(new { error = message }, AgentJson.Options), IsError: true);
}
