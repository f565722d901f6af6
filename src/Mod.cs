/*
 * Registers both script patches with the loader on construction, each given the loader's logger;
 * disposal has nothing to release.
 */
using GDWeave;
using GDWeave.Godot;
using GDWeave.Godot.Variants;
using GDWeave.Modding;
using Serilog;

namespace ItemForgePatch;

public class Mod : IMod, IDisposable
{
    public Mod(IModInterface modInterface)
    {
        modInterface.RegisterScriptMod(new WirePatch(modInterface.Logger));
        modInterface.RegisterScriptMod(new HeldItemPatch(modInterface.Logger));
    }

    public void Dispose() { }
}
