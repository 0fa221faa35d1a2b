// Stand-in for nopCommerce's Nop.Web entry point: builds the host (NopHost) and runs it.
Nop.Web.NopHost.Create(args).Run();
