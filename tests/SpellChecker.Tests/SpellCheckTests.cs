/*
 * Writes a minimal Hunspell affix and dictionary pair to a temporary folder. It expects SpellCheck
 * to load the pair by folder and base name, and to throw FileNotFoundException for an absent name.
 */
using System;
using System.IO;
using elvezo.SpellChecker;

namespace SpellChecker.Tests;

public class SpellCheckTests
{
    [Fact]
    public void LoadsADictionaryPairFromAFolder()
    {
        var dir = Directory.CreateTempSubdirectory("spell").FullName;
        try
        {
            File.WriteAllText(Path.Combine(dir, "en_test.aff"), "SET UTF-8\nSFX S Y 1\nSFX S 0 s .\n");
            // The first dictionary line is the entry count, 2, matching the two words below it.
            File.WriteAllText(Path.Combine(dir, "en_test.dic"), "2\nboom/S\nwhoosh\n");
            var checker = new SpellCheck(dir, "en_test");
            Assert.NotNull(checker);
            Assert.Throws<FileNotFoundException>(() => new SpellCheck(dir, "missing"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
