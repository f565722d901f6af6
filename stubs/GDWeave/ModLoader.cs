// Stands in for the GDWeave mod loader: what it does when the game loads a script. It keeps the
// script mods registered with it, turns the script's text into tokens, hands them to Modify of each
// mod whose ShouldRun takes the path, in the order registered, and turns the result back into text.
using System.Globalization;
using System.Text;
using GDWeave.Godot;
using GDWeave.Godot.Variants;
using GDWeave.Modding;
using Serilog;
using static GDWeave.Godot.TokenType;

namespace GDWeave;

public class ModLoader : IModInterface
{
    // Keywords, then symbols longest first so that "<<=" is taken before "<"; printing takes a
    // type's first text, so "and" is printed for both "and" and "&&".
    private static readonly (string Text, TokenType Type)[] Texts =
    {
        ("self", Self), ("func", PrFunction), ("var", PrVar), ("const", PrConst), ("extends", PrExtends),
        ("class_name", PrClassName), ("class", PrClass), ("static", PrStatic), ("onready", PrOnready),
        ("export", PrExport), ("tool", PrTool), ("signal", PrSignal), ("enum", PrEnum), ("setget", PrSetget),
        ("is", PrIs), ("as", PrAs), ("void", PrVoid), ("preload", PrPreload), ("assert", PrAssert),
        ("yield", PrYield), ("breakpoint", PrBreakpoint), ("remote", PrRemote), ("master", PrMaster),
        ("puppet", PrPuppet), ("remotesync", PrRemotesync), ("mastersync", PrMastersync),
        ("puppetsync", PrPuppetsync), ("sync", PrSync), ("if", CfIf), ("elif", CfElif), ("else", CfElse),
        ("for", CfFor), ("while", CfWhile), ("break", CfBreak), ("continue", CfContinue), ("pass", CfPass),
        ("return", CfReturn), ("match", CfMatch), ("in", OpIn), ("and", OpAnd), ("or", OpOr), ("not", OpNot),
        ("<<=", OpAssignShiftLeft), (">>=", OpAssignShiftRight), ("==", OpEqual), ("!=", OpNotEqual),
        ("<=", OpLessEqual), (">=", OpGreaterEqual), ("<<", OpShiftLeft), (">>", OpShiftRight),
        ("+=", OpAssignAdd), ("-=", OpAssignSub), ("*=", OpAssignMul), ("/=", OpAssignDiv), ("%=", OpAssignMod),
        ("&=", OpAssignBitAnd), ("|=", OpAssignBitOr), ("^=", OpAssignBitXor), ("->", ForwardArrow),
        ("&&", OpAnd), ("||", OpOr), ("<", OpLess), (">", OpGreater), ("=", OpAssign), ("+", OpAdd),
        ("-", OpSub), ("*", OpMul), ("/", OpDiv), ("%", OpMod), ("&", OpBitAnd), ("|", OpBitOr),
        ("^", OpBitXor), ("~", OpBitInvert), ("!", OpNot), ("[", BracketOpen), ("]", BracketClose),
        ("{", CurlyBracketOpen), ("}", CurlyBracketClose), ("(", ParenthesisOpen), (")", ParenthesisClose),
        (",", Comma), (";", Semicolon), (".", Period), ("?", QuestionMark), (":", Colon), ("$", Dollar),
    };

    private readonly List<IScriptMod> _scriptMods = new();

    public ModLoader(ILogger logger)
    {
        Logger = logger;
    }

    public ILogger Logger { get; }

    public void RegisterScriptMod(IScriptMod scriptMod) => _scriptMods.Add(scriptMod);

