/*
 * Builds and shows a small borderless, always-on-top WPF card in the bottom-right of the work
 * area. The card holds an icon with a coloured badge, a title, an optional message, an optional
 * action link and a close button that appears on hover. Show assembles the element tree, fades and
 * slides the card in, and optionally starts a DispatcherTimer that closes it. The nested state
 * classes hold the window and elements that the event handlers and timer need later, so they share
 * one window per call. Show creates a Window and a DispatcherTimer, so it must be called on a
 * thread with a WPF dispatcher; failures inside it are logged rather than thrown.
 */
using System.Windows.Media.Effects;

namespace Licensing;

public static class ToastNotifier
{
	/// <summary>
	/// Holds the caller's click callback. A null callback means no action link is added and the
	/// card is not clickable.
	/// </summary>
	private sealed class ToastActionState
	{
		public global::System.Action onClick;

		public ToastActionState()
		{
		}
	}

	/// <summary>
	/// Shared by the close, hover, click and load handlers and by the auto-close timer of one
	/// toast.
	/// </summary>
	private sealed class ToastWindowState
	{
		public global::System.Windows.Window win;

		public global::System.Windows.Controls.Border close;

		public ToastActionState actionState;

		public ToastWindowState()
		{
		}

		internal void OnCloseClicked(object sender, global::System.Windows.Input.MouseButtonEventArgs args)
		{
			// The close button sits inside the clickable card, and MouseLeftButtonUp bubbles up to
			// it. Marking the event handled keeps a close click from also running the action.
			args.Handled = true;
			ToastNotifier.CloseWindow(win);
		}

		/// <summary>
		/// This handler is attached to the whole card, so the close button becomes visible whenever
		/// the pointer is over the card, not only over the button.
		/// </summary>
		internal void OnCloseMouseEnter(object sender, global::System.Windows.Input.MouseEventArgs args)
		{
			close.Opacity = 1.0;
		}

		internal void OnCloseMouseLeave(object sender, global::System.Windows.Input.MouseEventArgs args)
		{
			close.Opacity = 0.0;
		}

		internal void OnActionClicked(object sender, global::System.Windows.Input.MouseButtonEventArgs args)
		{
			// The window closes before the callback runs, so the toast is gone even if the
			// callback throws; that exception is logged with throttling.
			ToastNotifier.CloseWindow(win);
			try
			{
				actionState.onClick();
			}
			catch (global::System.Exception e)
			{
				global::Licensing.Logger.LogThrottled(global::App.Text.StringTable.GetString199(), global::App.Text.StringTable.StringAt1099(), e);
			}
		}

		internal void OnWindowLoaded(object sender, global::System.Windows.RoutedEventArgs args)
		{
			try
			{
				// Position is set after load because ActualWidth and ActualHeight are known only
				// after layout. With a work area right edge of 1920 and a width of 356, Left
				// becomes 1548; WorkArea already excludes the taskbar.
				global::System.Windows.Rect workArea = global::System.Windows.SystemParameters.WorkArea;
				win.Left = workArea.Right - win.ActualWidth - 16.0;
				win.Top = workArea.Bottom - win.ActualHeight - 16.0;
			}
			catch (global::System.Exception e2)
			{
				global::Licensing.Logger.LogThrottled(global::App.Text.StringTable.GetString199(), global::App.Text.StringTable.StringAt1099(), e2);
			}
		}
	}

	private sealed class ToastTimerState
	{
		public global::System.Windows.Threading.DispatcherTimer timer;

		public ToastWindowState toast;

		public ToastTimerState()
		{
		}

		internal void OnTimerTick(object sender, global::System.EventArgs args)
		{
			// Stopping first makes the timer fire only once. A card the user already closed still
			// goes through CloseWindow, which catches any error.
			timer.Stop();
			ToastNotifier.CloseWindow(toast.win);
		}
	}

	private sealed class LinkState
	{
		public global::System.Windows.Controls.TextBlock Link;

		public LinkState()
		{
		}

		internal void OnLinkMouseEnter(object sender, global::System.Windows.Input.MouseEventArgs args)
		{
			// The underline appears only while the pointer is over the link.
			Link.TextDecorations = global::System.Windows.TextDecorations.Underline;
		}

