/*
 * Mutable holder for a search field string, a target ListBox and a result list, starting as "",
 * null and null. Its explicit Dispose does nothing, so a using block only scopes it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace ElveZo {
	public class GetUniqueResults : IDisposable {
		#region Public Properties
		public string searchField {
			get;
			set;
		}
		public ListBox listBox {
			get;
			set;
		}
		#endregion
		#region Public Fields
		public List<string> resultList;
		#endregion
		#region Constructors
		public GetUniqueResults () {
			searchField = "";
			listBox = null;
			resultList = null;
		}
		#endregion
		#region Disposal
		void IDisposable.Dispose () {
		}
		#endregion
	}
}
