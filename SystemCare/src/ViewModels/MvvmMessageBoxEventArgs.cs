/*
 * Holds the settings of a WPF message box so that a view model can pass it as event data and a
 * view can show it. Either Show overload displays the box and then hands the clicked button back
 * through the optional callback.
 */
using System;
using System.Windows;

namespace SystemCare.ViewModels
{
    //EventArgs para gerar a caixa de mensagem..
    //O parametro "resultAction" indica um delegate com uma funcao de callback para obter o resultado da caixa de mensagem
    public class MvvmMessageBoxEventArgs : EventArgs
    {
        /// <summary>
        /// May be null, in which case the result of the box is discarded.
        /// </summary>
        private Action<MessageBoxResult> resultAction;
        private string messageBoxText;
        private string caption;
        private MessageBoxButton button;
        private MessageBoxImage icon;
        private MessageBoxResult defaultResult;
        private MessageBoxOptions options;

        /// <summary>
        /// Only the callback and the text are required; the other settings default to an empty
        /// caption, an OK button and no icon, default result or options.
        /// </summary>
        public MvvmMessageBoxEventArgs(Action<MessageBoxResult> resultAction, string messageBoxText, string caption = "", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None, MessageBoxOptions options = MessageBoxOptions.None)
        {
            this.resultAction = resultAction;
            this.messageBoxText = messageBoxText;
            this.caption = caption;
            this.button = button;
            this.icon = icon;
            this.defaultResult = defaultResult;
            this.options = options;
        }

        public void Show(Window owner)
        {
            // MessageBox.Show blocks until the user closes the box, so the callback below always
            // runs after that and on the same thread.
            MessageBoxResult messageBoxResult = MessageBox.Show(owner, this.messageBoxText, this.caption, this.button, this.icon, this.defaultResult, this.options);

            if (this.resultAction != null)
            {
                this.resultAction(messageBoxResult);
            }
        }

        public void Show()
        {
            MessageBoxResult messageBoxResult = MessageBox.Show(this.messageBoxText, this.caption, this.button, this.icon, this.defaultResult, this.options);

            if (this.resultAction != null)
            {
                this.resultAction(messageBoxResult);
            }
        }
    }
}
