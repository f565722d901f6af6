/*
 * Tests the ItemForge script mod by loading GDScript text through a loader on which a Mod has been
 * created. Each result is compared with the expected script run through a second loader that has
 * no mods, so both sides get the same token spacing and tab indentation. Each test also collects
 * the log events from that load and checks for exactly one message of the expected level and
 * start, or for none when the path is neither target. The two targets are the action-sending
 * function, which gets a line that passes params through the ItemForge node, and the player's held
 * item update, which returns early for the same item.
 */
using GDWeave;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace ItemForgePatch.Tests;

public class PatchTests
{
    private const string WirePath = "res://Scenes/Singletons/SteamNetwork.gd";
    private const string PlayerPath = "res://Scenes/Entities/Player/player.gd";
    private const string WireLine = "if has_node(\"/root/ItemForge\"): params = get_node(\"/root/ItemForge\")._wire(action, params)";
    private const string HeldLine = "if has_node(\"/root/ItemForge\") and get_node(\"/root/ItemForge\")._same_held(self, item): return";

    /// <summary>
    /// Log sink that keeps every event in the list it is, so tests can check the count, level and
    /// message.
    /// </summary>
    private sealed class Events : List<LogEvent>, ILogEventSink
    {
        public void Emit(LogEvent logEvent) => Add(logEvent);
    }

    // Loads the script as the game does, with the mod created by the loader.
    private static (string Output, Events Events) Load(string path, string script)
    {
        var events = new Events();
        var loader = new ModLoader(new LoggerConfiguration().WriteTo.Sink(events).CreateLogger());
        // LoadScript runs inside the return expression, before the mod is disposed at the end of
        // the method, so the script is modified while the mod is alive.
        using var mod = new Mod(loader);
        return (loader.LoadScript(path, script), events);
    }

    // The script as the loader prints it with no mod.
    private static string Plain(string script) => new ModLoader(Logger.None).LoadScript("", script);

    private static void AssertLogged(Events events, LogEventLevel level, string start)
    {
        // Assert.Single fails on zero or on several events, so a duplicate patch message or an
        // extra warning fails the test; only the start of the rendered message is compared.
        var logged = Assert.Single(events);
        Assert.Equal(level, logged.Level);
        Assert.StartsWith(start, logged.RenderMessage());
    }

    [Fact]
    public void WirePatchPassesParamsThroughTheCompanionFirst()
    {
        var (output, events) = Load(WirePath, "extends Node\n\nfunc _send_actor_action(action, params):\n\tif action:\n\t\tsend(params)\n\nfunc send(p):\n\tprint(p)\n");

        // The blank lines in the input give no tokens, so the expected text leaves them out;
        // WireLine goes in as the first body line, at the body's one-tab indent.
        Assert.Equal(Plain($"extends Node\nfunc _send_actor_action(action, params):\n\t{WireLine}\n\tif action:\n\t\tsend(params)\nfunc send(p):\n\tprint(p)\n"), output);
        AssertLogged(events, LogEventLevel.Information, "[ItemForge] patched");
    }

    [Fact]
    public void HeldItemPatchReturnsEarlyForTheSameItem()
    {
        var (output, events) = Load(PlayerPath, "func _ready():\n\tpass\n\n# held\nfunc _update_held_item(item):\n\theld = item\n");

        // The blank line and the "# held" comment are dropped by the loader, so they are absent
        // here too; HeldLine sits above the first body statement.
        Assert.Equal(Plain($"func _ready():\n\tpass\nfunc _update_held_item(item):\n\t{HeldLine}\n\theld = item\n"), output);
        AssertLogged(events, LogEventLevel.Information, "[ItemForge] patched");
    }

    // A colon inside the brackets does not end the header; either path spelling is taken.
    [Theory]
    [InlineData(WirePath, "func _send_actor_action(action: String, params := []) -> void:", WireLine)]
    [InlineData(@"C:\game\Scenes\Singletons\SteamNetwork.gdc", "func _send_actor_action(action, params):", WireLine)]
    [InlineData(@"C:\game\Scenes\Entities\Player\player.gdc", "func _update_held_item(item: Dictionary = {}):", HeldLine)]
    public void PatchesTypedHeadersAndOtherPathSpellings(string path, string header, string line)
    {
        var (output, events) = Load(path, $"{header}\n\tpass\n");

        // Whatever the header holds, the new line comes right after it, one tab in, before the
        // original "pass".
        Assert.Equal(Plain($"{header}\n\t{line}\n\tpass\n"), output);
        AssertLogged(events, LogEventLevel.Information, "[ItemForge] patched");
    }

    // No target, a one-line function, or a held item update without a parameter.
    [Theory]
    [InlineData(WirePath, "func send(action, params):\n\tpass\n")]
    [InlineData(WirePath, "func _send_actor_action(action, params): pass\n")]
    [InlineData(PlayerPath, "func _update_held_item():\n\tvar held = 1\n")]
    public void LeavesTheScriptUnchangedAndWarnsWhenTheTargetCannotBePatched(string path, string script)
    {
        var (output, events) = Load(path, script);

        // Equal to the unmodded load means the mod handed the tokens back unchanged, as it must
        // when the warning is logged.
        Assert.Equal(Plain(script), output);
        AssertLogged(events, LogEventLevel.Warning, "[ItemForge] could not find");
    }

    [Fact]
    public void IgnoresOtherScripts()
    {
        const string script = "func _send_actor_action(action, params):\n\tpass\nfunc _update_held_item(item):\n\tpass\n";
        // Both function names appear, but the path matches neither target, so the text stays the
        // same and nothing at all is logged.
        var (output, events) = Load("res://Scenes/Singletons/Globals.gd", script);

        Assert.Equal(Plain(script), output);
        Assert.Empty(events);
    }
}
