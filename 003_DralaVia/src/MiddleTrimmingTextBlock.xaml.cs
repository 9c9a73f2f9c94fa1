/*
 * Shows TrimText in full when it fits, and otherwise keeps a measured head and tail of it joined
 * by TrimMark. The available width is ActualWidth, or Width before layout. Each end is sized by a
 * binary search over prefix widths, and the tail is found by searching the reversed string. It
 * reruns whenever TrimText changes and once on Loaded.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DralaVia {
	/// <summary>
	/// 文本超出宽度时从中间截断，截断部分显示省略号
	/// </summary>
	public partial class MiddleTrimmingTextBlock : TextBlock {
		#region Const
		public static readonly DependencyProperty TrimTextProperty =
			DependencyProperty.Register(
				"TrimText", typeof(string), typeof(MiddleTrimmingTextBlock),
				new PropertyMetadata("", OnTrimTextChanged));

		public static readonly DependencyProperty TrimMarkProperty =
			DependencyProperty.Register(
				"TrimMark", typeof(string), typeof(MiddleTrimmingTextBlock),
				new PropertyMetadata("..."));
		#endregion

		#region Field

		#endregion

		#region Properties
		/// <summary>
		/// 需要截断的文本
		/// </summary>
		public string TrimText {
			get => (string)GetValue(TrimTextProperty);
			set => SetValue(TrimTextProperty, value);
		}

		/// <summary>
		/// 截断显示的字符
		/// </summary>
		public string TrimMark {
			get => (string)GetValue(TrimMarkProperty);
			set => SetValue(TrimMarkProperty, value);
		}
		#endregion

		public MiddleTrimmingTextBlock() {
			InitializeComponent();
		}

		private static void OnTrimTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			var mt = d as MiddleTrimmingTextBlock;
			mt?.ChangeText2TrimText();
		}

		public void ChangeText2TrimText() {
			var text = GetFormattedTextObj(TrimText);
			var realWidth = ActualWidth <= 0 ? Width : ActualWidth;
			// Text exactly as wide as the control is also trimmed.
			if (text.Width >= realWidth) {
				var before = TrimText;
				var front = FindPosition(before);
				var chars = before.ToCharArray();
				Array.Reverse(chars);
				var after = new string(chars);
				var last = FindPosition(after);
				// front and last count characters kept at each end. For example, "abcdefghij" with
				// front 3 and last 2 becomes "abc...ij".
				var finalText = TrimText.Substring(0, front) + TrimMark + TrimText.Substring(TrimText.Length - last, last);
				Text = finalText;
			} else {
				Text = TrimText;
			}
		}

		private int FindPosition(string str) {
			var left = 0;
			var right = str.Length - 1;
			var sumWidth = ActualWidth <= 0 ? Width : ActualWidth;
			var trimMark = GetFormattedTextObj(TrimMark);
			// Each end may fill half of the width left after the mark, and the cast truncates
			// before halving. For example, width 200 and a mark 20 wide give half 90.
			var half = (int)(sumWidth - trimMark.Width) / 2;
			// Narrows to the first prefix length whose width exceeds half. Returning left - 1
			// gives the longest prefix that fit, or 0 if none did.
			while (left <= right) {
				var mid = (left + right) / 2;
				var sub = str.Substring(0, mid);
				var textWidth = GetFormattedTextObj(sub);
				if (textWidth.Width <= half) {
					left = mid + 1;
				} else {
					right = mid - 1;
				}
			}

			if (left > 0) {
				return left - 1;
			}

			return 0;
		}

		/// <summary>
		/// Measures with the current culture, the control's flow direction, size and brush, and the
		/// family's last typeface, not the control's FontStyle or FontWeight.
		/// </summary>
		private FormattedText GetFormattedTextObj(string text) {
			return new FormattedText(
				text,
				Thread.CurrentThread.CurrentCulture,
				FlowDirection,
				FontFamily.GetTypefaces().Last(),
				FontSize,
				Foreground);
		}

		/// <summary>
		/// First run with a known ActualWidth; TrimText set before loading is measured against
		/// Width.
		/// </summary>
		private void On_Loaded(object sender, RoutedEventArgs e) {
			ChangeText2TrimText();
		}
	}
}
