/*
 * Creates the view model, hands it this window's dispatcher and this window as its exception
 * handler, binds it as DataContext, and routes WPF commands to it. CanExecute handlers enable each
 * command based on whether the model is busy, on its state, and on page states. Most read those
 * pages from the command parameter, which is expected to hold selectable wrappers whose Data is a
 * page. Execute handlers filter those pages by state and pass them to the model with a new
 * progress listener built from the progress bar and the pause button. A 100 ms dispatcher timer
 * keeps the log list scrolled to its last entry and forces command re-evaluation; the auto-scroll
 * checkbox starts and stops it.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Draridex.AlsaliaDownloader.Presentation.Models;
using Draridex.AlsaliaDownloader.Presentation.Models.Structures;

namespace Draridex.AlsaliaDownloader.Presentation.Views
{
  /// <summary>
  /// Lógica de interacción para MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window, IExceptionManager
  {
    #region Fields

    /// <summary>
    /// View model behind every command. InitializeComponent runs before it is assigned, which is
    /// why the CanExecute handlers test it for null.
    /// </summary>
    private Models.MainWindow model;

    /// <summary>
    /// Besides scrolling the log, each tick re-queries commands, so stopping it through the
    /// auto-scroll checkbox also stops these forced button refreshes.
    /// </summary>
    private DispatcherTimer timer;

    #endregion

    #region Constructors

    public MainWindow()
    {
      InitializeComponent();

      this.model = new Models.MainWindow();
      // Passing this window as the exception manager lets model errors reach Manage below.
      this.model.Initialize(this.Dispatcher, this);

      // LastOrDefault yields null on an empty log list. InvalidateRequerySuggested re-runs every
      // CanExecute handler, so buttons follow model progress that can change without any user
      // input.
      this.timer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Input, (s, e) => {
        this.logs.ScrollIntoView(this.logs.Items.OfType<Object>().LastOrDefault());
        CommandManager.InvalidateRequerySuggested();
      }, this.Dispatcher);
      this.timer.Start();

      this.DataContext = this.model;
    }

    #endregion

    #region Methods

    protected override void OnClosed(EventArgs e)
    {
      // The timer may already be stopped by the auto-scroll checkbox, hence the check.
      if(this.timer.IsEnabled) {
        this.timer.Stop();
      }

      base.OnClosed(e);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
      // The prompt appears only if no earlier handler cancelled and the model is busy; any answer
      // other than Yes keeps the window open.
      if(!e.Cancel && this.model.IsWorking()) {
        if(MessageBox.Show(this, "Application is still working with the book. Are you sure?", this.Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes) {
          e.Cancel = true;
        }
      }

      base.OnClosing(e);
    }

    public void Manage(Exception exceptionToManage)
    {
      // BeginInvoke queues the message box on the UI thread and returns at once, so callers on any
      // thread are not blocked.
      Dispatcher.BeginInvoke(new Action(() => 
        MessageBox.Show(this, exceptionToManage.Message, Title)
      ));
    }

    private void OnCheckBook(object sender, ExecutedRoutedEventArgs e)
    {
      // The command parameter is taken as the book code text.
      this.model.CheckBook(e.Parameter.ToString(), new ProgressBarWithButtonProgressListener(this.progressBar, this.progressPauser));
    }

    private void OnCheckBookUsing(object sender, ExecutedRoutedEventArgs e)
    {
      var code = e.Parameter.ToString();

      var job = model.GetJobForBook(code);

      // The dialog edits the job for this code using the current configuration; the check runs
      // only when ShowDialog returns true, and false or null leaves everything unchanged.
      var dialog = new BookCheckDetails(model.GetConfiguration(), job) {
        Owner = this,
      };
      var result = dialog.ShowDialog();

      if(result == true) {
        this.model.CheckBook(e.Parameter.ToString(), new ProgressBarWithButtonProgressListener(this.progressBar, this.progressPauser));
      }
    }

    private void OnDownloadBook(object sender, ExecutedRoutedEventArgs e)
    {
      // No code is passed; the model works on its current book.
      this.model.DownloadEntireBook(new ProgressBarWithButtonProgressListener(this.progressBar, this.progressPauser));
    }

    private void OnDownloadBookUsing(object sender, ExecutedRoutedEventArgs e)
    {
      var code = e.Parameter.ToString();

      var job = model.GetJobForBook(code);

      var dialog = new BookDownloadAlgorithmDetails(model.GetConfiguration(), job) {
        Owner = this,
      };
      var result = dialog.ShowDialog();

      if(result == true) {
        this.model.DownloadEntireBook(new ProgressBarWithButtonProgressListener(this.progressBar, this.progressPauser));
      }
    }

    private void OnSaveBook(object sender, ExecutedRoutedEventArgs e)
    {
      this.model.SaveEntireBookAsPdf(this, new ProgressBarWithButtonProgressListener(this.progressBar, this.progressPauser));
    }

    private void OnClearLogs(object sender, ExecutedRoutedEventArgs e)
    {
      this.model.ClearLogs();
    }

    private void OnCanCheckBook(object sender, CanExecuteRoutedEventArgs e)
    {
      // Checking is allowed only when idle and the model state is None.
      e.CanExecute = this.model != null
        && !this.model.IsWorking()
        && this.model.State == Models.MainWindow.ModelState.None;
    }

    private void OnCanDownloadBook(object sender, CanExecuteRoutedEventArgs e)
    {
      // Enabled while pages remain, e.g. 40 downloaded of 120 downloadable enables it, while 120
      // of 120 disables it.
      e.CanExecute = this.model != null
        && this.model.CurrentBook != null
        && !this.model.IsWorking()
        && this.model.CurrentBook.Informations.GetNumberOfDownloadedPages() < this.model.CurrentBook.Informations.GetTotalNumberOfDownloadablePages();
    }

    private void OnCanSaveBook(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = this.model != null
        && this.model.CurrentBook != null
        && !this.model.IsWorking()
        && this.model.CurrentBook.Informations.IsCompleted();
    }

    /// <summary>
    /// Unlike the other page handlers, this one ignores selection and the busy flag; any page in
    /// the parameter that reports CanBeCleared enables it.
    /// </summary>
    private void IsAnyPageToClear(object sender, CanExecuteRoutedEventArgs e)
    {
      var items = e.Parameter as IEnumerable;
      e.CanExecute = items != null && items
        .OfType<Converters.ISelectable>()
        .Select(x => (Business.IPage)x.Data)
        .Any(x => x.CanBeCleared());
    }

    private void HasAnyDownloadablePageSelected(object sender, CanExecuteRoutedEventArgs e)
    {
      var items = e.Parameter as IEnumerable;
      // Only selected items count, and only those not yet in the Downloaded state.
      e.CanExecute = model != null
        && !model.IsWorking()
        && items != null && items
        .OfType<Converters.ISelectable>()
        .Where(x => x.IsSelected)
        .Select(x => (Business.IPage)x.Data)
        .Where(x => x.State != Business.PageState.Downloaded)
        .Any();
    }

    private void IsAnyDownloadablePage(object sender, CanExecuteRoutedEventArgs e)
    {
      var items = e.Parameter as IEnumerable;
      e.CanExecute = model != null
        && !model.IsWorking()
        && items != null && items
          .OfType<Converters.ISelectable>()
          .Select(x => (Business.IPage)x.Data)
          .Where(x => x.State != Business.PageState.Downloaded)
          .Any();
    }

    private void IsAnyRedownloadablePage(object sender, CanExecuteRoutedEventArgs e)
    {
      var items = e.Parameter as IEnumerable;
      e.CanExecute = model != null
        && !model.IsWorking()
        && items != null && items
        .OfType<Converters.ISelectable>()
        .Select(x => (Business.IPage)x.Data)
        .Where(x => x.State == Business.PageState.Downloaded)
        .Any();
    }

    private void OnClearPages(object sender, ExecutedRoutedEventArgs e)
    {
      var items = e.Parameter as IEnumerable;
      // ToList takes a snapshot first, in case clearing a page alters the bound collection while
      // it is being walked.
      var pages = items
        .OfType<Converters.ISelectable>()
        .Select(x => (Business.IPage)x.Data)
        .ToList();

      foreach(var item in pages) {
        this.model.ClearPage(item);
      }
    }

    private void OnDownloadPages(object sender, ExecutedRoutedEventArgs e)
    {
      var items = e.Parameter as IEnumerable;
      var selected = items
        .OfType<Converters.ISelectable>()
        .Select(x => (Business.IPage)x.Data)
        .Where(x => x.State != Business.PageState.Downloaded)
        .ToArray();

      model.DownloadPages(selected, new ProgressBarWithButtonProgressListener(this.progressBar, this.progressPauser));
    }

    private void OnRedownloadPages(object sender, ExecutedRoutedEventArgs e)
    {
      var items = e.Parameter as IEnumerable;
      // ToArray fixes the set before clearing. A lazy query would re-apply the Downloaded filter
      // after ClearPage and could then yield nothing to download.
      var selected = items
        .OfType<Converters.ISelectable>()
        .Select(x => (Business.IPage)x.Data)
        .Where(x => x.State == Business.PageState.Downloaded)
        .ToArray();
      foreach(var item in selected) {
        model.ClearPage(item);
      }

      model.DownloadPages(selected, new ProgressBarWithButtonProgressListener(this.progressBar, this.progressPauser));
    }

    private void OnDownloadSelectedPages(object sender, ExecutedRoutedEventArgs e)
    {
      var items = e.Parameter as IEnumerable;
      var selected = items
        .OfType<Converters.ISelectable>()
        .Where(x => x.IsSelected)
        .Select(x => (Business.IPage)x.Data)
        .Where(x => x.State != Business.PageState.Downloaded)
        .ToArray();

      model.DownloadPages(selected, new ProgressBarWithButtonProgressListener(this.progressBar, this.progressPauser));
    }

    private void OnDownloadSelectedPagesUsing(object sender, ExecutedRoutedEventArgs e)
    {
      // The parameter here is the page collection, so the book code comes from the text box, which
      // OnOpen fills after loading progress.
      var code = this.bookCode.Text;

      var job = model.GetJobForBook(code);

      var dialog = new BookDownloadAlgorithmDetails(model.GetConfiguration(), job) {
        Owner = this,
      };

      var items = e.Parameter as IEnumerable;
      // The selection is captured before the modal dialog opens and is downloaded only if the
      // dialog returns true.
      var selected = items
        .OfType<Converters.ISelectable>()
        .Where(x => x.IsSelected)
        .Select(x => (Business.IPage)x.Data)
        .Where(x => x.State != Business.PageState.Downloaded)
        .ToArray();

      var result = dialog.ShowDialog();

      if(result == true) {
        model.DownloadPages(selected, new ProgressBarWithButtonProgressListener(this.progressBar, this.progressPauser));
      }
    }

    private void OnCanOpenPage(object sender, CanExecuteRoutedEventArgs e)
    {
      var items = e.Parameter as IEnumerable;
      // All returns true for an empty sequence, so an empty parameter still enables opening.
      e.CanExecute = items != null
        && items.OfType<Converters.ISelectable>().Select(x => (Business.IPage)x.Data).All(x => x.State == Business.PageState.Downloaded);
    }

    private void OnOpenPage(object sender, ExecutedRoutedEventArgs e)
    {
      var items = e.Parameter as IEnumerable;
      var pages = items
        .OfType<Converters.ISelectable>()
        .Select(x => (Business.IPage)x.Data)
        .ToList();

      foreach(var item in pages) {
        this.model.OpenPage(item);
      }
    }

    private void OnExit(object sender, ExecutedRoutedEventArgs e)
    {
      this.Close();
    }

    private void OnCanNew(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = this.model != null && !this.model.IsWorking();
    }

    private void OnNew(object sender, ExecutedRoutedEventArgs e)
    {
      this.model.CreateNewBookRequest();
    }


    private void OnOpen(object sender, ExecutedRoutedEventArgs e)
    {
      // OpenProgress may or may not load a book; the text box is updated only when one is present.
      this.model.OpenProgress(this);
      if(this.model.CurrentBook != null) {
        this.bookCode.Text = this.model.CurrentBook.Code;
      }
    }


    private void OnCanSaveAs(object sender, CanExecuteRoutedEventArgs e)
    {
      // Saving progress needs a book.
      e.CanExecute = this.model != null && this.model.CurrentBook != null && !this.model.IsWorking();
    }

    private void OnSaveAs(object sender, ExecutedRoutedEventArgs e)
    {
      this.model.SaveProgressAs(this);
    }

    private void OnOptionsRequest(object sender, ExecutedRoutedEventArgs e)
    {
      // The options dialog is modal and centred on this window; its result is not read.
      var dlg = new Options() {
        Owner = this,
        WindowStartupLocation = WindowStartupLocation.CenterOwner
      };

      dlg.ShowDialog();
    }

    private void OnCanSelectAllPages(object sender, CanExecuteRoutedEventArgs e) {
      // Select-all is offered only when at least one item is still unselected.
      e.CanExecute = this.pages != null
        && this.pages.Items.Count > 0
        && this.pages.Items.OfType<Converters.ISelectable>().Any(x => !x.IsSelected);
    }

    private void OnSelectAllPages(object sender, ExecutedRoutedEventArgs e) {
      // Each item is cast directly, so every item in the list is assumed to be selectable.
      foreach(var item in this.pages.Items) {
        ((Converters.ISelectable)item).IsSelected = true;
      }
    }

    private void OnCanUnselectAllPages(object sender, CanExecuteRoutedEventArgs e) {
      // Mirror of the select-all check: at least one item must be selected.
      e.CanExecute = this.pages != null
        && this.pages.Items.Count > 0
        && this.pages.Items.OfType<Converters.ISelectable>().Any(x => x.IsSelected);
    }

    private void OnUnselectAllPages(object sender, ExecutedRoutedEventArgs e) {
      foreach(var item in this.pages.Items) {
        ((Converters.ISelectable)item).IsSelected = false;
      }
    }

    private void OnCanDoActionWithSelection(object sender, CanExecuteRoutedEventArgs e) {
      // Reads the page list itself, not the parameter; one selected Downloaded page is enough to
      // enable it.
      e.CanExecute = this.pages != null
        && this.pages.Items
          .OfType<Converters.ISelectable>()
          .Where(x => x.IsSelected)
          .Select(x => (Business.IPage)x.Data)
          .Any(x => x.State == Business.PageState.Downloaded);
    }

    private void OnDoActionWithSelection(object sender, ExecutedRoutedEventArgs e) {
      // Every selected page is passed, including ones not yet downloaded.
      var selectedPages = this.pages.Items.OfType<Converters.ISelectable>().Where(x => x.IsSelected).Select(x => (Business.IPage)x.Data).ToArray();
      this.model.SavePages(this, new ProgressBarWithButtonProgressListener(this.progressBar, this.progressPauser), selectedPages);
    }

    private void OnAutoScrollChanged(object sender, RoutedEventArgs e)
    {
      // The checkbox event can be raised during InitializeComponent, before the constructor
      // creates the timer.
      if(this.timer == null) {
        return;
      }

      var checkBox = sender as CheckBox;
      // Checked starts the timer; unchecked or indeterminate stops it.
      if(checkBox.IsChecked == true) {
        this.timer.Start();
      }
      else {
        this.timer.Stop();
      }
    }
    #endregion
  }
}
