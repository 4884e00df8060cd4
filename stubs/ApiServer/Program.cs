// Stand-in for the TalkExplorer API server: `dotnet run --project stubs/ApiServer`
// serves it on http://localhost:3000, the client's Local environment; --urls changes the address.
ApiServerStub.ApiServer.Create(args).Run();
