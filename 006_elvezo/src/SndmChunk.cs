/*
 * Wraps a generic chunk as a tag-bearing chunk. The constructor copies the source chunk's
 * signature, length, data and position, creates an empty tag dictionary and then runs Parse. After
 * that, each property reads one fixed key from the dictionary and returns an empty string when the
 * key is absent. Tag is a separate holder that pairs a chunk name with a tag name and value.
 */
using System.Collections.Generic;

namespace elvezo {
	namespace Chunks {

		public partial class SndmChunk : Chunk {

			public Dictionary<string, string> tags;

			public SndmChunk(Chunk source) {
				signature = source.signature;
				len = source.len;
				data = source.data;
				position = source.position;
				// The dictionary is created before Parse runs, so Parse can fill it.
				tags = new Dictionary<string, string>();
				Parse();
			}

			public string Description {
				get {
					// Prefers the ©des key and falls back to ©bex when only that one is present.
					if (tags.ContainsKey("©des")) return tags["©des"];
					if (tags.ContainsKey("©bex")) return tags["©bex"];
					return "";
				}
			}

			public string CategoryShort {
				get {
					// Both spellings are checked because the dictionary's default comparer is
					// case-sensitive; the lowercase key wins when both exist.
					if (tags.ContainsKey("©cat")) return tags["©cat"];
					if (tags.ContainsKey("©CAT")) return tags["©CAT"];
					return "";
				}
			}

			public string Category {
				get {
					if (tags.ContainsKey("©gen")) return tags["©gen"];
					return "";
				}
			}

			public string Library {
				get {
					if (tags.ContainsKey("©alb")) return tags["©alb"];
					return "";
				}
			}

			public string Originator {
				get {
					if (tags.ContainsKey("©src")) return tags["©src"];
					return "";
				}
			}

			public string Genre {
				get {
					if (tags.ContainsKey("©cdd")) return tags["©cdd"];
					return "";
				}
			}

			public string Publisher {
				get {
					if (tags.ContainsKey("©pub")) return tags["©pub"];
					return "";
				}
			}

			public string Location {
				get {
					if (tags.ContainsKey("©prf")) return tags["©prf"];
					return "";
				}
			}

			public string Composer {
				get {
					if (tags.ContainsKey("©com")) return tags["©com"];
					return "";
				}
			}

			public string ProjectName {
				get {
					if (tags.ContainsKey("©PRD")) return tags["©PRD"];
					return "";
				}
			}

			public string CdTitle {
				get {
					if (tags.ContainsKey("©cdt")) return tags["©cdt"];
					return "";
				}
			}

			public string Recordist {
				get {
					if (tags.ContainsKey("©CON")) return tags["©CON"];
					return "";
				}
			}

			public string Keywords {
				get {
					if (tags.ContainsKey("©kwd")) return tags["©kwd"];
					return "";
				}
			}

			public string Manufacturer {
				get {
					if (tags.ContainsKey("©aut")) return tags["©aut"];
					return "";
				}
			}

			public string Microphone {
				get {
					if (tags.ContainsKey("©mod")) return tags["©mod"];
					return "";
				}
			}

			public string Notes {
				get {
					if (tags.ContainsKey("©inf")) return tags["©inf"];
					return "";
				}
			}

		}

		public class Tag {

			public string Chunk { get; set; }
			public string Name { get; set; }
			public string Value { get; set; }

			/// <summary>
			/// Every property starts as an empty string rather than null.
			/// </summary>
			public Tag() {
				Chunk = "";
				Name = "";
				Value = "";
			}

			public Tag(string chunk, string name, string value) {
				Chunk = chunk;
				Name = name;
				Value = value;
			}

		}

	}

}
