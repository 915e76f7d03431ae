// Stand-in for the card-service API, written from SpellBookApiClient's and SpellBookCardResolver's requests.
// Start: dotnet run --project stubs/CardServiceApi --urls http://127.0.0.1:5080
SpellBookCapture.Stubs.CardServiceApi.CardServiceServer.Build(args).Run();
