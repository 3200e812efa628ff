/*
 * Loads a TrieIndexHeader from a file path, opening it read-only while still letting other readers
 * share it, and closing the stream once deserialization returns.
 */
using AutoComplete.DataStructure;
using AutoComplete.Serializers;
using System.IO;

namespace AutoComplete.Clients.IndexSearchers
{
    static class TrieNodeHelperFileSystemExtensions
    {
        public static TrieIndexHeader ReadHeaderFile(string path)
        {
            var headerSerializer = new TrieIndexHeaderSerializer();
            // FileMode.Open throws if the file does not exist.
            using (var fileStream = new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
            {
                return headerSerializer.Deserialize(fileStream);
            }
        }
    }
}
