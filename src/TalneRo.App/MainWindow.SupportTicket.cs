/*
 * Handles the support ticket form's send button and declares the app's view and language enums. A
 * click reads the selected subject and the trimmed description, and stops with a red status
 * message if the description is blank. Otherwise it disables the button, archives the ticket under
 * a new number and shows a toast. On success it resets the form; on failure it shows and logs the
 * error message.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace TalneRo.App
{
    public partial class MainWindow : Window
    {
        private async void SendTicketButton_Click(object sender, RoutedEventArgs e)
        {
            // Subject becomes an empty string when nothing is selected or the item is not a
            // ComboBoxItem, so it is never null.
            var subject = (TicketSubjectComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? string.Empty;
            var description = TicketDescriptionTextBox.Text.Trim();
            // Validation returns before the button is disabled, so the button stays usable after
            // this early exit.
            if (string.IsNullOrWhiteSpace(description))
            {
                TicketStatusTextBlock.Foreground = (Brush)Resources["RedBrush"];
                TicketStatusTextBlock.Text = T("La description est requise.", "Description is required.");
                return;
            }

            // Disabling during the await blocks a second submission; the finally block enables it
            // again after both success and failure.
            SendTicketButton.IsEnabled = false;
            TicketStatusTextBlock.Foreground = (Brush)Resources["TextSecondaryBrush"];
            TicketStatusTextBlock.Text = T("Envoi en cours...", "Sending...");

            try
            {
                var ticketNumber = GenerateTicketNumber();
                var customerName = _licenseStatus.Payload?.CustomerName ?? T("Client inconnu", "Unknown customer");
                await ArchiveSupportTicketAsync(ticketNumber, subject, description, customerName);

                TicketStatusTextBlock.Text = string.Empty;
                ShowTicketSentToast(ticketNumber);
                // Inputs are cleared only after archiving succeeds, so a failed send keeps the
                // text for another try.
                TicketSubjectComboBox.SelectedIndex = 0;
                TicketDescriptionTextBox.Text = string.Empty;
            }
            catch (Exception ex)
            {
                TicketStatusTextBlock.Foreground = (Brush)Resources["RedBrush"];
                TicketStatusTextBlock.Text = T("Envoi du ticket impossible : ", "Ticket send failed: ") + ex.Message;
                // Besides the status text, the error goes to the error list with an HH:mm
                // timestamp.
                AddErrorMessage($"{DateTime.Now:HH:mm} - Ticket - {ex.Message}");
            }
            finally
            {
                SendTicketButton.IsEnabled = true;
            }
        }

        private enum AppView
        {
            Dashboard,
            Activity,
            Statistics,
            Errors,
            Settings,
            About,
            Ticket,
            Subscription,
            Updates,
            DevSpace
        }

        private enum UiLanguage
        {
            French,
            English,
            Spanish,
            German,
            Italian,
            SimplifiedChinese,
            Hebrew,
            Portuguese,
            Russian
        }
    }
}
