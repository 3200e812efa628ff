/*
 * Collects the outcome of an open operation: a code, a total, error and item lists and a folder.
 * Dispose empties and drops both lists, so it may run only once.
 */
using System;
using System.Collections.Specialized;

namespace elvezo.FileImport;

public class OpenResults : IDisposable
{
	public int code;
	public int total;
	public StringCollection errors;
	public StringCollection ImportItems;
	public string folder;

	public OpenResults()
	{
		code = 0;
		total = 1;
		errors = new StringCollection();
		ImportItems = new StringCollection();
		folder = "";
	}

	public void Dispose()
	{
		errors.Clear();
		ImportItems.Clear();
		ImportItems = null;
		errors = null;
	}
}