		internal void OnLinkMouseLeave(object sender, global::System.Windows.Input.MouseEventArgs args)
		{
			Link.TextDecorations = null;
		}
	}

	private sealed class CloseButtonState
	{
		public global::System.Windows.Controls.Border Button;

		public CloseButtonState()
		{
		}

		internal void OnButtonMouseEnter(object sender, global::System.Windows.Input.MouseEventArgs args)
		{
			// A new frozen brush is made on each hover change, switching between Hairline on enter
			// and Relleno on leave.
			Button.Background = CreateBrush(Hairline);
		}

		internal void OnButtonMouseLeave(object sender, global::System.Windows.Input.MouseEventArgs args)
		{
			Button.Background = CreateBrush(Relleno);
		}
	}

	public enum ToastKind
	{
		/// <summary>
		/// Warning gives the Orange accent and Danger the Red one, through AccentColor.
		/// </summary>
		Warning,
		Danger
	}

	/// <summary>
	/// Palette and fonts come from the string table once, at type initialisation. If a colour
	/// string cannot be parsed, the static initialiser fails and every use of ToastNotifier throws
	/// TypeInitializationException.
	/// </summary>
	private static readonly global::System.Windows.Media.Color Ink = ParseColor(global::App.Text.StringTable.StringAt480());

	private static readonly global::System.Windows.Media.Color Sub = ParseColor(global::App.Text.StringTable.StringAt481());

	private static readonly global::System.Windows.Media.Color Tertiary = ParseColor(global::App.Text.StringTable.StringAt482());

	private static readonly global::System.Windows.Media.Color Relleno = ParseColor(global::App.Text.StringTable.StringAt483());

	private static readonly global::System.Windows.Media.Color Hairline = ParseColor(global::App.Text.StringTable.StringAt484());

	private static readonly global::System.Windows.Media.Color Orange = ParseColor(global::App.Text.StringTable.StringAt485());

	private static readonly global::System.Windows.Media.Color Red = ParseColor(global::App.Text.StringTable.StringAt486());

	private static readonly global::System.Windows.Media.FontFamily Font = new global::System.Windows.Media.FontFamily(global::App.Text.StringTable.StringAt487());

	private static readonly global::System.Windows.Media.FontFamily FontDisplay = new global::System.Windows.Media.FontFamily(global::App.Text.StringTable.StringAt488());

	private static global::System.Windows.Media.Color ParseColor(string value)
	{
		// ColorConverter returns object, so the cast is needed and fails if the string is not a
		// colour.
		return (global::System.Windows.Media.Color)global::System.Windows.Media.ColorConverter.ConvertFromString(value);
	}

	private static global::System.Windows.Media.SolidColorBrush CreateBrush(global::System.Windows.Media.Color color)
	{
		global::System.Windows.Media.SolidColorBrush brush = new global::System.Windows.Media.SolidColorBrush(color);
		// Freezing makes the brush immutable, which lets WPF skip change tracking and share it
		// across threads.
		brush.Freeze();
		return brush;
	}

	private static global::System.Windows.Media.Color AccentColor(ToastKind kind)
	{
		return (kind == ToastKind.Danger) ? Red : Orange;
	}

