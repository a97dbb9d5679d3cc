/*
 * Dialog for a job's check settings. It binds its view to a model built from the check
 * configuration and the job, and on accept commits the model before reporting success.
 */
namespace Draridex.AlsaliaDownloader.Presentation.Views
{
    using System.Windows;
    using System.Windows.Input;

    using Business.Configurations;
    using Models.Structures;

    public partial class BookCheckDetails
        : Window
    {
        private Models.BookCheckDetails model;

        public BookCheckDetails(IBookCheckConfiguration bookAlgorithms, JobConfiguration configuration)
        {
            InitializeComponent();

            this.model = new Models.BookCheckDetails(bookAlgorithms, configuration);

            this.DataContext = this.model;
        }

        private void OnAccept(object sender, ExecutedRoutedEventArgs e)
        {
            // The model is committed before DialogResult is set, so the caller waiting on the
            // dialog already sees the saved values when it resumes.
            this.model.Persist();

            this.DialogResult = true;
            this.Close();
        }
    }
}
