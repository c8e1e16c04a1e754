using System.Windows;
using VelriBex.Ixmebex.ModbusConfigTool716.App.Properties;

namespace VelriBex.Ixmebex.ModbusConfigTool716.App.UI.Helper
{
    /// <summary>
    /// Some methods to present message boxes.
    /// </summary>
    public static class MessagePresenter
    {
        #region Public methods

        /// <summary>
        /// Shows a confirmation message box with buttons <see cref="MessageBoxButton.YesNo"/>,
        /// <see cref="MessageBoxImage.Question"/> and a caption like "Confirm" or the localized one.
        /// </summary>
        /// <param name="message">The message displayed on the message box.</param>
        public static MessageBoxResult Confirm(string message)
        {
            // Returns Yes or No; Escape and the close button give No.
            return Show(message, Strings.ConfirmCaption, MessageBoxImage.Question, MessageBoxButton.YesNo);
        }

        /// <summary>
        /// Shows an error message box with buttons <see cref="MessageBoxButton.OK"/>, <see cref="MessageBoxImage.Hand"/> and
        /// a caption like "Error" or the localized one.
        /// </summary>
        /// <param name="message">The message displayed on the message box.</param>
        public static MessageBoxResult Error(string message)
        {
            // Hand is the same icon as Stop and Error, so this is the standard error symbol.
            return Show(message, Strings.ErrorCaption, MessageBoxImage.Hand, MessageBoxButton.OK);
        }

        /// <summary>
        /// Shows an informational message box with buttons <see cref="MessageBoxButton.OK"/>,
        /// <see cref="MessageBoxImage.Asterisk"/> and a caption like "Information" or the localized one.
        /// </summary>
        /// <param name="message">The message displayed on the message box.</param>
        public static MessageBoxResult Info(string message)
        {
            // Asterisk is the same icon as Information.
            return Show(message, Strings.InfoCaption, MessageBoxImage.Asterisk, MessageBoxButton.OK);
        }

        /// <summary>
        /// Shows a custom message box with custom buttons and icon.
        /// </summary>
        /// <param name="message">The message displayed on the message box.</param>
        /// <param name="caption">The caption displayed on the message box.</param>
        /// <param name="icon">An icon that is shown on the message box.</param>
        /// <param name="buttons">The buttons shown on the message box.</param>
        /// <param name="owner">An optional owner object for centering the message box on the parent window.</param>
        public static MessageBoxResult Show(string message, string caption, MessageBoxImage icon = MessageBoxImage.None,
            MessageBoxButton buttons = MessageBoxButton.OK, Window owner = null)
        {
            // Without an owner the box is owned by the active window, so the ETS window is not
            // always its parent.
            if (owner != null)
            {
                return MessageBox.Show(owner, message, caption, buttons, icon);
            }
            else
            {
                return MessageBox.Show(message, caption, buttons, icon);
            }
        }

        /// <summary>
        /// Shows a message box with button <see cref="MessageBoxButton.OK"/>, <see cref="MessageBoxImage.Exclamation"/> icon, and a caption like
        /// "Warning" or the localized one.
        /// </summary>
        /// <param name="message">The message displayed on the message box.</param>
        public static MessageBoxResult Warning(string message)
        {
            // Exclamation is the same icon as Warning.
            return Show(message, Strings.WarningCaption, MessageBoxImage.Exclamation, MessageBoxButton.OK);
        }

        #endregion Public methods
    }
}