	/// <summary>
	/// durationSeconds of 0 or less leaves the toast open until the user closes it. With no onClick
	/// there is no link and no clickable card.
	/// </summary>
	public static void Show(string title, string message, global::System.Action onClick = null, string actionText = null, ToastKind kind = ToastKind.Warning, int durationSeconds = 12)
	{
		ToastActionState actionState = new ToastActionState();
		actionState.onClick = onClick;
		try
		{
			ToastWindowState toast = new ToastWindowState();
			toast.actionState = actionState;
			global::System.Windows.Media.Color color = AccentColor(kind);
			toast.win = new global::System.Windows.Window
			{
				// WPF requires WindowStyle.None when AllowsTransparency is true. ShowActivated
				// false keeps the toast from taking focus from the user's window, and the height
				// follows the content while the width stays fixed.
				WindowStyle = global::System.Windows.WindowStyle.None,
				AllowsTransparency = true,
				Background = global::System.Windows.Media.Brushes.Transparent,
				SizeToContent = global::System.Windows.SizeToContent.Height,
				Width = 356.0,
				ResizeMode = global::System.Windows.ResizeMode.NoResize,
				ShowInTaskbar = false,
				Topmost = true,
				ShowActivated = false,
				WindowStartupLocation = global::System.Windows.WindowStartupLocation.Manual,
				Title = global::App.Text.StringTable.GetString6()
			};
			global::System.Windows.Media.TextOptions.SetTextRenderingMode(toast.win, global::System.Windows.Media.TextRenderingMode.ClearType);
			global::System.Windows.Media.TextOptions.SetTextFormattingMode(toast.win, global::System.Windows.Media.TextFormattingMode.Display);
			global::System.Windows.Controls.Border border = new global::System.Windows.Controls.Border
			{
				// The 13-pixel margin leaves transparent room inside the window for the drop
				// shadow; the shadow points straight down because of Direction 270.
				Margin = new global::System.Windows.Thickness(13.0),
				CornerRadius = new global::System.Windows.CornerRadius(14.0),
				Background = global::System.Windows.Media.Brushes.White,
				BorderBrush = CreateBrush(ParseColor(global::App.Text.StringTable.StringAt474())),
				BorderThickness = new global::System.Windows.Thickness(1.0),
				ClipToBounds = true,
				Effect = new DropShadowEffect
				{
					BlurRadius = 30.0,
					ShadowDepth = 7.0,
					Opacity = 0.18,
					Color = global::System.Windows.Media.Colors.Black,
					Direction = 270.0
				}
			};
			// Three columns: the icon at its natural width, text filling the rest, and the close
			// button at its natural width.
			global::System.Windows.Controls.Grid grid = new global::System.Windows.Controls.Grid();
			grid.ColumnDefinitions.Add(new global::System.Windows.Controls.ColumnDefinition
			{
				Width = global::System.Windows.GridLength.Auto
			});
			grid.ColumnDefinitions.Add(new global::System.Windows.Controls.ColumnDefinition
			{
				Width = new global::System.Windows.GridLength(1.0, global::System.Windows.GridUnitType.Star)
			});
			grid.ColumnDefinitions.Add(new global::System.Windows.Controls.ColumnDefinition
			{
				Width = global::System.Windows.GridLength.Auto
			});
			global::System.Windows.FrameworkElement frameworkElement = CreateIcon(color);
			frameworkElement.Margin = new global::System.Windows.Thickness(14.0, 13.0, 0.0, 13.0);
			frameworkElement.VerticalAlignment = global::System.Windows.VerticalAlignment.Top;
			global::System.Windows.Controls.Grid.SetColumn(frameworkElement, 0);
			grid.Children.Add(frameworkElement);
			global::System.Windows.Controls.StackPanel stackPanel = new global::System.Windows.Controls.StackPanel
			{
				Margin = new global::System.Windows.Thickness(11.0, 13.0, 6.0, 13.0)
			};
			stackPanel.Children.Add(new global::System.Windows.Controls.TextBlock
			{
				// A blank title falls back to the same table string used for the window title, and
				// a long title is cut to one line with an ellipsis.
				Text = (string.IsNullOrWhiteSpace(title) ? global::App.Text.StringTable.GetString6() : title),
				FontFamily = FontDisplay,
				FontSize = 13.0,
				FontWeight = global::System.Windows.FontWeights.Bold,
				TextTrimming = global::System.Windows.TextTrimming.CharacterEllipsis,
				Foreground = CreateBrush(Ink)
			});
			if (!string.IsNullOrWhiteSpace(message))
			{
				stackPanel.Children.Add(new global::System.Windows.Controls.TextBlock
				{
					Text = message,
					FontFamily = Font,
					FontSize = 11.5,
					TextWrapping = global::System.Windows.TextWrapping.Wrap,
					LineHeight = 15.0,
					MaxHeight = 46.0,
					Foreground = CreateBrush(Sub),
					Margin = new global::System.Windows.Thickness(0.0, 3.0, 0.0, 0.0)
				});
			}
			if (toast.actionState.onClick != null)
			{
				// Trailing spaces and arrows are stripped from the caller's text, so "Renew →"
				// becomes "Renew". A blank text uses a default table string.
				stackPanel.Children.Add(CreateActionLink(string.IsNullOrWhiteSpace(actionText) ? global::App.Text.StringTable.StringAt475() : actionText.TrimEnd(' ', '→'), color));
			}
			global::System.Windows.Controls.Grid.SetColumn(stackPanel, 1);
			grid.Children.Add(stackPanel);
			toast.close = CreateCloseButton();
			toast.close.MouseLeftButtonUp += toast.OnCloseClicked;
			global::System.Windows.Controls.Grid.SetColumn(toast.close, 2);
			grid.Children.Add(toast.close);
			// The hover handlers go on the whole card so the close button fades in for any pointer
			// over it.
			border.MouseEnter += toast.OnCloseMouseEnter;
			border.MouseLeave += toast.OnCloseMouseLeave;
			border.Child = grid;
			toast.win.Content = border;
			if (toast.actionState.onClick != null)
			{
				// The whole card, not only the link text, is the click target for the action.
				border.Cursor = global::System.Windows.Input.Cursors.Hand;
				border.MouseLeftButtonUp += toast.OnActionClicked;
			}
			// The card starts 14 pixels low and slides up over 320 ms while the window fades in
			// over 240 ms, both with the same ease-out curve.
			global::System.Windows.Media.TranslateTransform translateTransform = new global::System.Windows.Media.TranslateTransform(0.0, 14.0);
			border.RenderTransform = translateTransform;
			toast.win.Loaded += toast.OnWindowLoaded;
			toast.win.Show();
			global::System.Windows.Media.Animation.CubicEase easingFunction = new global::System.Windows.Media.Animation.CubicEase
			{
				EasingMode = global::System.Windows.Media.Animation.EasingMode.EaseOut
			};
			// Opacity is set to 0 right after Show so the fade animation starts from fully
			// transparent.
			toast.win.Opacity = 0.0;
			toast.win.BeginAnimation(global::System.Windows.UIElement.OpacityProperty, new global::System.Windows.Media.Animation.DoubleAnimation(0.0, 1.0, new global::System.Windows.Duration(global::System.TimeSpan.FromMilliseconds(240.0)))
			{
				EasingFunction = easingFunction
			});
			translateTransform.BeginAnimation(global::System.Windows.Media.TranslateTransform.YProperty, new global::System.Windows.Media.Animation.DoubleAnimation(14.0, 0.0, new global::System.Windows.Duration(global::System.TimeSpan.FromMilliseconds(320.0)))
			{
				EasingFunction = easingFunction
			});
			if (durationSeconds > 0)
			{
				ToastTimerState timerState = new ToastTimerState();
				timerState.toast = toast;
				// The DispatcherTimer ticks on the thread that created it, so closing the window
				// from its tick needs no marshalling.
				timerState.timer = new global::System.Windows.Threading.DispatcherTimer
				{
					Interval = global::System.TimeSpan.FromSeconds(durationSeconds)
				};
				timerState.timer.Tick += timerState.OnTimerTick;
				timerState.timer.Start();
			}
		}
		catch (global::System.Exception ex)
		{
			// Any failure while building or showing the card is only logged, and the caller gets
			// no error.
			global::Licensing.Logger.LogInfo(global::App.Text.StringTable.StringAt471(), global::App.Text.StringTable.StringAt476() + ex.Message);
		}
	}

