/*
 * Carries the settings and outcome of an import run in public fields: error and item lists, the
 * target folder, option flags and a result object. Dispose clears and drops both lists and resets
 * a few flags; the other fields keep their values.
 */
using System;
using System.Collections.Specialized;

namespace elvezo.FileImport;

public class ImportResults : IDisposable
{
	public int code;
	public int total;
	public StringCollection errors;
	public StringCollection ImportItems;
	public string folder;
	public bool IgnoreInjectorPlaybackRegions, isMashAndReplace;
	public string newFileNameFromMashAndReplace;
	public bool SkipHiddenFilesMacOS;
	public bool LongPathsEnabled;
	public bool IsUseDriveLetter = true;
	public string importName;
	public object result;
	public bool IsRescan;

	public ImportResults()
	{
		code = 0;
		total = 1;
		errors = new StringCollection();
		ImportItems = new StringCollection();
		folder = "";
		IgnoreInjectorPlaybackRegions = true;
		isMashAndReplace = false;
		newFileNameFromMashAndReplace = "";
		SkipHiddenFilesMacOS = true;
		LongPathsEnabled = false;
		importName = "";
		IsUseDriveLetter = true;
		IsRescan = false;
	}

	public void Dispose()
	{
		errors.Clear();
		ImportItems.Clear();
		// After Dispose both lists are null, so Dispose may run only once: a second call throws on
		// the Clear calls, as does any later use of the lists.
		ImportItems = null;
		errors = null;
		isMashAndReplace = false;
		newFileNameFromMashAndReplace = "";
		IsUseDriveLetter = true;
	}
}
