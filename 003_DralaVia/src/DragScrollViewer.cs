/*
 * Lets content be scrolled by pressing the left button (mouse or pen) and dragging, and by the
 * mouse wheel, along the axis chosen by ScrollingOrientation, with both scroll bars hidden.
 * Button-down records the press point and the current offsets. Each move then scrolls to those
 * stored offsets plus the distance moved back from the press point, once the pointer leaves a
 * 10-unit dead zone. It also captures mouse and stylus so dragging keeps working outside the
 * control. Button-up clears the flag and releases capture, and the wheel steps one line per event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvviVio;

namespace DralaVia {
	public class DragScrollViewer : ScrollViewer {
		#region Const
		/// <summary>
		/// Defaults to Horizontal, so a viewer with nothing set scrolls sideways only.
		/// </summary>
		public static readonly DependencyProperty ScrollingOrientationProperty =
			DependencyProperty.Register("ScrollingOrientation", typeof(SelectiveScrollingOrientation),
				typeof(DragScrollViewer),
				new PropertyMetadata(SelectiveScrollingOrientation.Horizontal));
		#endregion

		#region Field
		/// <summary>
		/// Shared by the button and move handlers: the press point in this control's coordinates
		/// and the offsets at that moment. Each move computes an absolute target from these instead
		/// of adding up small deltas.
		/// </summary>
		private Point _mouseLeftButtonDownPoint;
		private double _hOffset;
		private double _vOffset;
		private bool _isLeftButtonDown;
		#endregion

		#region Properties
		public SelectiveScrollingOrientation ScrollingOrientation {
			get => (SelectiveScrollingOrientation)GetValue(ScrollingOrientationProperty);
			set => SetValue(ScrollingOrientationProperty, value);
		}
		#endregion

		/// <summary>
		/// Preview (tunnelling) events let the viewer see the button and wheel before child
		/// elements can handle them.
		/// </summary>
		public DragScrollViewer() {
			PreviewMouseLeftButtonDown += On_PreviewMouseLeftButtonDown;
			PreviewMouseLeftButtonUp += On_PreviewMouseLeftButtonUp;
			PreviewMouseMove += On_PreviewMouseMove;
			PreviewMouseWheel += On_PreviewMouseWheel;
			HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
			VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
		}

		#region EventHandler
		private void On_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			_isLeftButtonDown = true;
			_mouseLeftButtonDownPoint = e.GetPosition(this);
			_hOffset = HorizontalOffset;
			_vOffset = VerticalOffset;
		}

		private void On_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			_isLeftButtonDown = false;
			// Capture is only taken once a drag leaves the dead zone, so a plain click has nothing
			// to release here.
			if (IsMouseCaptured) {
				ReleaseMouseCapture();
			}

			if (IsStylusCaptured) {
				ReleaseStylusCapture();
			}
		}

		private void On_PreviewMouseMove(object sender, MouseEventArgs e) {
			if (_isLeftButtonDown) {
				// Start minus current, so moving the pointer left gives a positive value and
				// scrolls further right. For example, a press at X=100 and a pointer now at 70
				// give 30, turning a stored offset of 50 into 80.
				var offsetX = _mouseLeftButtonDownPoint.X - e.GetPosition(this).X;
				var offsetY = _mouseLeftButtonDownPoint.Y - e.GetPosition(this).Y;

				// Movement under 10 units on both axes leaves the viewer unscrolled and
				// uncaptured, so short clicks still reach children.
				if (Math.Abs(offsetX) >= 10 || Math.Abs(offsetY) >= 10) {
					CaptureMouse();
					CaptureStylus();

					var offsetToScrollX = _hOffset + offsetX;
					var offsetToScrollY = _vOffset + offsetY;
					switch (ScrollingOrientation) {
						case SelectiveScrollingOrientation.Both:
							ScrollToHorizontalOffset(offsetToScrollX);
							ScrollToVerticalOffset(offsetToScrollY);
							break;
						case SelectiveScrollingOrientation.Horizontal:
							ScrollToHorizontalOffset(offsetToScrollX);
							break;
						case SelectiveScrollingOrientation.Vertical:
							ScrollToVerticalOffset(offsetToScrollY);
							break;
						case SelectiveScrollingOrientation.None:
							break;
						default:
							break;
					}
				}
			}
		}

		/// <summary>
		/// A positive Delta scrolls up or left, and Both moves only vertically. Setting Handled
		/// keeps the wheel from reaching parent scrollers.
		/// </summary>
		private void On_PreviewMouseWheel(object sender, MouseWheelEventArgs e) {
			switch (ScrollingOrientation) {
				case SelectiveScrollingOrientation.Both:
					if (e.Delta > 0) {
						LineUp();
					} else {
						LineDown();
					}
					break;
				case SelectiveScrollingOrientation.Horizontal:
					if (e.Delta > 0) {
						LineLeft();
					} else {
						LineRight();
					}
					break;
				case SelectiveScrollingOrientation.Vertical:
					if (e.Delta > 0) {
						LineUp();
					} else {
						LineDown();
					}
					break;
				case SelectiveScrollingOrientation.None:
					break;
			}

			e.Handled = true;
		}
		#endregion
	}
}
