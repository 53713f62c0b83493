using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Spindle.Activity;

/// <summary>The outcome of one batch that is not an error: what reached the host and what the host refused.</summary>
public readonly record struct AgentUploadResult(int Sent, int Rejected);
