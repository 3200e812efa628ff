/*
 * Holds the text of each keyboard shortcut as a string property on a ReactiveObject, so anything
 * observing a property gets a change notification when its text changes. Defaults are set per
 * instance when it is constructed, and Ctrl-based combinations are written with CMD on macOS. The
 * constructor publishes the instance through a static field. UpdateVersion switches some shortcuts
 * between their key text and "None" depending on the version, and the
 * ResetGestureForTextBox/SetGestureForTextBox pair does the same for text editing. The gestures of
 * the waveform-option menu items of MainWindowViewModel.Instance are cleared on reset and put back
 * on set from one shared saved copy, and those items can also be enabled or disabled as a group.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ReactiveUI;
using System.Collections.Generic;
using Avalonia.Controls;
using elvezo.Helper;
using elvezo.Model.Enum;
using elvezo.ViewModels;
using ReactiveUI;

namespace elvezo.MenuBinding
{
	public class KeyBindingService : ReactiveObject
	{
		/// <summary>
		/// Code reaches the service through this field, and it stays null until a KeyBindingService
		/// is constructed. Constructing a second one points Instance at the new object, while the
		/// first one keeps its own separate strings.
		/// </summary>
		public static KeyBindingService Instance;

		/// <summary>
		/// Every settable shortcut property has this shape. The getter returns its backing field,
		/// and the setter goes through RaiseAndSetIfChanged, which stores the value and raises a
		/// change notification only when it differs from the current one, so assigning "None" twice
		/// notifies once. Shift_OemQuestion is cleared by ResetGestureForTextBox and restored by
		/// SetGestureForTextBox.
		/// </summary>
		public string Shift_OemQuestion
		{
			get
			{
				return _Shift_OemQuestion;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Shift_OemQuestion, value);
			}
		}

		/// <summary>
		/// No method in this class assigns Ctrl_L, so it keeps its platform default of "CMD+L" or
		/// "Ctrl+L" for the life of the instance.
		/// </summary>
		public string Ctrl_L
		{
			get
			{
				return _Ctrl_L;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_L, value);
			}
		}

		public string Ctrl_OemOpenBrackets
		{
			get
			{
				return _Ctrl_OemOpenBrackets;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_OemOpenBrackets, value);
			}
		}

		public string Ctrl_OemCloseBrackets
		{
			get
			{
				return _Ctrl_OemCloseBrackets;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_OemCloseBrackets, value);
			}
		}


		/// <summary>
		/// UpdateVersion sets Shift_I and Shift_H to "None" for every version except V1_2_6.
		/// SetGestureForTextBox sets both back to their key text whatever the version.
		/// </summary>
		public string Shift_I
		{
			get
			{
				return _Shift_I;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Shift_I, value);
			}
		}

		public string Shift_H
		{
			get
			{
				return _Shift_H;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Shift_H, value);
			}
		}

		/// <summary>
		/// Shift_C is written from two places. UpdateVersion sets it to "None" or "Shift+C"
		/// depending on the version, and the text box pair clears and restores it, so whichever of
		/// these calls runs last decides its value.
		/// </summary>
		public string Shift_C
		{
			get
			{
				return _Shift_C;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Shift_C, value);
			}
		}

		public string Shift_D
		{
			get
			{
				return _Shift_D;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Shift_D, value);
			}
		}

		public string Shift_X
		{
			get
			{
				return _Shift_X;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Shift_X, value);
			}
		}

		public string Shift_S
		{
			get
			{
				return _Shift_S;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Shift_S, value);
			}
		}

		public string Shift_M
		{
			get
			{
				return _Shift_M;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Shift_M, value);
			}
		}

		public string Ctrl_Del
		{
			get
			{
				return _Ctrl_Del;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_Del, value);
			}
		}

		public string Ctrl_Shift_Del
		{
			get
			{
				return _Ctrl_Shift_Del;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_Shift_Del, value);
			}
		}

		public string Ctrl_Shift_Alt_Del
		{
			get
			{
				return _Ctrl_Shift_Alt_Del;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_Shift_Alt_Del, value);
			}
		}

		public string Ctrl_I
		{
			get
			{
				return _Ctrl_I;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_I, value);
			}
		}

		public string Ctrl_R
		{
			get
			{
				return _Ctrl_R;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_R, value);
			}
		}

		public string Ctrl_B
		{
			get
			{
				return _Ctrl_B;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_B, value);
			}
		}

		public string Ctrl_D
		{
			get
			{
				return _Ctrl_D;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_D, value);
			}
		}

		/// <summary>
		/// Ctrl_A, Ctrl_Z, Ctrl_Left and Ctrl_Right are the only Ctrl combinations that the text
		/// box pair clears and restores. Every other Ctrl combination keeps its text while the text
		/// box bindings are off.
		/// </summary>
		public string Ctrl_A
		{
			get
			{
				return _Ctrl_A;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_A, value);
			}
		}

		public string Ctrl_S
		{
			get
			{
				return _Ctrl_S;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_S, value);
			}
		}

		public string Ctrl_O
		{
			get
			{
				return _Ctrl_O;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_O, value);
			}
		}

		public string Ctrl_N
		{
			get
			{
				return _Ctrl_N;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_N, value);
			}
		}

		public string Ctrl_Left
		{
			get
			{
				return _Ctrl_Left;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_Left, value);
			}
		}

		public string Ctrl_Right
		{
			get
			{
				return _Ctrl_Right;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_Right, value);
			}
		}

		public string Ctrl_Shift_F12
		{
			get
			{
				return _Ctrl_Shift_F12;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_Shift_F12, value);
			}
		}

		public string Ctrl_D1
		{
			get
			{
				return _Ctrl_D1;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_D1, value);
			}
		}

		public string Ctrl_D2
		{
			get
			{
				return _Ctrl_D2;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_D2, value);
			}
		}

		public string Ctrl_D3
		{
			get
			{
				return _Ctrl_D3;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_D3, value);
			}
		}

		public string Ctrl_D4
		{
			get
			{
				return _Ctrl_D4;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_D4, value);
			}
		}

		public string Ctrl_D5
		{
			get
			{
				return _Ctrl_D5;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_D5, value);
			}
		}

		public string Ctrl_D6
		{
			get
			{
				return _Ctrl_D6;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_D6, value);
			}
		}

		public string Ctrl_D7
		{
			get
			{
				return _Ctrl_D7;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_D7, value);
			}
		}

		public string Ctrl_D8
		{
			get
			{
				return _Ctrl_D8;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_D8, value);
			}
		}

		public string Ctrl_D9
		{
			get
			{
				return _Ctrl_D9;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_D9, value);
			}
		}

		public string Ctrl_D0
		{
			get
			{
				return _Ctrl_D0;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_D0, value);
			}
		}

		public string Ctrl_Comma
		{
			get
			{
				return _Ctrl_Comma;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_Comma, value);
			}
		}

		public string Ctrl_Q
		{
			get
			{
				return _Ctrl_Q;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_Q, value);
			}
		}

		public string Alt_F
		{
			get
			{
				return _Alt_F;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Alt_F, value);
			}
		}

		public string F
		{
			get
			{
				return _F;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _F, value);
			}
		}

		public string E
		{
			get
			{
				return _E;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _E, value);
			}
		}

		public string P
		{
			get
			{
				return _P;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _P, value);
			}
		}

		public string F1
		{
			get
			{
				return _F1;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _F1, value);
			}
		}

		public string F2
		{
			get
			{
				return _F2;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _F2, value);
			}
		}

		/// <summary>
		/// F3 through F11 have no setter and no backing field. Each getter returns a fixed literal,
		/// so nothing in this class can change them and they never raise a change notification.
		/// </summary>
		public string F3
		{
			get
			{
				return "F3";
			}
		}

		public string F4
		{
			get
			{
				return "F4";
			}
		}

		public string F5
		{
			get
			{
				return "F5";
			}
		}

		public string F6
		{
			get
			{
				return "F6";
			}
		}

		public string F7
		{
			get
			{
				return "F7";
			}
		}

		public string F8
		{
			get
			{
				return "F8";
			}
		}

		public string F9
		{
			get
			{
				return "F9";
			}
		}

		public string F10
		{
			get
			{
				return "F10";
			}
		}

		public string F11
		{
			get
			{
				return "F11";
			}
		}

		public string Ctrl_Shift_F11
		{
			get
			{
				return _Ctrl_Shift_F11;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_Shift_F11, value);
			}
		}

		public string Ctrl_Shift_S
		{
			get
			{
				return _Ctrl_Shift_S;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_Shift_S, value);
			}
		}

		public string Ctrl_Shift_L
		{
			get
			{
				return _Ctrl_Shift_L;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_Shift_L, value);
			}
		}

		public string Ctrl_Shift_C
		{
			get
			{
				return _Ctrl_Shift_C;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_Shift_C, value);
			}
		}

		public string Ctrl_Shift_Alt_C
		{
			get
			{
				return _Ctrl_Shift_Alt_C;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_Shift_Alt_C, value);
			}
		}

		public string Ctrl_Shift_D
		{
			get
			{
				return _Ctrl_Shift_D;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_Shift_D, value);
			}
		}

		public string Ctrl_Shift_E
		{
			get
			{
				return _Ctrl_Shift_E;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_Shift_E, value);
			}
		}

		public string Ctrl_Shift_F
		{
			get
			{
				return _Ctrl_Shift_F;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_Shift_F, value);
			}
		}

		public string Ctrl_Shift_T
		{
			get
			{
				return _Ctrl_Shift_T;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_Shift_T, value);
			}
		}

		public string Ctrl_Z
		{
			get
			{
				return _Ctrl_Z;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_Z, value);
			}
		}

		public string Left
		{
			get
			{
				return _Left;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Left, value);
			}
		}

		public string Right
		{
			get
			{
				return _Right;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Right, value);
			}
		}

		/// <summary>
		/// The digit keys D1 to D0 hold bare key names with no modifier, as do the NumPad, Add,
		/// Subtract and single-letter properties below. ResetGestureForTextBox turns all of them to
		/// "None", except Q, which it also clears.
		/// </summary>
		public string D1
		{
			get
			{
				return _D1;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _D1, value);
			}
		}

		public string D2
		{
			get
			{
				return _D2;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _D2, value);
			}
		}

		public string D3
		{
			get
			{
				return _D3;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _D3, value);
			}
		}

		public string D4
		{
			get
			{
				return _D4;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _D4, value);
			}
		}

		public string D5
		{
			get
			{
				return _D5;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _D5, value);
			}
		}

		public string D6
		{
			get
			{
				return _D6;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _D6, value);
			}
		}

		public string D7
		{
			get
			{
				return _D7;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _D7, value);
			}
		}

		public string D8
		{
			get
			{
				return _D8;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _D8, value);
			}
		}

		public string D9
		{
			get
			{
				return _D9;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _D9, value);
			}
		}

		public string D0
		{
			get
			{
				return _D0;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _D0, value);
			}
		}

		public string Num1
		{
			get
			{
				return _Num1;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Num1, value);
			}
		}

		public string Num2
		{
			get
			{
				return _Num2;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Num2, value);
			}
		}

		public string Num3
		{
			get
			{
				return _Num3;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Num3, value);
			}
		}

		public string Num4
		{
			get
			{
				return _Num4;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Num4, value);
			}
		}

		public string Num5
		{
			get
			{
				return _Num5;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Num5, value);
			}
		}

		public string Num6
		{
			get
			{
				return _Num6;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Num6, value);
			}
		}

		public string Num7
		{
			get
			{
				return _Num7;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Num7, value);
			}
		}

		public string Num8
		{
			get
			{
				return _Num8;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Num8, value);
			}
		}

		public string Num9
		{
			get
			{
				return _Num9;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Num9, value);
			}
		}

		public string Num0
		{
			get
			{
				return _Num0;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Num0, value);
			}
		}

		public string Subtract
		{
			get
			{
				return _Subtract;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Subtract, value);
			}
		}

		public string Add
		{
			get
			{
				return _Add;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Add, value);
			}
		}

		public string C
		{
			get
			{
				return _C;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _C, value);
			}
		}

		public string A
		{
			get
			{
				return _A;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _A, value);
			}
		}

		public string Z
		{
			get
			{
				return _Z;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Z, value);
			}
		}

		public string Q
		{
			get
			{
				return _Q;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Q, value);
			}
		}

		public string L
		{
			get
			{
				return _L;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _L, value);
			}
		}

		public string R
		{
			get
			{
				return _R;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _R, value);
			}
		}

		public string M
		{
			get
			{
				return _M;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _M, value);
			}
		}

		public string Ctrl_M
		{
			get
			{
				return _Ctrl_M;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_M, value);
			}
		}

		public string Escape
		{
			get
			{
				return _Escape;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Escape, value);
			}
		}

		public string Space
		{
			get
			{
				return _Space;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Space, value);
			}
		}

		public string Delete
		{
			get
			{
				return _Delete;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Delete, value);
			}
		}

		public string Ctrl_F
		{
			get
			{
				return _Ctrl_F;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_F, value);
			}
		}

		public string Ctrl_T
		{
			get
			{
				return _Ctrl_T;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_T, value);
			}
		}

		public string Shift_T
		{
			get
			{
				return _Shift_T;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Shift_T, value);
			}
		}

		public string Ctrl_W
		{
			get
			{
				return _Ctrl_W;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_W, value);
			}
		}

		public string Alt_W
		{
			get
			{
				return _Alt_W;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Alt_W, value);
			}
		}

		public string Alt_H
		{
			get
			{
				return _Alt_H;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Alt_H, value);
			}
		}

		public string W
		{
			get
			{
				return _W;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _W, value);
			}
		}

		public string O
		{
			get
			{
				return _O;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _O, value);
			}
		}

		public string T
		{
			get
			{
				return _T;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _T, value);
			}
		}

		public string X
		{
			get
			{
				return _X;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _X, value);
			}
		}

		public string S
		{
			get
			{
				return _S;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _S, value);
			}
		}

		/// <summary>
		/// The property name and its text differ here: both the default and the restored value are
		/// "OemTilde".
		/// </summary>
		public string Tilde
		{
			get
			{
				return _Tilde;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Tilde, value);
			}
		}

		public string Ctrl_Shift_Z
		{
			get
			{
				return _Ctrl_Shift_Z;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Ctrl_Shift_Z, value);
			}
		}


		private string _Shift_OemQuestion = "Shift+OemQuestion";

		/// <summary>
		/// Each backing field holds the default text, with modifier and key joined by "+". Every
		/// Utils.IsMacOS() ternary is evaluated once, when the instance is constructed. For
		/// example, _Ctrl_S starts as "CMD+S" on macOS and as "Ctrl+S" elsewhere.
		/// </summary>
		private string _Ctrl_L = Utils.IsMacOS() ? "CMD+L" : "Ctrl+L";
		private string _Ctrl_OemOpenBrackets = Utils.IsMacOS() ? "CMD+OemOpenBrackets" : "Ctrl+OemOpenBrackets";
		private string _Ctrl_OemCloseBrackets = Utils.IsMacOS() ? "CMD+OemCloseBrackets" : "Ctrl+OemCloseBrackets";
		private string _Shift_I = "Shift+I";
		private string _Shift_H = "Shift+H";
		private string _Shift_C = "Shift+C";
		private string _Shift_D = "Shift+D";
		private string _Shift_X = "Shift+X";
		private string _Shift_S = "Shift+S";
		private string _Shift_M = "Shift+M";
		private string _Ctrl_Del = Utils.IsMacOS() ? "CMD+Delete" : "Ctrl+Delete";
		private string _Ctrl_Shift_Del = Utils.IsMacOS() ? "CMD+Shift+Delete" : "Ctrl+Shift+Delete";
		/// <summary>
		/// On macOS, CMD takes the Alt position while Ctrl stays, giving "Ctrl+Shift+CMD+Delete"
		/// where other platforms get "Ctrl+Shift+Alt+Delete". The macOS text of _Ctrl_Shift_Alt_C
		/// below is ordered differently, as "CMD+Shift+Ctrl+C".
		/// </summary>
		private string _Ctrl_Shift_Alt_Del = Utils.IsMacOS() ? "Ctrl+Shift+CMD+Delete" : "Ctrl+Shift+Alt+Delete";
		private string _Ctrl_I = Utils.IsMacOS() ? "CMD+I" : "Ctrl+I";
		private string _Ctrl_R = Utils.IsMacOS() ? "CMD+R" : "Ctrl+R";
		private string _Ctrl_B = Utils.IsMacOS() ? "CMD+B" : "Ctrl+B";
		private string _Ctrl_D = Utils.IsMacOS() ? "CMD+D" : "Ctrl+D";
		private string _Ctrl_A = Utils.IsMacOS() ? "CMD+A" : "Ctrl+A";
		private string _Ctrl_S = Utils.IsMacOS() ? "CMD+S" : "Ctrl+S";
		private string _Ctrl_O = Utils.IsMacOS() ? "CMD+O" : "Ctrl+O";
		private string _Ctrl_N = Utils.IsMacOS() ? "CMD+N" : "Ctrl+N";
		private string _Ctrl_Left = Utils.IsMacOS() ? "CMD+Left" : "Ctrl+Left";
		private string _Ctrl_Right = Utils.IsMacOS() ? "CMD+Right" : "Ctrl+Right";
		private string _Ctrl_Shift_F12 = Utils.IsMacOS() ? "CMD+Shift+F12" : "Ctrl+Shift+F12";
		private string _Ctrl_D1 = Utils.IsMacOS() ? "CMD+D1" : "Ctrl+D1";
		private string _Ctrl_D2 = Utils.IsMacOS() ? "CMD+D2" : "Ctrl+D2";
		private string _Ctrl_D3 = Utils.IsMacOS() ? "CMD+D3" : "Ctrl+D3";
		private string _Ctrl_D4 = Utils.IsMacOS() ? "CMD+D4" : "Ctrl+D4";
		private string _Ctrl_D5 = Utils.IsMacOS() ? "CMD+D5" : "Ctrl+D5";
		private string _Ctrl_D6 = Utils.IsMacOS() ? "CMD+D6" : "Ctrl+D6";
		private string _Ctrl_D7 = Utils.IsMacOS() ? "CMD+D7" : "Ctrl+D7";
		private string _Ctrl_D8 = Utils.IsMacOS() ? "CMD+D8" : "Ctrl+D8";
		private string _Ctrl_D9 = Utils.IsMacOS() ? "CMD+D9" : "Ctrl+D9";
		private string _Ctrl_D0 = Utils.IsMacOS() ? "CMD+D0" : "Ctrl+D0";
		private string _Ctrl_Comma = Utils.IsMacOS() ? "CMD+," : "Ctrl+,";
		private string _Ctrl_Q = Utils.IsMacOS() ? "CMD+Q" : "Ctrl+Q";

		/// <summary>
		/// Alt_F, F, E, P, F1 and F2 have no platform switch. Of these, only F, E and P are cleared
		/// and restored by the text box pair.
		/// </summary>
		private string _Alt_F = "Alt+F";
		private string _F = "F";
		private string _E = "E";
		private string _P = "P";
		private string _F1 = "F1";
		private string _F2 = "F2";
		private string _Ctrl_Shift_F11 = Utils.IsMacOS() ? "CMD+Shift+F11" : "Ctrl+Shift+F11";
		private string _Ctrl_Shift_S = Utils.IsMacOS() ? "CMD+Shift+S" : "Ctrl+Shift+S";
		private string _Ctrl_Shift_L = Utils.IsMacOS() ? "CMD+Shift+L" : "Ctrl+Shift+L";
		private string _Ctrl_Shift_C = Utils.IsMacOS() ? "CMD+Shift+C" : "Ctrl+Shift+C";
		private string _Ctrl_Shift_Alt_C = Utils.IsMacOS() ? "CMD+Shift+Ctrl+C" : "Ctrl+Shift+Alt+C";
		private string _Ctrl_Shift_D = Utils.IsMacOS() ? "CMD+Shift+D" : "Ctrl+Shift+D";
		private string _Ctrl_Shift_E = Utils.IsMacOS() ? "CMD+Shift+E" : "Ctrl+Shift+E";
		private string _Ctrl_Shift_F = Utils.IsMacOS() ? "CMD+Shift+F" : "Ctrl+Shift+F";
		private string _Ctrl_Shift_T = Utils.IsMacOS() ? "CMD+Shift+T" : "Ctrl+Shift+T";
		private string _Ctrl_Z = Utils.IsMacOS() ? "CMD+Z" : "Ctrl+Z";
		private string _Left = "Left";
		private string _Right = "Right";
		private string _D1 = "D1";
		private string _D2 = "D2";
		private string _D3 = "D3";
		private string _D4 = "D4";
		private string _D5 = "D5";
		private string _D6 = "D6";
		private string _D7 = "D7";
		private string _D8 = "D8";
		private string _D9 = "D9";
		private string _D0 = "D0";
		/// <summary>
		/// The NumPad properties use Num in their names but NumPad in their text, for example Num1
		/// holds "NumPad1".
		/// </summary>
		private string _Num1 = "NumPad1";
		private string _Num2 = "NumPad2";
		private string _Num3 = "NumPad3";
		private string _Num4 = "NumPad4";
		private string _Num5 = "NumPad5";
		private string _Num6 = "NumPad6";
		private string _Num7 = "NumPad7";
		private string _Num8 = "NumPad8";
		private string _Num9 = "NumPad9";
		private string _Num0 = "NumPad0";
		private string _Subtract = "Subtract";
		private string _Add = "Add";
		private string _C = "C";
		private string _A = "A";
		private string _Z = "Z";
		private string _Q = "Q";
		private string _L = "L";
		private string _R = "R";
		private string _M = "M";
		private string _Ctrl_M = "Ctrl+M";
		private string _Escape = "Escape";
		private string _Space = "Space";
		private string _Delete = "Delete";
		private string _Ctrl_F = Utils.IsMacOS() ? "CMD+F" : "Ctrl+F";
		private string _Ctrl_T = Utils.IsMacOS() ? "CMD+T" : "Ctrl+T";
		private string _Shift_T = "Shift+T";
		private string _Ctrl_W = Utils.IsMacOS() ? "CMD+W" : "Ctrl+W";
		private string _Alt_W = "Alt+W";
		private string _Alt_H = "Alt+H";
		private string _W = "W";
		private string _O = "O";
		private string _T = "T";
		private string _X = "X";
		private string _S = "S";
		private string _Tilde = "OemTilde";
		private string _Ctrl_Shift_Z = Utils.IsMacOS() ? "CMD+Shift+Z" : "Ctrl+Shift+Z";


		/// <summary>
		/// Holds a snapshot of each waveform-option menu item's gesture, keyed by the item object
		/// and taken the first time a reset method sees that item. Entries are never removed or
		/// overwritten, so a restore always puts back the gesture captured at that first reset. A
		/// stored value is null when the item had no gesture at that moment.
		/// </summary>
		private Dictionary<NativeMenuItem, KeyGesture?> _menuToKeyGesture = new Dictionary<NativeMenuItem, KeyGesture?>();

		/// <summary>
		/// The field initializers, including every IsMacOS choice, have already run by the time
		/// Instance is assigned here.
		/// </summary>
		public KeyBindingService()
		{
			Instance = this;
		}
		
		/// <summary>
		/// Turns version-dependent shortcuts on or off. The first test compares the enum by its
		/// underlying values and assigns both Alt_W and Shift_C in every case, either "None" or
		/// their key text.
		/// </summary>
		public void UpdateVersion(VersionControl version)
		{
			if (version < VersionControl.V1_1_4)
			{
				Alt_W = "None";
				Shift_C = "None";
			}
			else
			{
				Alt_W = "Alt+W";
				Shift_C = "Shift+C";
			}
			

			// This test only ever clears and never restores. Passing V1_2_6 leaves Shift_I and
			// Shift_H at whatever text they already hold, and any other version sets both to
			// "None".
			if (version != VersionControl.V1_2_6)
			{
				Shift_I = "None";
				Shift_H = "None";
			}
		}

		/// <summary>
		/// Turns off bare-key shortcuts, Shift-key shortcuts and four Ctrl shortcuts by setting
		/// them to "None", then strips the gestures from the waveform-option menu items. Shortcuts
		/// not listed here, such as Ctrl_S, Ctrl_Q, Alt_F or Ctrl_Shift_Z, keep their text.
		/// MainWindowViewModel.Instance must already be set, because the loop dereferences it.
		/// </summary>
		public void ResetGestureForTextBox()
		{
			D1 = "None";
			D2 = "None";
			D3 = "None";
			D4 = "None";
			D5 = "None";
			D6 = "None";
			D7 = "None";
			D8 = "None";
			D9 = "None";
			D0 = "None";

			Num1 = "None";
			Num2 = "None";
			Num3 = "None";
			Num4 = "None";
			Num5 = "None";
			Num6 = "None";
			Num7 = "None";
			Num8 = "None";
			Num9 = "None";
			Num0 = "None";

			Add = "None";
			Subtract = "None";

			A = "None";
			Z = "None";
			Q = "None";
			L = "None";
			R = "None";
			E = "None";
			P = "None";
			M = "None";
			W = "None";
			C = "None";
			S = "None";
			X = "None";
			O = "None";
			T = "None";
			F = "None";

			Tilde = "None";

			Escape = "None";
			Space = "None";
			Delete = "None";
			Left = "None";
			Right = "None";

			// Ctrl_Shift_Z is not among these four, so it keeps its text while Ctrl_Z is "None".
			Ctrl_Z = "None";
			Ctrl_A = "None";
			Ctrl_Left = "None";
			Ctrl_Right = "None";

			Shift_T = "None";
			Shift_D = "None";
			Shift_M = "None";
			Shift_C = "None";

			Shift_H = "None";
			Shift_I = "None";
			Shift_X = "None";
			Shift_S = "None";
			Shift_OemQuestion = "None";


			// The gesture must be saved before it is cleared, because doing it the other way round
			// would record null. The ContainsKey guard does two things: it stops a second reset
			// from calling Dictionary.Add with a duplicate key, which throws, and it keeps the
			// saved gesture from being replaced by the null that the first reset left behind.
			foreach (var item in MainWindowViewModel.Instance.NativeMenuItemsForWaveformOption)
			{
				if(!_menuToKeyGesture.ContainsKey(item))
				{
					_menuToKeyGesture.Add(item, item.Gesture);
				}
				item.Gesture = null;
			}
		}


		/// <summary>
		/// Writes the default text back into every property that ResetGestureForTextBox cleared. It
		/// recomputes the macOS choice for the four Ctrl entries, so the result matches the field
		/// initializers. Shift_C, Shift_H and Shift_I are restored unconditionally, which replaces
		/// any "None" that UpdateVersion put on them.
		/// </summary>
		public void SetGestureForTextBox()
		{
			Ctrl_Z = Utils.IsMacOS() ? "CMD+Z" : "Ctrl+Z";
			Ctrl_A = Utils.IsMacOS() ? "CMD+A" : "Ctrl+A";
			Ctrl_Left = Utils.IsMacOS() ? "CMD+Left" : "Ctrl+Left";
			Ctrl_Right = Utils.IsMacOS() ? "CMD+Right" : "Ctrl+Right";

			D1 = "D1";
			D2 = "D2";
			D3 = "D3";
			D4 = "D4";
			D5 = "D5";
			D6 = "D6";
			D7 = "D7";
			D8 = "D8";
			D9 = "D9";
			D0 = "D0";

			Num1 = "NumPad1";
			Num2 = "NumPad2";
			Num3 = "NumPad3";
			Num4 = "NumPad4";
			Num5 = "NumPad5";
			Num6 = "NumPad6";
			Num7 = "NumPad7";
			Num8 = "NumPad8";
			Num9 = "NumPad9";
			Num0 = "NumPad0";

			Add = "Add";
			Subtract = "Subtract";

			A = "A";
			Z = "Z";
			Q = "Q";
			L = "L";
			R = "R";
			E = "E";
			P = "P";
			M = "M";
			W = "W";
			C = "C";
			S = "S";
			X = "X";
			O = "O";
			T = "T";
			F = "F";
			Tilde = "OemTilde";

			Escape = "Escape";
			Space = "Space";
			Delete = "Delete";
			Left = "Left";
			Right = "Right";

			Shift_T = "Shift+T";
			Shift_D = "Shift+D";
			Shift_M = "Shift+M";
			Shift_C = "Shift+C";
			
			Shift_H = "Shift+H";
			Shift_I = "Shift+I";
			Shift_X = "Shift+X";
			Shift_S = "Shift+S";
			Shift_OemQuestion = "Shift+OemQuestion";

			// Items with no saved entry keep their current gesture. Entries stay in the dictionary
			// after a restore, so calling this twice in a row restores the same gestures both
			// times.
			foreach (var item in MainWindowViewModel.Instance.NativeMenuItemsForWaveformOption)
			{
				if(_menuToKeyGesture.ContainsKey(item))
				{
					item.Gesture = _menuToKeyGesture[item];
				}
			}
		}

		/// <summary>
		/// Does only the menu half of ResetGestureForTextBox and leaves every shortcut string
		/// unchanged. It shares _menuToKeyGesture with the text box pair, so a gesture saved here
		/// is the one SetGestureForTextBox later restores, and the other way round.
		/// </summary>
		public void ResetDelGesture()
		{
			foreach (var item in MainWindowViewModel.Instance.NativeMenuItemsForWaveformOption)
			{
				if(!_menuToKeyGesture.ContainsKey(item))
				{
					_menuToKeyGesture.Add(item, item.Gesture);
				}
				item.Gesture = null;
			}
		}


		/// <summary>
		/// Repeats the restore loop of SetGestureForTextBox without touching any shortcut string.
		/// Called before any reset method has run, it changes nothing, because no item has a saved
		/// entry yet.
		/// </summary>
		public void SetDelGesture()
		{
			foreach (var item in MainWindowViewModel.Instance.NativeMenuItemsForWaveformOption)
			{
				if(_menuToKeyGesture.ContainsKey(item))
				{
					item.Gesture = _menuToKeyGesture[item];
				}
			}
		}

		/// <summary>
		/// Sets IsEnabled on every waveform-option menu item to the given value. Gestures and the
		/// saved dictionary are left as they are, so enabling an item and clearing its gesture do
		/// not affect each other.
		/// </summary>
		public void EnableNativeWaveformOptionMenuItem(bool isEnabled)
		{
			foreach (var item in MainWindowViewModel.Instance.NativeMenuItemsForWaveformOption)
			{
				item.IsEnabled = isEnabled;
			}
		}
	}
}
