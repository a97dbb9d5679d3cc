/*
 * Dialog for a job's download algorithm settings. It binds its view to a model over the algorithm
 * configuration and the job, commits the model on accept, and exposes the chosen resolution for
 * the caller to read afterwards.
 */
namespace Draridex.AlsaliaDownloader.Presentation.Views
{
    using System.Windows;
    using System.Windows.Input;

    using Business.Configurations;
    using Models.Structures;

    public partial class BookDownloadAlgorithmDetails
        : Window
    {
        private Models.BookDownloadAlgorithmDetails model;

        public BookDownloadAlgorithmDetails(IBookAlgorithmsConfiguration bookAlgorithms, JobConfiguration configuration)
        {
            InitializeComponent();

            this.model = new Models.BookDownloadAlgorithmDetails(bookAlgorithms, configuration);

            this.DataContext = this.model;
        }

        /// <summary>
        /// Reads the model's live value, so it reflects the latest selection even when the dialog
        /// was not accepted.
        /// </summary>
        public int Resolution { get { return this.model.CurrentResolution; } }

        private void OnAccept(object sender, ExecutedRoutedEventArgs e)
        {
            this.model.Persist();

            this.DialogResult = true;
            this.Close();
        }
    }
}
