// A stand-in for the Spindle server, started from the command line: see the README.
var app = await SpindleServer.Server.StartAsync(args);
await app.WaitForShutdownAsync();
