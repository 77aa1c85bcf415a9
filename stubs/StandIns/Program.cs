using StandIns;

var app = StandInServer.Build(args);
app.Run();
