/*
 * Rewrites the network singleton script as it loads so every outbound actor action first passes
 * its parameters through the companion node. Modify copies tokens unchanged until it reaches the
 * target function's declaration, finds where that function's header ends, and splices WireLine's
 * tokens in as the first body statement.
 */
using GDWeave.Godot;
using GDWeave.Godot.Variants;
using GDWeave.Modding;
using Serilog;

namespace ItemForgePatch;

// Inserts, at the top of the outbound action sender:
//     if has_node("/root/ItemForge"): params = get_node("/root/ItemForge")._wire(action, params)
public class WirePatch : IScriptMod
{
    private readonly ILogger _logger;
    private const string Target = "_send_actor_action";

    public WirePatch(ILogger logger)
    {
        _logger = logger;
    }

    public bool ShouldRun(string path)
    {
        // Slashes are normalized first so backslash paths match too, and Contains finds the script
        // under any root folder.
        return path.Replace('\\', '/').Contains("/Singletons/SteamNetwork.gd");
    }

    public IEnumerable<Token> Modify(string path, IEnumerable<Token> tokens)
    {
        var source = tokens.ToList();
        var result = new List<Token>(source.Count + 32);
        var patched = 0;
        var i = 0;

        while (i < source.Count)
        {
            // Only a func keyword directly followed by the target name starts a match; the bounds
            // check keeps the lookahead inside the list.
            if (source[i].Type != TokenType.PrFunction || i + 1 >= source.Count
                || source[i + 1] is not IdentifierToken { Name: Target })
            {
                result.Add(source[i]);
                i++;
                continue;
            }

            var depth = 0;
            var bodyNewline = -1;
            // Counts bracket depth so only a colon outside brackets ends the header: in func f(a:
            // int):, the colon after a is at depth 1 and skipped, and the one after ) ends the
            // scan.
            for (var j = i + 2; j < source.Count; j++)
            {
                var type = source[j].Type;
                if (type is TokenType.BracketOpen or TokenType.CurlyBracketOpen or TokenType.ParenthesisOpen)
                {
                    depth++;
                }
                else if (type is TokenType.BracketClose or TokenType.CurlyBracketClose or TokenType.ParenthesisClose)
                {
                    depth--;
                }
                else if (type == TokenType.Colon && depth == 0)
                {
                    if (j + 1 < source.Count && source[j + 1].Type == TokenType.Newline)
                    {
                        bodyNewline = j + 1;
                    }
                    break;
                }
            }

            // Without a colon followed by a newline, bodyNewline stays -1, so only the func token
            // is copied and this function is left unchanged.
            if (bodyNewline < 0)
            {
                result.Add(source[i]);
                i++;
            }
            else
            {
                for (var k = i; k <= bodyNewline; k++)
                {
                    result.Add(source[k]);
                }
                // The guard line names action and params, so it assumes the target function's
                // parameters carry those names; params is replaced before any original statement
                // runs.
                result.AddRange(WireLine(source[bodyNewline]));
                i = bodyNewline + 1;
                patched++;
            }
        }

        if (patched > 0)
        {
            _logger.Information("[ItemForge] patched {Target} in {Path} so modded held items look like a normal rod to players without the mod", Target, path);
        }
        else
        {
            _logger.Warning("[ItemForge] could not find {Target} in {Path}: the game changed, so players without ItemForge will NOT see a default rod", Target, path);
        }

        return result;
    }

    private static IEnumerable<Token> WireLine(Token bodyNewline)
    {
        yield return new Token(TokenType.CfIf);
        yield return new IdentifierToken("has_node");
        yield return new Token(TokenType.ParenthesisOpen);
        yield return new ConstantToken(new StringVariant("/root/ItemForge"));
        yield return new Token(TokenType.ParenthesisClose);
        yield return new Token(TokenType.Colon);
        yield return new IdentifierToken("params");
        yield return new Token(TokenType.OpAssign);
        yield return new IdentifierToken("get_node");
        yield return new Token(TokenType.ParenthesisOpen);
        yield return new ConstantToken(new StringVariant("/root/ItemForge"));
        yield return new Token(TokenType.ParenthesisClose);
        yield return new Token(TokenType.Period);
        yield return new IdentifierToken("_wire");
        yield return new Token(TokenType.ParenthesisOpen);
        yield return new IdentifierToken("action");
        yield return new Token(TokenType.Comma);
        yield return new IdentifierToken("params");
        yield return new Token(TokenType.ParenthesisClose);
        // The closing newline reuses the header newline's associated data, so the original first
        // body line keeps the layout it had.
        yield return new Token(TokenType.Newline, bodyNewline.AssociatedData);
    }
}
