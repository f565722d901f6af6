/*
 * Rewrites the player script as it loads so that an unchanged held item is not rebuilt: the target
 * function gains a first statement that returns early when the companion node reports the item as
 * the same. Modify finds the declaration and the end of its header in the same way as the wire
 * patch. It also takes the function's first parameter name, and it patches only when both are
 * found.
 */
using GDWeave.Godot;
using GDWeave.Godot.Variants;
using GDWeave.Modding;
using Serilog;

namespace ItemForgePatch;

// Inserts, at the top of the held item update:
//     if has_node("/root/ItemForge") and get_node("/root/ItemForge")._same_held(self, <first param>): return
public class HeldItemPatch : IScriptMod
{
    private readonly ILogger _logger;
    private const string Target = "_update_held_item";

    public HeldItemPatch(ILogger logger)
    {
        _logger = logger;
    }

    public bool ShouldRun(string path)
    {
        // Both the source and the compiled script names are accepted; unlike the wire patch, the
        // path must end with the player script.
        var normalized = path.Replace('\\', '/');
        return normalized.EndsWith("/Entities/Player/player.gd") || normalized.EndsWith("/Entities/Player/player.gdc");
    }

    public IEnumerable<Token> Modify(string path, IEnumerable<Token> tokens)
    {
        var source = tokens.ToList();
        var result = new List<Token>(source.Count + 32);
        var patched = 0;
        var i = 0;

        while (i < source.Count)
        {
            if (source[i].Type != TokenType.PrFunction || i + 1 >= source.Count
                || source[i + 1] is not IdentifierToken { Name: Target })
            {
                result.Add(source[i]);
                i++;
                continue;
            }

            var depth = 0;
            var bodyNewline = -1;
            // Same header scan as the wire patch: the first colon outside brackets ends the
            // header, and it counts only when a newline follows.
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

            string? param = null;
            // Takes the first identifier among the six tokens after the name, before the first ), as
            // the parameter: for func f(item):, those tokens begin with ( and then item, so param
            // becomes item; for func f():, the scan stops at ) and param stays null.
            for (var j = i + 2; j < source.Count && j < i + 8 && source[j].Type != TokenType.ParenthesisClose; j++)
            {
                if (source[j] is IdentifierToken identifier)
                {
                    param = identifier.Name;
                    break;
                }
            }

            // A function missing either the header newline or a parameter name is left as it is,
            // and scanning continues after its func token.
            if (bodyNewline < 0 || param == null)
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
                result.AddRange(SkipLine(source[bodyNewline], param));
                i = bodyNewline + 1;
                patched++;
            }
        }

        if (patched > 0)
        {
            _logger.Information("[ItemForge] patched {Target} in {Path} so unchanged held items are not rebuilt every few seconds", Target, path);
        }
        else
        {
            _logger.Warning("[ItemForge] could not find {Target} in {Path}: held items will keep being rebuilt every few seconds (harmless)", Target, path);
        }

        return result;
    }

    private static IEnumerable<Token> SkipLine(Token bodyNewline, string param)
    {
        yield return new Token(TokenType.CfIf);
        yield return new IdentifierToken("has_node");
        yield return new Token(TokenType.ParenthesisOpen);
        yield return new ConstantToken(new StringVariant("/root/ItemForge"));
        yield return new Token(TokenType.ParenthesisClose);
        // GDScript's and skips its right side when the left is false, so get_node runs only when
        // the companion node exists.
        yield return new Token(TokenType.OpAnd);
        yield return new IdentifierToken("get_node");
        yield return new Token(TokenType.ParenthesisOpen);
        yield return new ConstantToken(new StringVariant("/root/ItemForge"));
        yield return new Token(TokenType.ParenthesisClose);
        yield return new Token(TokenType.Period);
        yield return new IdentifierToken("_same_held");
        yield return new Token(TokenType.ParenthesisOpen);
        yield return new Token(TokenType.Self);
        yield return new Token(TokenType.Comma);
        yield return new IdentifierToken(param);
        yield return new Token(TokenType.ParenthesisClose);
        yield return new Token(TokenType.Colon);
        // A bare return ends the function before any original body statement runs.
        yield return new Token(TokenType.CfReturn);
        // Reuses the header newline's associated data so the original first body line keeps its
        // layout.
        yield return new Token(TokenType.Newline, bodyNewline.AssociatedData);
    }
}
