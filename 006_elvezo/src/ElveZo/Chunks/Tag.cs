/*
 * Holds one named text value together with the chunk it belongs to; the parameterless constructor
 * starts all three strings empty rather than null.
 */
namespace ElveZo.Chunks
{
    public class Tag
    {
        public string Chunk { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
            
        public Tag()
        {
            Chunk = "";
            Name = "";
            Value = "";
        }

        public Tag(string chunk, string name, string value)
        {
            Chunk = chunk;
            Name = name;
            Value = value;
        }
    }
}
