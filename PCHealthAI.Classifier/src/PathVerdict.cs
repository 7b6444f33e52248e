namespace PCHealthAI.Classifier;

/// <summary>What PathPolicy.Check decides for one path: readable, denied by a rule, or remote.</summary>
public enum PathVerdict { Allowed, Denied, Unc }
