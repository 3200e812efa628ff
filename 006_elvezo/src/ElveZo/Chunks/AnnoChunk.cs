namespace ElveZo.Chunks {
	/// <summary>
	/// Represents the &lt;anno&gt; chunk.
	/// </summary>
	class AnnoChunk : Chunk {
		/// <summary>
		/// Copies the fields of a generic chunk so its text can be read as an anno chunk.
		/// </summary>
		public AnnoChunk (Chunk source) {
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
