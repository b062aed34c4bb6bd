// The stand-in host's start: starts the stand-in sites unless CARINFO_SITES names some, starts the
// app, prints its screen and runs one command a line from standard input until it ends.
using System;
using CarInfo.Host;

if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CARINFO_SITES")))
{
    var sites = await CarInfo.Sites.SiteServer.StartAsync();
    Environment.SetEnvironmentVariable("CARINFO_SITES", sites.Address);
}

using var host = PhoneHost.Start(Console.Out);
string line;
while ((line = Console.ReadLine()) != null)
{
    if (!string.IsNullOrWhiteSpace(line))
    {
        Console.WriteLine($"> {line.Trim()}");
        host.Command(line);
    }
}
