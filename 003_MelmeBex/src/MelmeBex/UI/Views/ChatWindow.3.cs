using System.Windows;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow : Window
    {
    }
}
