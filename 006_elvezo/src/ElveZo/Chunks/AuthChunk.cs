namespace ElveZo.Chunks {
	/// <summary>
	/// Represents the &lt;AUTH&gt; chunk.
	/// </summary>
	class AuthChunk : Chunk {
		/// <summary>
		/// Copies the raw chunk fields from an already-read chunk, so the same bytes can be read as
		/// an AUTH chunk without parsing again.
		/// </summary>
		public AuthChunk (Chunk source) {
			signature = source.signature;
			len = source.len;
			data = source.data;
			position = source.position;
		}

		/// <summary>
		/// Gets the data as a string.
		/// </summary>
		/// <value>The data string.</value>
		public string Data {
			get {
				return InnerText;
			}
		}
	}
}
