// Stand-in for PayPal (REST API, approval pages, JS SDK): program entry, see PayPalStandIn.cs.
// dotnet run --project stubs/PayPal.Server -- --urls http://127.0.0.1:5081
PayPal.Server.PayPalStandIn.Create(args).Run();
