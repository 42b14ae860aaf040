/*
 * Binds the window's markup elements to this class: the WPF loader calls Connect once for each
 * element that carries a connection id, passing that id and the live object. Each id stores the
 * object in a field that the handlers elsewhere in the class use, attaches event handlers, or does
 * both. The ids 1 to 84 must match the ones in the markup, because each case casts to one specific
 * control type.
 */
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MelmeBex.UI.Views
{
	public partial class ChatWindow : Window, System.Windows.Markup.IComponentConnector
	{
		[global::System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.14.0")]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
		void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
		{
			// A cast that does not match the element's real type throws InvalidCastException,
			// which aborts loading the window.
			switch (connectionId)
			{
			case 1:
				Carcasa = (Border)target;
				break;
			case 2:
				Pantalla = (Border)target;
				// Only Pantalla listens for size changes, so any layout that follows the window's
				// size is driven from this one border.
				Pantalla.SizeChanged += Pantalla_SizeChanged;
				break;
			case 3:
				MainChatPanel = (DockPanel)target;
				break;
			case 4:
				((Border)target).MouseLeftButtonDown += TitleBar_MouseLeftButtonDown;
				break;
			case 5:
				AIStatusIndicator = (Border)target;
				// The status indicator is both stored and clickable, so code can change its look
				// while clicks go to AIStatusIndicator_Click.
				AIStatusIndicator.MouseLeftButtonDown += AIStatusIndicator_Click;
				break;
			case 6:
				AIStatusText = (TextBlock)target;
				break;
			case 7:
				BtnVoiceMasterToggle = (Button)target;
				BtnVoiceMasterToggle.Click += BtnVoiceMasterToggle_Click;
				break;
			case 8:
				VoiceMasterIcon = (TextBlock)target;
				break;
			case 9:
				BtnMinimize = (Button)target;
				BtnMinimize.Click += MinimizeButton_Click;
				break;
			case 10:
				BtnExit = (Button)target;
				BtnExit.Click += CerrarVentana_Click;
				break;
			case 11:
				ProgressBarContainer = (Border)target;
				break;
			case 12:
				TaskProgressBar = (ProgressBar)target;
				break;
			case 13:
				ProgressStatusText = (TextBlock)target;
				break;
			case 14:
				CancelIcon = (TextBlock)target;
				break;
			case 15:
				BtnCancelTask = (Button)target;
				BtnCancelTask.Click += BtnCancelTask_Click;
				break;
			case 16:
				ProgressIcon = (TextBlock)target;
				break;
			case 17:
				// Only the transform is stored here, so code spins the progress icon by changing
				// ProgressIconRotation rather than through the icon itself.
				ProgressIconRotation = (RotateTransform)target;
				break;
			case 18:
				BarraEntrada = (Border)target;
				break;
			case 19:
				((Button)target).Click += QuickMessagesButton_Click;
				break;
			case 20:
				InputTextBox = (TextBox)target;
				// Input uses KeyDown rather than TextChanged, so the handler sees keys such as
				// Enter before they change the text.
				InputTextBox.KeyDown += InputTextBox_KeyDown;
				break;
			case 21:
				BtnVoiceCharacter = (Button)target;
				BtnVoiceCharacter.Click += BtnVoiceCharacter_Click;
				break;
			case 22:
				BtnMicrophone = (Button)target;
				BtnMicrophone.Click += BtnMicrophone_Click;
				break;
			case 23:
				MicrophoneIcon = (TextBlock)target;
				break;
			case 24:
				RecordingTimer = (TextBlock)target;
				break;
			case 25:
				BtnEnviar = (Button)target;
				BtnEnviar.Click += BtnEnviar_Click;
				break;
			case 26:
				MainTabControl = (TabControl)target;
				// Switching tabs goes through one SelectionChanged handler, which must work out on
				// its own which of TabRun, TabMapa, TabTutoriales or TabSoffIAMobile is active.
				MainTabControl.SelectionChanged += MainTabControl_SelectionChanged;
				break;
			case 27:
				TabRun = (TabItem)target;
				break;
			case 28:
				MessagesScrollViewer = (ScrollViewer)target;
				break;
			case 29:
				MessagesPanel = (StackPanel)target;
				break;
			case 30:
				VoiceCallOverlay = (Grid)target;
				break;
			case 31:
				// The overlay and its TranslateTransform are kept apart, so the call panel can be
				// slid by changing the transform without moving the grid in the layout.
				VoiceCallOverlayTransform = (TranslateTransform)target;
				break;
			case 32:
				CallTimerText = (TextBlock)target;
				break;
			case 33:
				CallStatusText = (TextBlock)target;
				break;
			case 34:
				CallWave3 = (Ellipse)target;
				break;
			case 35:
				CallWave2 = (Ellipse)target;
				break;
			case 36:
				CallWave1 = (Ellipse)target;
				break;
			case 37:
				CallModeText = (TextBlock)target;
				break;
			case 38:
				BtnCallSpeaker = (Button)target;
				BtnCallSpeaker.Click += BtnCallSpeaker_Click;
				break;
			case 39:
				BtnCallMode = (Button)target;
				BtnCallMode.Click += BtnCallMode_Click;
				break;
			case 40:
				CallModeLabel = (TextBlock)target;
				break;
			case 41:
				BtnCallMute = (Button)target;
				BtnCallMute.Click += BtnCallMute_Click;
				break;
			case 42:
				CallMuteLabel = (TextBlock)target;
				break;
			case 43:
				BtnCallEnd = (Button)target;
				BtnCallEnd.Click += BtnCallEnd_Click;
				break;
			case 44:
				TabMapa = (TabItem)target;
				break;
			case 45:
				TxtMapSearch = (TextBox)target;
				// The map search box and button each have their own handler, so a key in the box
				// and a click on the button are two separate ways to start a search.
				TxtMapSearch.KeyDown += TxtMapSearch_KeyDown;
				break;
			case 46:
				BtnMapSearch = (Button)target;
				BtnMapSearch.Click += BtnMapSearch_Click;
				break;
			case 47:
				BtnMyLocation = (Button)target;
				BtnMyLocation.Click += BtnMyLocation_Click;
				break;
			case 48:
				CmbMapType = (ComboBox)target;
				CmbMapType.SelectionChanged += CmbMapType_SelectionChanged;
				break;
			case 49:
				// The two WebView2 controls have no handlers here and are only stored, so whatever
				// loads them works through MapaWebView and YouTubeWebView directly.
				MapaWebView = (WebView2)target;
				break;
			case 50:
				MapLoadingOverlay = (Border)target;
				break;
			case 51:
				TabTutoriales = (TabItem)target;
				break;
			case 52:
				TxtYouTubeSearch = (TextBox)target;
				TxtYouTubeSearch.KeyDown += TxtYouTubeSearch_KeyDown;
				break;
			case 53:
				BtnYouTubeSearch = (Button)target;
				BtnYouTubeSearch.Click += BtnYouTubeSearch_Click;
				break;
			case 54:
				BtnEvvilinChannel = (Button)target;
				BtnEvvilinChannel.Click += BtnEvvilinChannel_Click;
				break;
			case 55:
				YouTubeWebView = (WebView2)target;
				break;
			case 56:
				YouTubeLoadingOverlay = (Border)target;
				break;
			case 57:
				TabSoffIAMobile = (TabItem)target;
				TabSoffIAMobile.Loaded += TabSoffIAMobile_Loaded;
				// The mobile tab handles both Loaded and IsVisibleChanged: Loaded fires when the
				// tab is first built, while IsVisibleChanged fires each time it is shown or
				// hidden.
				TabSoffIAMobile.IsVisibleChanged += TabSoffIAMobile_IsVisibleChanged;
				break;
			case 58:
				SoffIAStatusPill = (Border)target;
				break;
			case 59:
				SoffIAStatusText = (TextBlock)target;
				break;
			case 60:
				((Button)target).Click += AbrirFacebook_Click;
				break;
			case 61:
				((Button)target).Click += AbrirInstagram_Click;
				break;
			case 62:
				((Button)target).Click += AbrirLinkedIn_Click;
				break;
			case 63:
				((Button)target).Click += AbrirYouTube_Click;
				break;
			case 64:
				((Button)target).Click += AbrirTikTok_Click;
				break;
			case 65:
				((Button)target).Click += AbrirTwitter_Click;
				break;
			case 66:
				SoffIATxtAssistantName = (TextBox)target;
				// The assistant name, user and password all share SoffIATxtCredential_Changed, so
				// one edit to any of them runs the same update.
				SoffIATxtAssistantName.TextChanged += SoffIATxtCredential_Changed;
				break;
			case 67:
				SoffIATxtUser = (TextBox)target;
				SoffIATxtUser.TextChanged += SoffIATxtCredential_Changed;
				break;
			case 68:
				// SoffIATxtIp has no change handler; its text is set or read elsewhere, for
				// example by SoffIABtnDetectIp_Click.
				SoffIATxtIp = (TextBox)target;
				break;
			case 69:
				SoffIABtnDetectIp = (Button)target;
				SoffIABtnDetectIp.Click += SoffIABtnDetectIp_Click;
				break;
			case 70:
				SoffIATxtPassword = (PasswordBox)target;
				// A PasswordBox raises PasswordChanged instead of TextChanged, so this handler has
				// to accept both kinds of event.
				SoffIATxtPassword.PasswordChanged += SoffIATxtCredential_Changed;
				break;
			case 71:
				SoffIABtnGenPwd = (Button)target;
				SoffIABtnGenPwd.Click += SoffIABtnGenPwd_Click;
				break;
			case 72:
				SoffIABtnStartStop = (Button)target;
				SoffIABtnStartStop.Click += SoffIABtnStartStop_Click;
				break;
			case 73:
				SoffIABtnStartStopIcon = (TextBlock)target;
				break;
			case 74:
				SoffIABtnStartStopText = (TextBlock)target;
				break;
			case 75:
				SoffIATxtConnections = (TextBlock)target;
				break;
			case 76:
				SoffIAQrImage = (Image)target;
				// The QR image handles Loaded so it can be filled in once the image is built;
				// SoffIABtnRegenQr can rebuild it later.
				SoffIAQrImage.Loaded += SoffIAQrImage_Loaded;
				break;
			case 77:
				SoffIABtnRegenQr = (Button)target;
				SoffIABtnRegenQr.Click += SoffIABtnRegenQr_Click;
				break;
			case 78:
				// The port and pairing URL boxes have no handlers, so edits to them take effect
				// only when other code reads them.
				SoffIATxtPort = (TextBox)target;
				break;
			case 79:
				SoffIATxtPairUrl = (TextBox)target;
				break;
			case 80:
				// None of the permission checkboxes has a handler; their IsChecked values count
				// only when other code reads them.
				SoffIAChkAllowChat = (CheckBox)target;
				break;
			case 81:
				SoffIAChkAllowCommands = (CheckBox)target;
				break;
			case 82:
				SoffIAChkAllowVoice = (CheckBox)target;
				break;
			case 83:
				SoffIAChkAllowSave = (CheckBox)target;
				break;
			case 84:
				SoffIAChkRequireConfirm = (CheckBox)target;
				break;
			default:
				// Any id outside 1 to 84 connects nothing and only sets _contentLoaded to true.
				_contentLoaded = true;
				break;
			}
		}
	}
}
