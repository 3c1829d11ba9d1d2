// Stands in for the app's HTTP API server: an in-memory minimal API seeded from seed.json.
using ApiServer;

ApiServerApp.Create(args).Run();
