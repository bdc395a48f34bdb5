/*
 * Stand-in for the DSPModSave plugin's interface: a plugin that implements it is handed a writer
 * when the game saves, a reader when a save is loaded, and a call when another save is entered.
 */
using System.IO;

namespace crecheng.DSPModSave
{
    public interface IModCanSave
    {
        void Export(BinaryWriter w);
        void Import(BinaryReader r);
        void IntoOtherSave();
    }
}
