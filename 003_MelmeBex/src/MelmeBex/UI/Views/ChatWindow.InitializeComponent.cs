/*
 * The generated half of the window's markup connection (Connect is in ChatWindow.15.xaml.cs): the
 * fields Connect fills, and the loader of the window's compiled markup. The markup (ChatWindow.xaml) is not in this repository, so
 * loading fails until it is supplied.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Wpf;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow
    {
        private bool _contentLoaded;

        internal Border AIStatusIndicator;
        internal TextBlock AIStatusText;
        internal Border BarraEntrada;
        internal Button BtnCallEnd;
        internal Button BtnCallMode;
        internal Button BtnCallMute;
        internal Button BtnCallSpeaker;
        internal Button BtnCancelTask;
        internal Button BtnEnviar;
        internal Button BtnEvvilinChannel;
        internal Button BtnExit;
        internal Button BtnMapSearch;
        internal Button BtnMicrophone;
        internal Button BtnMinimize;
        internal Button BtnMyLocation;
        internal Button BtnVoiceCharacter;
        internal Button BtnVoiceMasterToggle;
        internal Button BtnYouTubeSearch;
        internal TextBlock CallModeLabel;
        internal TextBlock CallModeText;
        internal TextBlock CallMuteLabel;
        internal TextBlock CallStatusText;
        internal TextBlock CallTimerText;
        internal Ellipse CallWave1;
        internal Ellipse CallWave2;
        internal Ellipse CallWave3;
        internal TextBlock CancelIcon;
        internal Border Carcasa;
        internal ComboBox CmbMapType;
        internal TextBox InputTextBox;
        internal DockPanel MainChatPanel;
        internal TabControl MainTabControl;
        internal Border MapLoadingOverlay;
        internal WebView2 MapaWebView;
        internal StackPanel MessagesPanel;
        internal ScrollViewer MessagesScrollViewer;
        internal TextBlock MicrophoneIcon;
        internal Border Pantalla;
        internal Border ProgressBarContainer;
        internal TextBlock ProgressIcon;
        internal RotateTransform ProgressIconRotation;
        internal TextBlock ProgressStatusText;
        internal TextBlock RecordingTimer;
        internal Button SoffIABtnDetectIp;
        internal Button SoffIABtnGenPwd;
        internal Button SoffIABtnRegenQr;
        internal Button SoffIABtnStartStop;
        internal TextBlock SoffIABtnStartStopIcon;
        internal TextBlock SoffIABtnStartStopText;
        internal CheckBox SoffIAChkAllowChat;
        internal CheckBox SoffIAChkAllowCommands;
        internal CheckBox SoffIAChkAllowSave;
        internal CheckBox SoffIAChkAllowVoice;
        internal CheckBox SoffIAChkRequireConfirm;
        internal Image SoffIAQrImage;
        internal Border SoffIAStatusPill;
        internal TextBlock SoffIAStatusText;
        internal TextBox SoffIATxtAssistantName;
        internal TextBlock SoffIATxtConnections;
        internal TextBox SoffIATxtIp;
        internal TextBox SoffIATxtPairUrl;
        internal PasswordBox SoffIATxtPassword;
        internal TextBox SoffIATxtPort;
        internal TextBox SoffIATxtUser;
        internal TabItem TabMapa;
        internal TabItem TabRun;
        internal TabItem TabSoffIAMobile;
        internal TabItem TabTutoriales;
        internal ProgressBar TaskProgressBar;
        internal TextBox TxtMapSearch;
        internal TextBox TxtYouTubeSearch;
        internal Grid VoiceCallOverlay;
        internal TranslateTransform VoiceCallOverlayTransform;
        internal TextBlock VoiceMasterIcon;
        internal Border YouTubeLoadingOverlay;
        internal WebView2 YouTubeWebView;
        // The voice tab of another layout: no connection id fills these, so they stay null here.
        internal TabItem VoiceInputTab;
        internal TextBlock VoiceSubStatusLabel;
        internal ProgressBar VoiceAmplitudeBar;

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            Application.LoadComponent(this, new Uri("/MelmeBex;component/ui/views/chatwindow.xaml", UriKind.Relative));
        }
    }
}
