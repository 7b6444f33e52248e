// STAND-IN: the agent hub and its HTTP API are a server that commands other machines, so they are
// not rebuilt. This small ASP.NET Core app stands in for them so PCHealthAI's Checkup runs end to
// end: device registration, health, and the SignalR hub with a plain scripted checkup whose cards
// and summary come from what the device actually returns.
using PCHealthAI.Stubs.AgentHub;

var app = StandInServer.Build(args);
app.Run();
