/*
 * Builds a Hunspell word list in the constructor from a same-named .dic and .aff file pair in one
 * folder.
 */
using System.IO;
using WeCantSpell.Hunspell;
using elvezo.SpellChecker;
namespace elvezo.SpellChecker;
public class SpellCheck{
    private WordList _Dictionary;
    public SpellCheck(string basePath, string dicName){
        string dicPath = Path.Combine(basePath, dicName + ".dic");
        string affPath = Path.Combine(basePath, dicName + ".aff");

        // Both streams close when the constructor exits, after the word list has been read from
        // them.
        using var dicStream = File.OpenRead(dicPath);
        using var affStream = File.OpenRead(affPath);
        _Dictionary = WordList.CreateFromStreams(dicStream, affStream);
    }
}
