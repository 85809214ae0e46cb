// The portal stand-in: dotnet run --project stubs/Portal -- --urls http://127.0.0.1:5080
Portal.PortalServer.Create(args).Run();