    /// <summary>
    /// Unlike GDWeave, which works on the token stream of the game's compiled GDScript, this stub
    /// starts from source text, tokenizes it itself and prints the tokens back as text. Comments
    /// and blank lines are dropped, tokens come out one space apart, and indents come out as tabs.
    /// </summary>
    public string LoadScript(string path, string text)
    {
        IEnumerable<Token> tokens = Tokenize(text);
        foreach (var scriptMod in _scriptMods.Where(scriptMod => scriptMod.ShouldRun(path)))
        {
            tokens = scriptMod.Modify(path, tokens);
        }
        return Print(tokens);
    }

    // Each line with code ends in one Newline that carries the indent of the next line with code;
    // blank lines and comments give no token.
    private static List<Token> Tokenize(string text)
    {
        var tokens = new List<Token>();
        foreach (var line in text.Replace("\r", "").Split('\n'))
        {
            var indent = line.Length - line.TrimStart(' ', '\t').Length;
            var lineTokens = new List<Token>();
            for (var i = indent; i < line.Length && line[i] != '#';)
            {
                var c = line[i];
                var start = i;
                if (c is ' ' or '\t')
                {
                    i++;
                }
                else if (c is '"' or '\'')
                {
                    var value = new StringBuilder();
                    for (i++; i < line.Length && line[i] != c; i++)
                    {
                        value.Append(line[i] != '\\' ? line[i] : line[++i] switch { 'n' => '\n', 't' => '\t', 'r' => '\r', var e => e });
                    }
                    if (i++ >= line.Length)
                    {
                        throw new FormatException($"unterminated string: {line}");
                    }
                    lineTokens.Add(new ConstantToken(new StringVariant(value.ToString())));
                }
                else if (char.IsDigit(c))
                {
                    var hex = line[i..].StartsWith("0x");
                    while (++i < line.Length && (char.IsLetterOrDigit(line[i]) || line[i] is '.' or '_'
                        || !hex && line[i] is '+' or '-' && line[i - 1] is 'e' or 'E'))
                    {
                    }
                    var number = line[start..i].Replace("_", "");
                    lineTokens.Add(new ConstantToken(hex ? new IntVariant(Convert.ToInt64(number[2..], 16))
                        : long.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out var whole) ? new IntVariant(whole)
                        : new RealVariant(double.Parse(number, CultureInfo.InvariantCulture))));
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    while (++i < line.Length && (char.IsLetterOrDigit(line[i]) || line[i] == '_'))
                    {
                    }
                    var word = line[start..i];
                    var keyword = Array.FindIndex(Texts, t => t.Text == word);
                    lineTokens.Add(keyword < 0 ? new IdentifierToken(word) : new Token(Texts[keyword].Type));
                }
                else
                {
                    var rest = line[i..];
                    var symbol = Array.Find(Texts, t => rest.StartsWith(t.Text, StringComparison.Ordinal));
                    if (symbol.Text == null)
                    {
                        throw new FormatException($"unexpected '{c}' in: {line}");
                    }
                    lineTokens.Add(new Token(symbol.Type));
                    i += symbol.Text.Length;
                }
            }
            if (lineTokens.Count > 0)
            {
                if (tokens.Count > 0)
                {
                    tokens.Add(new Token(Newline, (uint)indent));
                }
                tokens.AddRange(lineTokens);
            }
        }
        if (tokens.Count > 0)
        {
            tokens.Add(new Token(Newline, 0));
        }
        return tokens;
    }

    // A Newline prints a line break and as many tabs as its indent; other tokens one space apart.
    private static string Print(IEnumerable<Token> tokens)
    {
        var text = new StringBuilder();
        foreach (var token in tokens)
        {
            if (token.Type == Newline)
            {
                text.Append('\n').Append('\t', (int)(token.AssociatedData ?? 0));
                continue;
            }
            if (text.Length > 0 && text[^1] is not ('\n' or '\t'))
            {
                text.Append(' ');
            }
            text.Append(token switch
            {
                IdentifierToken identifier => identifier.Name,
                ConstantToken constant => constant.Value.ToString(),
                _ => Array.Find(Texts, t => t.Type == token.Type).Text,
            });
        }
        return text.ToString();
    }
}
