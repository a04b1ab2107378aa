using RevitBridge;

namespace QUANOVIO.Chat
{
    /// <summary>Shows the privacy policy that the chat's options link to.</summary>
    public static class ChatPrivacyCommand
    {
        public static void ShowPolicy()
        {
            new LegalDialog(LegalDialog.DocumentKind.Privacy).ShowDialog();
        }
    }
}