	private static global::System.Windows.FrameworkElement CreateIcon(global::System.Windows.Media.Color badgeColor)
	{
		global::System.Windows.Controls.Grid grid = new global::System.Windows.Controls.Grid
		{
			Width = 36.0,
			Height = 36.0
		};
		global::System.Windows.FrameworkElement frameworkElement = null;
		try
		{
			global::System.Windows.Media.Imaging.BitmapImage bitmapImage = new global::System.Windows.Media.Imaging.BitmapImage();
			bitmapImage.BeginInit();
			bitmapImage.UriSource = new global::System.Uri(global::App.Text.StringTable.StringAt477());
			// OnLoad reads the whole image during EndInit, and freezing it lets the bitmap be
			// shared safely after that.
			bitmapImage.CacheOption = global::System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
			bitmapImage.EndInit();
			bitmapImage.Freeze();
			frameworkElement = new global::System.Windows.Controls.Image
			{
				Source = bitmapImage,
				Width = 36.0,
				Height = 36.0,
				Stretch = global::System.Windows.Media.Stretch.Uniform
			};
		}
		catch (global::System.Exception ex)
		{
			global::Licensing.Logger.LogThrottled(global::App.Text.StringTable.GetString199(), global::App.Text.StringTable.StringAt478(), ex);
		}
		// If the image fails to load, a 36-pixel circle filled with Relleno stands in; a radius of
		// 18 is half of 36.
		grid.Children.Add(frameworkElement ?? new global::System.Windows.Controls.Border
		{
			Width = 36.0,
			Height = 36.0,
			CornerRadius = new global::System.Windows.CornerRadius(18.0),
			Background = new global::System.Windows.Media.SolidColorBrush(Relleno)
		});
		// The 11-pixel accent dot sits at the icon's top-right corner, pushed 2 pixels past it by
		// the negative margin, with a white ring that separates it from the icon.
		grid.Children.Add(new global::System.Windows.Controls.Border
		{
			Width = 11.0,
			Height = 11.0,
			CornerRadius = new global::System.Windows.CornerRadius(5.5),
			Background = new global::System.Windows.Media.SolidColorBrush(badgeColor),
			BorderBrush = global::System.Windows.Media.Brushes.White,
			BorderThickness = new global::System.Windows.Thickness(1.5),
			HorizontalAlignment = global::System.Windows.HorizontalAlignment.Right,
			VerticalAlignment = global::System.Windows.VerticalAlignment.Top,
			Margin = new global::System.Windows.Thickness(0.0, -2.0, -2.0, 0.0)
		});
		return grid;
	}

