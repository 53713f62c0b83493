namespace Spindle.Core;

/// <summary>A downloaded export, ready to save: its bytes, a file name and a content type.</summary>
public sealed record ExportFile(byte[] Content, string FileName, string ContentType);
