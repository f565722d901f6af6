// The start: does the loader's part for each script path on the command line and prints the script
// as the game would load it; the log goes to stderr.
using GDWeave;
using ItemForgePatch;
using Serilog;
using Serilog.Events;

var loader = new ModLoader(new LoggerConfiguration().WriteTo.Console(standardErrorFromLevel: LogEventLevel.Verbose).CreateLogger());
using var mod = new Mod(loader);
foreach (var path in args)
{
    Console.Write(loader.LoadScript(path, File.ReadAllText(path)));
}
