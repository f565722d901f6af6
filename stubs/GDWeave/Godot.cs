// Stands in for the GDWeave mod loader: the tokens of a Godot 3 script and the constants they hold.
using System.Globalization;
using GDWeave.Godot.Variants;

namespace GDWeave.Godot
{
    /// <summary>
    /// Unlike GDWeave's TokenType, which follows Godot 3's tokenizer, this stub has no members for
    /// built-in types or built-in functions, so the stub loader reads words such as int or print as
    /// identifiers.
    /// </summary>
    public enum TokenType
    {
        Identifier, Constant, Self, Newline,
        PrFunction, PrVar, PrConst, PrExtends, PrClassName, PrClass, PrStatic, PrOnready, PrExport,
        PrTool, PrSignal, PrEnum, PrSetget, PrIs, PrAs, PrVoid, PrPreload, PrAssert, PrYield,
        PrBreakpoint, PrRemote, PrMaster, PrPuppet, PrRemotesync, PrMastersync, PrPuppetsync, PrSync,
        CfIf, CfElif, CfElse, CfFor, CfWhile, CfBreak, CfContinue, CfPass, CfReturn, CfMatch,
        OpIn, OpAnd, OpOr, OpNot, OpEqual, OpNotEqual, OpLessEqual, OpGreaterEqual, OpLess, OpGreater,
        OpShiftLeft, OpShiftRight, OpAssignShiftLeft, OpAssignShiftRight, OpAssign, OpAssignAdd,
        OpAssignSub, OpAssignMul, OpAssignDiv, OpAssignMod, OpAssignBitAnd, OpAssignBitOr,
        OpAssignBitXor, OpAdd, OpSub, OpMul, OpDiv, OpMod, OpBitAnd, OpBitOr, OpBitXor, OpBitInvert,
        ForwardArrow, BracketOpen, BracketClose, CurlyBracketOpen, CurlyBracketClose, ParenthesisOpen,
        ParenthesisClose, Comma, Semicolon, Period, QuestionMark, Colon, Dollar,
    }

    public class Token
    {
        public TokenType Type { get; }
        // On a Newline: the indent of the line that follows.
        public uint? AssociatedData { get; }

        public Token(TokenType type, uint? associatedData = null)
        {
            Type = type;
            AssociatedData = associatedData;
        }
    }

    public class IdentifierToken : Token
    {
        public string Name { get; }

        public IdentifierToken(string name) : base(TokenType.Identifier)
        {
            Name = name;
        }
    }

    public class ConstantToken : Token
    {
        public Variant Value { get; }

        public ConstantToken(Variant value) : base(TokenType.Constant)
        {
            Value = value;
        }
    }
}

namespace GDWeave.Godot.Variants
{
    // ToString gives the constant as GDScript source writes it.
    public abstract class Variant { }

    public class StringVariant : Variant
    {
        public string Value { get; }

        public StringVariant(string value)
        {
            Value = value;
        }

        public override string ToString() =>
            "\"" + Value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\t", "\\t").Replace("\r", "\\r") + "\"";
    }

    public class IntVariant : Variant
    {
        public long Value { get; }

        public IntVariant(long value)
        {
            Value = value;
        }

        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public class RealVariant : Variant
    {
        public double Value { get; }

        public RealVariant(double value)
        {
            Value = value;
        }

        // A real keeps a period or an exponent so that it is read back as a real, not an int.
        public override string ToString()
        {
            var text = Value.ToString("R", CultureInfo.InvariantCulture);
            return text.Contains('.') || text.Contains('E') ? text : text + ".0";
        }
    }
}
