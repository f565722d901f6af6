// Stands in for the GDWeave mod loader: the interfaces a mod implements and the one it is handed.
using GDWeave.Godot;
using GDWeave.Modding;
using Serilog;

namespace GDWeave
{
    public interface IMod : IDisposable { }

    public interface IModInterface
    {
        ILogger Logger { get; }
        void RegisterScriptMod(IScriptMod scriptMod);
    }
}

namespace GDWeave.Modding
{
    public interface IScriptMod
    {
        bool ShouldRun(string path);
        IEnumerable<Token> Modify(string path, IEnumerable<Token> tokens);
    }
}
