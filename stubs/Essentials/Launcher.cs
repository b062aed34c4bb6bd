// Stand-in for Xamarin.Essentials' Launcher on the stand-in host: where a phone opens the link in
// its browser, this prints it in the host's output.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        public static TextWriter Output { get; set; } = Console.Out;

        public static Task OpenAsync(Uri uri)
        {
            Output.WriteLine($"== Open: {uri}");
            return Task.CompletedTask;
        }
    }
}
