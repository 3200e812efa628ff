/*
 * Holds tag entries in a public list field that starts out empty.
 */
using System.Collections.Generic;
using System.Net.Mime;
using elvezo.Model;

namespace elvezo.Models.Tools
{
	public class TaggedFileModel
	{
		public List<TagModel> TagList = new List<TagModel>();
	}
}
