// The host's part and no more: starts the host stand-in on the database file given as the argument, loads the
// UserPresence module (Init, Start) and stops it when standard input closes.
using System;
using CALBEREL.Atlas.Host;
using CALBEREL.Atlas.UserPresence;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <database file>");
    return 2;
}

ATHost host = ATHost.Start(args[0]);
var module = new UserPresenceModuleInfo();
host.Load(module);
Console.In.ReadToEnd();
module.Stop();
return 0;
