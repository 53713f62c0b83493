using Spindle.Core;

namespace Spindle.Windows.Model;

/// <summary>A client's projects in the project menu; the client header doubles as the client's own stopwatch.</summary>
public sealed record ProjectGroup(ClientResponse Client, ProjectResponse[] Projects);