	private static global::System.Windows.Controls.TextBlock CreateActionLink(string text, global::System.Windows.Media.Color color)
	{
		LinkState link = new LinkState();
		link.Link = new global::System.Windows.Controls.TextBlock
		{
			Text = text,
			FontFamily = Font,
			FontSize = 11.5,
			FontWeight = global::System.Windows.FontWeights.SemiBold,
			Foreground = CreateBrush(color),
			Cursor = global::System.Windows.Input.Cursors.Hand,
			Margin = new global::System.Windows.Thickness(0.0, 7.0, 0.0, 0.0)
		};
		link.Link.MouseEnter += link.OnLinkMouseEnter;
		link.Link.MouseLeave += link.OnLinkMouseLeave;
		return link.Link;
	}

	private static global::System.Windows.Controls.Border CreateCloseButton()
	{
		CloseButtonState closeButton = new CloseButtonState();
		closeButton.Button = new global::System.Windows.Controls.Border
		{
			Width = 18.0,
			Height = 18.0,
			CornerRadius = new global::System.Windows.CornerRadius(9.0),
			Background = CreateBrush(Relleno),
			Margin = new global::System.Windows.Thickness(0.0, 10.0, 10.0, 0.0),
			VerticalAlignment = global::System.Windows.VerticalAlignment.Top,
			Cursor = global::System.Windows.Input.Cursors.Hand,
			Opacity = 0.0,
			Child = new global::System.Windows.Controls.TextBlock
			{
				Text = global::App.Text.StringTable.GetString87(),
				FontFamily = Font,
				FontSize = 9.0,
				Foreground = CreateBrush(Tertiary),
				HorizontalAlignment = global::System.Windows.HorizontalAlignment.Center,
				VerticalAlignment = global::System.Windows.VerticalAlignment.Center
			}
		};
		closeButton.Button.MouseEnter += closeButton.OnButtonMouseEnter;
		closeButton.Button.MouseLeave += closeButton.OnButtonMouseLeave;
		return closeButton.Button;
	}

	private static void CloseWindow(global::System.Windows.Window window)
	{
		try
		{
			// Errors from closing, for example on a window that is already closed, are logged with
			// throttling instead of thrown.
			window.Close();
		}
		catch (global::System.Exception ex)
		{
			global::Licensing.Logger.LogThrottled(global::App.Text.StringTable.GetString199(), global::App.Text.StringTable.StringAt479(), ex);
		}
	}
}
