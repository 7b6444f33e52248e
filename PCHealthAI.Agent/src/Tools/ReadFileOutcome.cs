/*
 * Pairs a read_file JSON reply with whether it reports an error.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PCHealthAI.Classifier;
using PCHealthAI.Domain.Agent;

namespace PCHealthAI.Agent.Tools;

public sealed record ReadFileOutcome(string ResultJson, bool IsError);
