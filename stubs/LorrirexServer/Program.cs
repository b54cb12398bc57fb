// Stand-in for the Lorrirex server, which is not part of this code: an ASP.NET Core minimal API on
// the library's own server classes (LorrirexAuthService, the InMemory* stores, DiskFileStore), with
// all state in memory and uploaded files in a folder. It binds 127.0.0.1 only.
//   dotnet run --project stubs/LorrirexServer -- --urls http://127.0.0.1:5080 --admin alice
// Settings: section "Lorrirex" binds LorrirexHostOptions (Lorrirex:FileStorePath is the files folder);
// each "--admin name" reserves that user name as an administrator, whose first registration claims it.
using Lorrirex.Server;

var app = await LorrirexServerHost.BuildAsync(args);
await app.RunAsync();
