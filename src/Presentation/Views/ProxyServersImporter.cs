/*
 * Dialog code-behind for pasting proxy servers. On OK, the text goes to the model with no default
 * port, so only explicit "address:port" entries are kept. The caller then reads
 * GetImportedServers. The dialog also serves as the model's exception manager and shows errors in
 * a message box.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Draridex.AlsaliaDownloader.Presentation.Models;

namespace Draridex.AlsaliaDownloader.Presentation.Views
{
    public partial class ProxyServersImporter : IExceptionManager
    {
        private Presentation.Models.ProxyServersImporter model;

        public ProxyServersImporter()
        {
            this.InitializeComponent();
            this.model = new Presentation.Models.ProxyServersImporter();
            this.model.Initialize(this.Dispatcher, this);
        }

        public void Manage(Exception exceptionToManage)
        {
            // BeginInvoke queues the message box onto the window's UI thread, so Manage can be
            // called from any thread.
            this.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    MessageBox.Show(this, exceptionToManage.Message, this.Title);
                    return;
                }));
        }

        public IEnumerable<string> GetImportedServers()
        {
            return this.model.GetImportedServers();
        }

        private void OnCancel(object sender, ExecutedRoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void OnOK(object sender, ExecutedRoutedEventArgs e)
        {
            // Each OK adds to the same model instance, so the imported list accumulates rather
            // than being replaced.
            this.model.ImportProxyServersList(this.proxyServersList.Text, null);
            // Setting DialogResult on a window shown with ShowDialog also closes it.
            this.DialogResult = true;
        }

        private void OnCanOK(object sender, CanExecuteRoutedEventArgs e)
        {
            // Keeps OK disabled while the text box is absent or empty.
            e.CanExecute = this.proxyServersList != null && !string.IsNullOrEmpty(this.proxyServersList.Text);
        }
    }
}
