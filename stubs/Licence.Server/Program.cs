// Stand-in for the licence server: program entry, see LicenceStandIn.cs.
// dotnet run --project stubs/Licence.Server -- --urls http://127.0.0.1:5082
Licence.Server.LicenceStandIn.Create(args).Run();
