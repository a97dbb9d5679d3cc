/*
 * The Options dialog's code-behind, which routes its commands to the Options model set as its
 * DataContext. Proxy tests and provider imports run through ExecuteAsynchronously with the model
 * as the work-aware object. While any of them runs, IsWorking makes the command checks disable the
 * commands. OK validates and persists the model before closing; Cancel closes without saving, so
 * the proxy edits made on the copy are dropped.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Draridex.AlsaliaDownloader.Infrastructure;
using Draridex.AlsaliaDownloader.Presentation.Models;
using Draridex.AlsaliaDownloader.Presentation.Models.Structures;
using Draridex.AlsaliaDownloader.Presentation.Views.Extensions;

namespace Draridex.AlsaliaDownloader.Presentation.Views
{
    /// <summary>
    /// The settings and the web proxies, over the Options model. Long proxy work runs off the UI
    /// thread.
    /// </summary>
    public partial class Options : Window, IExceptionManager
    {
        private Models.Options model;

        public Options()
        {
            this.InitializeComponent();

            // The model is filled before it becomes the DataContext, so bindings find its lists
            // already set.
            this.model = new Models.Options();
            this.model.Initialize(this.Dispatcher, this);

            this.DataContext = this.model;
        }

        public void Manage(Exception exceptionToManage)
        {
            // Goes through the dispatcher, so worker threads can report errors; BeginInvoke
            // returns without waiting for the box.
            this.Dispatcher.BeginInvoke(new Action(() =>
                MessageBox.Show(this, exceptionToManage.Message, this.Title)));
        }

        private void IsNotWorking(object sender, CanExecuteRoutedEventArgs e)
        {
            // The model is null until the constructor assigns it after InitializeComponent, and
            // commands can be queried before then.
            e.CanExecute = this.model != null && !this.model.IsWorking();
        }

        private void IsWebProxyChosen(object sender, CanExecuteRoutedEventArgs e)
        {
            // Proxy commands also need a proxy as their parameter.
            e.CanExecute = this.model != null && !this.model.IsWorking() && e.Parameter is IWebProxy;
        }

        private void OnAdd(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                this.model.AddWebProxy(e.Parameter.ToString());
                // The input is cleared only when adding succeeded; an error is shown and the text
                // is kept.
                this.newWebProxy.Clear();
            }
            catch (Exception ex)
            {
                this.Manage(ex);
            }
        }

        private void OnRemove(object sender, ExecutedRoutedEventArgs e)
        {
            this.model.RemoveWebProxy((IWebProxy)e.Parameter);
        }

        private void OnBan(object sender, ExecutedRoutedEventArgs e)
        {
            this.model.BanWebProxy((IWebProxy)e.Parameter);
        }

        private void OnUnban(object sender, ExecutedRoutedEventArgs e)
        {
            this.model.UnbanWebProxy((IWebProxy)e.Parameter);
        }

        private void OnTest(object sender, ExecutedRoutedEventArgs e)
        {
            // The parameter is read on the UI thread before the work moves off it.
            var webProxy = (IWebProxy)e.Parameter;
            // The model is passed as the IWorkAware object whose IsWorking the command checks
            // read.
            this.ExecuteAsynchronously(this, () => this.model.TestWebProxy(webProxy), this.model);
        }

        private void OnTestAll(object sender, ExecutedRoutedEventArgs e)
        {
            this.ExecuteAsynchronously(this, () => this.model.TestAllWebProxies(), this.model);
        }

        /// <summary>
        /// A provider given as the parameter is read off the UI thread; without one, the list is
        /// typed into the importer window.
        /// </summary>
        private void OnImport(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter is WebProxyProvider)
            {
                var provider = (WebProxyProvider)e.Parameter;
                this.ExecuteAsynchronously(this, () => this.model.ImportWebProxies(provider), this.model);
                return;
            }

            var importer = new ProxyServersImporter { Owner = this };
            if (importer.ShowDialog() == true)
            {
                // A typed list is added on the UI thread, and only when the importer closes with
                // OK.
                this.model.ImportWebProxies(importer.GetImportedServers());
            }
        }

        private void OnOK(object sender, ExecutedRoutedEventArgs e)
        {
            if (!this.IsValid())
            {
                // An invalid form stays open and nothing is saved.
                return;
            }

            this.model.Persist();
            // Setting DialogResult closes the dialog.
            this.DialogResult = true;
        }

        private void OnCancel(object sender, ExecutedRoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
