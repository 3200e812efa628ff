/*
 * Record of a MAC address, email, expiry time and comment in public fields.
 */
namespace ElveZo {
	public class UserItem {
		public string sMacAdress;
		public string sEmail;
		public System.DateTime dExpriredDate;
		public string sComment;

		/// <summary>
		/// Defaults are empty strings, with the current local time as the expiry.
		/// </summary>
		public UserItem() {
			sMacAdress = "";
			dExpriredDate = System.DateTime.Now;
			sEmail = "";
			sComment = "";
		}

		public UserItem(string MacAdress, System.DateTime ExpriredDate, string Email, string Comment) {
			sMacAdress = MacAdress;
			dExpriredDate = ExpriredDate;
			sEmail = Email;
			sComment = Comment;
		}
	}
}
