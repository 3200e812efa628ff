/*
 * NameChunk and AESDChunk rebuild a chunk from one already read by taking over its signature,
 * length, data and position. Each then exposes the base InnerText, one as Data and the other as
 * Description.
 */
namespace ElveZo.Chunks
{
    class NameChunk : Chunk
    {
        public NameChunk(Chunk source)
        {
            this.signature = source.signature;
            this.len = source.len;
            this.data = source.data;
            this.position = source.position;
        }

        public string Data
        {
            get
            {
                return this.InnerText;
            }
        }
    }

    class AESDChunk : Chunk
    {
        public AESDChunk(Chunk source)
        {
            this.signature = source.signature;
            this.len = source.len;
            this.data = source.data;
            this.position = source.position;
        }

        public string Description
        {
            get
            {
                return this.InnerText;
            }
        }
    }
}
