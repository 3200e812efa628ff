/*
 * iXmlChunk wraps a chunk whose payload is iXML text. The constructor takes over the source
 * chunk's fields and passes the bytes to an iXML parser once. Each BWF_ property then asks that
 * parser for one named element. Xml instead rebuilds the raw text directly from the bytes.
 */
using System;
using System.Linq;
using System.Text;

namespace ElveZo.Chunks
{
    class iXmlChunk : Chunk
    {
        iXML ixml;
        public iXmlChunk(Chunk source)
        {
            this.signature = source.signature;
            this.len = source.len;
            this.data = source.data;
            this.position = source.position;

            ixml = new iXML();
            // Parsing happens only here, so every BWF_ getter reads this parsed state rather than
            // the bytes.
            ixml.loadFromMemory(this.data);
        }
        public string Xml
        {
            get
            {
                if (this.len == 0)
                    return "";
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < this.len; i++)
                {
                    // The first zero byte ends the text, so bytes 'a','b',0,'c' give "ab". Each
                    // byte before it becomes the char with the same code.
                    if (this.data[i] == 0)
                        break;
                    sb.Append(Convert.ToChar(this.data[i]).ToString());
                }
                return sb.ToString();
            }
        }

        private string BWF_Element(string name)
        {
            return ixml.GetValue(name);
        }

        public string BWF_Description
        {
            get { return BWF_Element("BWF_DESCRIPTION"); }
        }

        public string BWF_Coding_History
        {
            get { return BWF_Element("BWF_CODING_HISTORY"); }
        }

        public string BWF_Orig_Date
        {
            get { return BWF_Element("BWF_ORIGINATION_DATE"); }
        }

        public string BWF_Orig_Time
        {
            get { return BWF_Element("BWF_ORIGINATION_TIME"); }
        }

        public string BWF_Originator_Ref
        {
            get { return BWF_Element("BWF_ORIGINATOR_REFERENCE"); }
        }

        public string BWF_Originator
        {
            get { return BWF_Element("BWF_ORIGINATOR"); }
        }


    }
}
