// Stand-ins for the services 轻语 talks to: the maker's platform, the Guko realtime gateway and an
// OpenAI-style chat API. Start with: dotnet run --project stubs -- --urls http://127.0.0.1:5080
WelneZo.Stubs.StubServer.Build(args).Run();
