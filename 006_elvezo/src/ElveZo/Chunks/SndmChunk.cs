/*
 * Wraps an existing chunk by copying its signature, length, data and start position, then calls
 * Parse and exposes entries of a string-keyed tag dictionary as read-only text properties. Each
 * property looks up one fixed key, or two keys in a set order, and returns an empty string when no
 * key is present, so callers never get null or a missing-key exception.
 */
using System.Collections.Generic;

namespace ElveZo.Chunks {
    public partial class SndmChunk : Chunk {
        /// <summary>
        /// Created empty in the constructor; in this file only the properties read it, always
        /// through ContainsKey before indexing.
        /// </summary>
        Dictionary<string, string> tags;

        /// <summary>
        /// The constructor takes over the source chunk's fields so this object describes the same
        /// bytes. The dictionary is allocated before Parse is called, so any code Parse runs
        /// already finds it.
        /// </summary>
        public SndmChunk(Chunk source) {
            this.signature = source.signature;
            this.len = source.len;
            this.data = source.data;
            this.position = source.position; //start index of chunk
            tags = new Dictionary<string,string>();
            Parse();            
        }

        /// <summary>
        /// Every single-key property below follows this pattern: an absent key yields "" rather
        /// than an exception.
        /// </summary>
        public string Artist {
            get {
                if (!tags.ContainsKey("©alb"))
                    return "";
                else
                    return tags["©alb"];
            }
        }

        /// <summary>
        /// Two keys are tried in order, and the first one present wins; for example, with ©des =
        /// "Rain" and ©bex = "Storm" the result is "Rain".
        /// </summary>
        public string Description {
            get {
                if (tags.ContainsKey("©des"))
                    return tags["©des"];
                else if (tags.ContainsKey("©bex"))
                    return tags["©bex"];
                else
                    return "";
            }
        }

        /// <summary>
        /// The dictionary uses the default case-sensitive comparer, so ©cat and ©CAT are separate
        /// keys; the lowercase one is checked first.
        /// </summary>
        public string CategoryShort {
            get {
                if (tags.ContainsKey("©cat"))
                    return tags["©cat"];
                else if (tags.ContainsKey("©CAT"))
                    return tags["©CAT"];
                else
                    return "";
            }
        }

        public string Category {
            get {
                if (!tags.ContainsKey("©prf"))
                    return "";
                else
                    return tags["©prf"];
            }
        }

        public string Comment {
            get {
                if (!tags.ContainsKey("©kwd"))
                    return "";
                else
                    return tags["©kwd"];
            }
        }

        public string Group {
            get {
                if (!tags.ContainsKey("©cdd"))
                    return "";
                else
                    return tags["©cdd"];
            }
        }

        public string Library {
            get {
                if (!tags.ContainsKey("©cdt"))
                    return "";
                else
                    return tags["©cdt"];
            }
        }

        public string Designer {
            get {
                if (!tags.ContainsKey("©aut"))
                    return "";
                else
                    return tags["©aut"];
            }
        }

        public string Genre {
            get {
                if (!tags.ContainsKey("©gen"))
                    return "";
                else
                    return tags["©gen"];
            }
        }

        public string Publisher {
            get {
                if (!tags.ContainsKey("©pub"))
                    return "";
                else
                    return tags["©pub"];
            }
        }

        public string Composer {
            get {
                if (!tags.ContainsKey("©com"))
                    return "";
                else
                    return tags["©com"];
            }
        }

        public string ProjectName {
            get {
                if (!tags.ContainsKey("©PRD"))
                    return "";
                else
                    return tags["©PRD"];
            }
        }

        public string CdTitle {
            get {
                if (!tags.ContainsKey("©src"))
                    return "";
                else
                    return tags["©src"];
            }
        }

    }
}
